/*
 * Builds the controls that show and edit one translation value, and moves keyboard focus into such
 * an editor. The translation cell template binds each TextBox, its status line,
 * missing-translation warning and override buttons to the cell view model, and routes its focus
 * changes to the focus handlers. The built-in string row template puts a key label beside a
 * ContentControl whose cell template comes from the resource named TranslationCell.
 * FocusSelectedEditor finds a rendered editor by its data context once queued UI work has run.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    public partial class LocalisationEditorView : UserControl
    {
        private void FocusSelectedEditor(LocalisationValueCellViewModel item)
        {
            // Posting rather than searching at once lets pending UI work run first, so a TextBox
            // created for the item can exist before the lookup.
            Dispatcher.UIThread.Post(() =>
            {
                // Matches by reference to the item and skips hidden editors that share the same
                // data context; if none is found, nothing happens.
                var editor = this.GetVisualDescendants()
                                 .OfType<TextBox>()
                                 .FirstOrDefault(candidate =>
                                     ReferenceEquals(candidate.DataContext, item) &&
                                     candidate.IsEffectivelyVisible);

                // Text is selected only when focus was actually taken, so the next keystroke
                // replaces the whole value.
                if (editor?.Focus() == true)
                {
                    editor.SelectAll();
                }
            }, DispatcherPriority.Input);
        }

        private IDataTemplate CreateTranslationCellTemplate()
        {
            return new FuncDataTemplate<LocalisationValueCellViewModel>((_, _) =>
            {
                var panel = new StackPanel { Spacing = 4 };

                var editor = new TextBox();
                // Two-way so typing writes straight back to the cell's Text.
                editor.Bind(TextBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
                editor.TextWrapping = TextWrapping.Wrap;
                editor.AcceptsReturn = true;
                editor.MinHeight = 32;
                // The editor is writable only when the cell has an override; inherited values stay
                // read-only until one is created.
                editor.Bind(TextBox.IsReadOnlyProperty, new Binding("!HasOverride"));
                editor.IsUndoEnabled = false;
                ToolTip.SetTip(editor, "Enter to finish. Shift+Enter for a new line.");
                // Handlers are attached to the routed focus events so entering and leaving this
                // editor reach the view's focus handlers.
                editor.AddHandler((RoutedEvent)InputElement.GotFocusEvent, new EventHandler<RoutedEventArgs>(OnTextEditorFocused));
                editor.AddHandler((RoutedEvent)InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(OnTextEditorUnfocused));
                panel.Children.Add(editor);

                var status = new TextBlock();
                status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                status.Bind(Visual.IsVisibleProperty, new Binding("HasStatusText"));
                status.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
                status.FontSize = 11;
                status.TextWrapping = TextWrapping.Wrap;
                panel.Children.Add(status);

                var missing = new TextBlock { Text = "Missing translation" };
                missing.Bind(Visual.IsVisibleProperty, new Binding("ShowWarning"));
                missing.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
                missing.FontSize = 11;
                panel.Children.Add(missing);

                // A Panel lays its children over each other, so both buttons share one slot and
                // their visibility bindings decide which appears.
                var actions = new Panel();
                actions.Bind(Visual.IsVisibleProperty, new Binding("ShowOverrideActions"));

                var createOverride = new Button { Content = "Create override" };
                createOverride.Bind(Visual.IsVisibleProperty, new Binding("CanCreateOverride"));
                createOverride.Click += OnCreateOverride;
                actions.Children.Add(createOverride);

                var restoreInheritance = new Button { Content = "Restore inheritance" };
                restoreInheritance.Bind(Visual.IsVisibleProperty, new Binding("HasOverride"));
                restoreInheritance.Click += OnRestoreInheritance;
                actions.Children.Add(restoreInheritance);

                panel.Children.Add(actions);

                return panel;
            });
        }

        private IDataTemplate CreateBuiltInTextStringRowTemplate()
        {
            return new FuncDataTemplate<BuiltInTextStringRowViewModel>((_, _) =>
            {
                // The key column is fixed at 140 pixels and the cell takes the rest; the bottom
                // margin spaces rows apart.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("140,*"),
                    ColumnSpacing = 8,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var keyLabel = new TextBlock();
                keyLabel.Bind(TextBlock.TextProperty, new Binding("KeyName"));
                keyLabel.Bind(ToolTip.TipProperty, new Binding("Description"));
                keyLabel.VerticalAlignment = VerticalAlignment.Top;
                grid.Children.Add(keyLabel);

                var cell = new ContentControl();
                Grid.SetColumn(cell, 1);
                cell.Bind(ContentControl.ContentProperty, new Binding("Content"));
                // If the resource is missing or is not a data template, the cast yields null and
                // no template is set.
                cell.ContentTemplate = this.FindResource("TranslationCell") as IDataTemplate;
                // Naming the cell after its key lets assistive tools tell the cells apart.
                cell.Bind(AutomationProperties.NameProperty, new Binding("KeyName"));
                grid.Children.Add(cell);

                return grid;
            });
        }
    }
}
