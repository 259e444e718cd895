/*
 * Builds the Avalonia controls that the project settings window uses as item templates: one for a
 * locale entry and one for a group of built-in text strings. Every text comes from bindings with
 * no explicit source, so each control needs a data context with the bound property names. A group
 * is a bordered card holding a heading, a scope note, a button table and a collapsed expander with
 * a slider table. Both tables share one header layout, and their rows come from BuildButtonRow and
 * BuildSliderRow.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow
{
    private partial class TemplateBuilders
    {
        public static object BuildLocaleItem(IServiceProvider serviceProvider)
        {
            // Returns a single TextBlock bound to the item's DisplayName, so a long locale name is
            // cut with an ellipsis rather than wrapping or widening the list.
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            return textBlock;
        }

        public static object BuildBuiltInTextGroup(IServiceProvider serviceProvider)
        {
            // The button table and the slider table share this header layout, so the 110 and 170
            // pixel widths must match the columns that BuildButtonRow and BuildSliderRow lay out per row, or
            // headers and cells drift apart.
            Grid CreateColumnHeaders(string firstHeader)
            {
                // Two fixed columns and a star column that takes whatever width is left, with 10
                // pixels between columns; in a 500-pixel grid the translation column gets 500 −
                // 110 − 170 − 2 × 10 = 200 pixels.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(170, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    },
                    ColumnSpacing = 10
                };

                var first = new TextBlock { Text = firstHeader, FontWeight = FontWeight.SemiBold };
                Grid.SetColumn(first, 0);
                grid.Children.Add(first);

                var defaultHeader = new TextBlock { Text = "Built-in default", FontWeight = FontWeight.SemiBold };
                Grid.SetColumn(defaultHeader, 1);
                grid.Children.Add(defaultHeader);

                var translationHeader = new TextBlock { Text = "Translation", FontWeight = FontWeight.SemiBold };
                Grid.SetColumn(translationHeader, 2);
                grid.Children.Add(translationHeader);

                return grid;
            }

            var border = new Border();
            // The brush is a resource lookup resolved from the border's place in the visual tree,
            // and the binding follows later changes to that resource instead of copying it once.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SplitterBackground"));
            border.BorderThickness = new Thickness(1, 1, 1, 1);
            border.CornerRadius = new CornerRadius(8, 8, 8, 8);
            border.Padding = new Thickness(10, 10, 10, 10);
            border.Margin = new Thickness(0, 0, 0, 8);

            // Heading, scope note, column headers and button rows stack in this order with 8-pixel
            // gaps.
            var panel = new StackPanel { Spacing = 8 };
            border.Child = panel;

            var heading = new TextBlock();
            // These bindings have no source, so they resolve against the group item that the
            // hosting list sets as DataContext.
            heading.Bind(TextBlock.TextProperty, new Binding("Heading"));
            heading.FontWeight = FontWeight.SemiBold;
            panel.Children.Add(heading);

            var scope = new TextBlock();
            scope.Bind(TextBlock.TextProperty, new Binding("ScopeText"));
            scope.Bind(TextBlock.ForegroundProperty, scope.GetResourceObservable("SecondaryText"));
            scope.FontSize = 12;
            scope.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(scope);

            panel.Children.Add(CreateColumnHeaders("Button"));

            // Binds the group's ButtonRows collection; an empty collection leaves the header row
            // with nothing under it.
            var buttonRows = new ItemsControl();
            buttonRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ButtonRows"));
            // Each row of ButtonRows is a BuiltInTextStringRowViewModel; BuildButtonRow creates a fresh
            // control per item, sharing only serviceProvider.
            buttonRows.ItemTemplate = new FuncDataTemplate<BuiltInTextStringRowViewModel>(
                (_, _) => (Control)BuildButtonRow(serviceProvider));
            panel.Children.Add(buttonRows);

            // The expander starts collapsed, hiding the slider table until opened, but its content
            // below is built now together with the rest of the card.
            var accessibility = new Expander
            {
                Header = "Accessibility text",
                IsExpanded = false
            };
            panel.Children.Add(accessibility);

            var accessibilityPanel = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(0, 10, 0, 0)
            };
            accessibility.Content = accessibilityPanel;

            var note = new TextBlock { Text = "Screen-reader names for the transport sliders." };
            note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("SecondaryText"));
            note.FontSize = 12;
            note.TextWrapping = TextWrapping.Wrap;
            accessibilityPanel.Children.Add(note);

            accessibilityPanel.Children.Add(CreateColumnHeaders("Slider"));

            // Same pattern as the button table, but bound to AccessibilityRows.
            var accessibilityRows = new ItemsControl();
            accessibilityRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("AccessibilityRows"));
            // Slider rows use BuildSliderRow rather than BuildButtonRow, although both tables bind the same
            // row view model type.
            accessibilityRows.ItemTemplate = new FuncDataTemplate<BuiltInTextStringRowViewModel>(
                (_, _) => (Control)BuildSliderRow(serviceProvider));
            accessibilityPanel.Children.Add(accessibilityRows);

            // The whole card is returned as object, so the caller must treat it as a control.
            return border;
        }
    }
}
