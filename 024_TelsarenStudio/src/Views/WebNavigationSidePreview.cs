/*
 * Builds a preview of a side navigation bar from a WebControlModel and theme tokens. In drawer
 * mode it returns one bar with the title and a hamburger glyph. Otherwise it returns a scrollable
 * vertical list of the bar's items. The bar's explicit TextColour and BackgroundColour override
 * the theme's Foreground and Surface. A local function adds items recursively and expands only the
 * group whose id equals expandedGroup, and each item's button reports its id through toggleGroup.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Views;

internal static class WebNavigationSidePreview
{
    public static Border Create(
        WebControlModel bar,
        WebThemeTokens tokens,
        double width,
        double height,
        bool drawer,
        Guid? expandedGroup = null,
        Action<Guid>? toggleGroup = null)
    {
        // A TextColour that fails to parse yields a transparent brush rather than an error (see
        // ColourBrush).
        var foreground = ColourBrush(
            bar.HasExplicitProperty("TextColour") ? bar.GetString("TextColour") : tokens.Foreground);

        // Drawer mode ignores the height argument and the navigation items, and takes its height
        // from WebGridMetrics.NavigationDrawerHeight.
        if (drawer)
        {
            // The star column takes the remaining width, so a long title is trimmed with an
            // ellipsis before it can push the glyph out of the Auto column.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            row.Children.Add(
                new TextBlock
                {
                    Text = bar.GetString("Text"),
                    Foreground = foreground,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            var hamburger = new TextBlock
            {
                Text = "☰",
                Foreground = foreground,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(hamburger, 1);
            row.Children.Add(hamburger);
            return new Border
            {
                Name = "NavigationPreviewBar",
                Width = Math.Max(0, width),
                Height = WebGridMetrics.NavigationDrawerHeight(bar),
                Padding = new Thickness(6),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                BorderBrush = ColourBrush(tokens.Border),
                Background = ColourBrush(
                    bar.HasExplicitProperty("BackgroundColour")
                        ? bar.GetString("BackgroundColour")
                        : tokens.Surface),
                Child = row,
            };
        }

        var stack = new StackPanel { Spacing = 4 };
        // An empty title adds no text block, so the list starts directly with the items.
        if (bar.GetString("Text").Length > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = bar.GetString("Text"),
                Foreground = foreground,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4),
            });
        }

        // With no caller-supplied group, the first top-level item that directly contains the
        // selected item is expanded. Only one level is searched, and if nothing matches the value
        // stays null and no group opens.
        expandedGroup ??= bar.NavigationItems.FirstOrDefault(
            item => item.Children.Any(child => child.Id == bar.SelectedNavigationItemId))?.Id;
        foreach (var item in bar.NavigationItems)
            AddNavigationItem(item, false);

        // MaxHeight caps the panel at the available height, and Math.Max turns a negative size
        // into zero.
        var panel = new Border
        {
            Name = "NavigationPreviewBar",
            Width = Math.Max(0, width),
            MaxHeight = Math.Max(0, height),
            Padding = new Thickness(6),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            BorderBrush = ColourBrush(tokens.Border),
            Background = ColourBrush(
                bar.HasExplicitProperty("BackgroundColour")
                    ? bar.GetString("BackgroundColour")
                    : tokens.Surface),
            Child = new ScrollViewer
            {
                Content = stack,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            },
        };
        return panel;

        void AddNavigationItem(WebNavigationBarItemModel item, bool child = false)
        {
            // A hidden item is skipped together with all of its children.
            if (!item.Visible)
                return;
            if (item.IsSeparator)
            {
                stack.Children.Add(new Separator());
                return;
            }

            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
            // For "None" no icon is added, and the empty Auto column collapses to zero width.
            if (item.Symbol != "None")
                content.Children.Add(new Studio.Controls.SystemSymbolIcon
                {
                    Symbol = item.Symbol,
                    Width = 16,
                    Height = 16,
                    Foreground = foreground,
                });
            // A group is shown bold when it or one of its direct children is selected.
            var groupIsActive = item.Id == bar.SelectedNavigationItemId ||
                                item.Children.Any(node => node.Id == bar.SelectedNavigationItemId);
            var label = new TextBlock
            {
                Text = item.Text + (item.Children.Count > 0 ? " ⌄" : ""),
                Foreground = foreground,
                FontWeight = groupIsActive || bar.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal,
                TextWrapping = TextWrapping.Wrap,
                FontSize = bar.GetDouble("FontSize"),
                FontStyle = bar.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal,
                FontFamily = string.IsNullOrWhiteSpace(bar.GetString("FontName"))
                    ? FontFamily.Default
                    : new FontFamily(bar.GetString("FontName")),
            };
            Grid.SetColumn(label, 1);
            content.Children.Add(label);
            var button = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                Margin = new Thickness(child ? 16 : 0, 0, 0, 0),
                IsEnabled = item.Enabled && bar.GetBoolean("Enabled"),
            };
            // Leaves and groups alike send their id, and nothing happens when toggleGroup is null.
            // The preview does not rebuild itself, so any change in expansion must come from the
            // caller creating it again.
            button.Click += (_, _) => toggleGroup?.Invoke(item.Id);
            stack.Children.Add(button);
            // Children are added with child set to true. Their own children appear only if the
            // child's id also equals expandedGroup.
            if (item.Id == expandedGroup)
                foreach (var node in item.Children)
                    AddNavigationItem(node, true);
        }
    }

    internal static IBrush ColourBrush(string colour)
    {
        // An unparsable colour string yields Transparent, so the element is not painted instead of
        // throwing.
        if (!PackedColour.TryParse(colour, out var packed))
            return Brushes.Transparent;
        return new SolidColorBrush(PackedColour.ToAvaloniaColor(packed), 1);
    }
}
