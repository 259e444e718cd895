/*
 * Builds, in code, the localisation editor's data templates and item panels: translation cells,
 * built-in text rows, locale headers, key rows and the locale list items. Each builder returns a
 * fresh control tree whose parts bind by path to the item's view model. The value cells and the
 * built-in text rows do not build their content directly; they look up the TranslationCell and
 * BuiltInTextRow resources. Event handlers climb the visual tree with Owner to reach the
 * LocalisationEditorView and call its handlers. When the control is not inside one, they do
 * nothing.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class LocalisationEditorView
{
    /// <summary>
    /// The templates and panels that PopulateLayout hands to its resources and item lists. The
    /// builders are static, so a handler reaches the editor through the view that holds the
    /// control it was raised on.
    /// </summary>
    private static class TemplateBuilders
    {
        // TranslationCell: the template of one translation value.
        public static object TranslationCellTemplate(IServiceProvider serviceProvider) =>
            new FuncDataTemplate<LocalisationValueCellViewModel>((_, _) => (Control)BuildTranslationCell(serviceProvider));

        // The value box, where the value comes from, and the platform override actions. The
        // buttons sit in a wrap panel, so OnCreateOverride finds the cell's stack panel and its
        // text box.
        private static object BuildTranslationCell(IServiceProvider serviceProvider)
        {
            var cell = new StackPanel { Spacing = 2 };

            // The box keeps no undo history of its own. The two-way binding writes each edit
            // straight back to the cell's Value.
            var value = new TextBox { TextWrapping = TextWrapping.Wrap, IsUndoEnabled = false };
            value.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            // The negated binding makes the box read-only exactly when the cell's CanWrite is
            // false.
            value.Bind(TextBox.IsReadOnlyProperty, new Binding("!CanWrite"));
            AutomationProperties.SetName(value, "Translation");
            // Owner returns null when no LocalisationEditorView is an ancestor, so the
            // null-conditional call turns the event into a no-op.
            value.GotFocus += (sender, args) => Owner(sender)?.OnTextEditorFocused(sender, args);
            value.LostFocus += (sender, args) => Owner(sender)?.OnTextEditorUnfocused(sender, args);
            cell.Children.Add(value);

            var source = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            source.Bind(TextBlock.TextProperty, new Binding("Source"));
            // The colour follows the SecondaryText resource through an observable, so it updates
            // whenever that resource changes.
            source.Bind(TextBlock.ForegroundProperty, source.GetResourceObservable("SecondaryText"));
            cell.Children.Add(source);

            var actions = new WrapPanel { ItemSpacing = 4 };
            // ShowOverrideActions hides the whole panel. Inside it, each button also has its own
            // visibility binding.
            actions.Bind(Visual.IsVisibleProperty, new Binding("ShowOverrideActions"));
            cell.Children.Add(actions);

            var createOverride = new Button { Content = "Override" };
            createOverride.Bind(Visual.IsVisibleProperty, new Binding("CanCreateOverride"));
            createOverride.Click += (sender, args) => Owner(sender)?.OnCreateOverride(sender, args);
            actions.Children.Add(createOverride);

            var restore = new Button { Content = "Use Inherited" };
            restore.Bind(Visual.IsVisibleProperty, new Binding("IsOverridden"));
            restore.Click += (sender, args) => Owner(sender)?.OnRestoreInheritance(sender, args);
            actions.Children.Add(restore);

            return cell;
        }

        // BuiltInTextRow: the template of one built-in text row.
        public static object BuiltInTextRowTemplate(IServiceProvider serviceProvider) =>
            new FuncDataTemplate<BuiltInTextStringRowViewModel>((_, _) => (Control)BuildBuiltInTextRow(serviceProvider));

        // Label, built-in default and the translation, edited through the row's cell.
        private static object BuildBuiltInTextRow(IServiceProvider serviceProvider)
        {
            // Three columns: a 110-wide label, a 170-wide built-in default, and the translation in
            // the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,170,*"),
                ColumnSpacing = 10
            };

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var builtInDefault = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            builtInDefault.Bind(TextBlock.TextProperty, new Binding("BuiltInDefault"));
            builtInDefault.Bind(TextBlock.ForegroundProperty, builtInDefault.GetResourceObservable("SecondaryText"));
            Grid.SetColumn(builtInDefault, 1);
            grid.Children.Add(builtInDefault);

            var translation = new TextBox();
            // Edits go through the row's Cell, the same view model the TranslationCell template
            // binds to, and read-only follows Cell.CanWrite.
            translation.Bind(TextBox.TextProperty, new Binding("Cell.Value") { Mode = BindingMode.TwoWay });
            translation.Bind(TextBox.IsReadOnlyProperty, new Binding("!Cell.CanWrite"));
            // The translation box takes its accessible name from the row's Label, so each row's
            // box is named for its string.
            translation.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            Grid.SetColumn(translation, 2);
            grid.Children.Add(translation);

            return grid;
        }

        // A platform in the platform picker.
        public static object BuildPlatformItem(IServiceProvider serviceProvider) => BoundText("Label");

        // A locale in the JSON locale picker.
        public static object BuildJsonLocaleItem(IServiceProvider serviceProvider) => BoundText("DisplayName");

        // The panel of the locale headers: one column a locale, as wide as the value cells.
        public static object BuildLocaleHeadersPanel(IServiceProvider serviceProvider) =>
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        // One locale header over its column of value cells.
        public static object BuildLocaleHeader(IServiceProvider serviceProvider)
        {
            // The width of 216 matches BuildValueCell's width, and both horizontal panels use
            // spacing 6, so each header stays over its column of value cells.
            var header = new TextBlock
            {
                Width = 216,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            // The tooltip repeats the display name so that a header trimmed with an ellipsis can
            // still be read in full.
            header.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
            return header;
        }

        // One key row: the key's name editor and Remove, then a cell for each locale.
        public static object BuildKeyRow(IServiceProvider serviceProvider)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            var keyGrid = new Grid
            {
                Width = 218,
                VerticalAlignment = VerticalAlignment.Top,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 4
            };
            row.Children.Add(keyGrid);

            // NameEditorByItem finds this box by its row and its accessible name.
            var key = new TextBox { IsUndoEnabled = false };
            // The two-way binding writes a renamed key back to the row's Key.
            key.Bind(TextBox.TextProperty, new Binding("Key") { Mode = BindingMode.TwoWay });
            // $parent[UserControl] climbs to the nearest UserControl ancestor. Read-only state
            // therefore comes from the editor's DataContext, not from the row's key item, and the
            // same applies to Remove's CanEdit below.
            key.Bind(TextBox.IsReadOnlyProperty, new Binding("$parent[UserControl].DataContext.IsReadOnly"));
            AutomationProperties.SetName(key, "String key");
            key.GotFocus += (sender, args) => Owner(sender)?.OnTextEditorFocused(sender, args);
            key.LostFocus += (sender, args) => Owner(sender)?.OnTextEditorUnfocused(sender, args);
            keyGrid.Children.Add(key);

            var remove = new Button { Content = "Remove" };
            remove.Bind(InputElement.IsEnabledProperty, new Binding("$parent[UserControl].DataContext.CanEdit"));
            remove.Click += (sender, args) => Owner(sender)?.OnRemoveKey(sender, args);
            Grid.SetColumn(remove, 1);
            keyGrid.Children.Add(remove);

            var values = new ItemsControl();
            values.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));
            // The cells are laid out left to right, one for each item in the row's Values.
            values.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildValueCellsPanel(serviceProvider));
            values.ItemTemplate = new FuncDataTemplate<LocalisationValueCellViewModel>((_, _) => (Control)BuildValueCell(serviceProvider));
            row.Children.Add(values);

            return row;
        }

        /// <summary>
        /// Matches the locale headers panel, so value cells line up with their headers.
        /// </summary>
        private static object BuildValueCellsPanel(IServiceProvider serviceProvider) =>
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        // One value cell, drawn by the TranslationCell resource.
        private static object BuildValueCell(IServiceProvider serviceProvider)
        {
            var cell = new ContentControl { Width = 216, VerticalAlignment = VerticalAlignment.Top };
            // An empty Binding passes the cell's own DataContext, the
            // LocalisationValueCellViewModel, as the content.
            cell.Bind(ContentControl.ContentProperty, new Binding());
            // The template is found by resource lookup from this control upward, and the
            // observable applies it once the TranslationCell key can be resolved.
            cell.Bind(ContentControl.ContentTemplateProperty, cell.GetResourceObservable("TranslationCell"));
            return cell;
        }

        // A locale in the built-in text locale picker.
        public static object BuildBuiltInTextLocaleItem(IServiceProvider serviceProvider) => BoundText("DisplayName");

        // One built-in text group: its heading and scope, then its button and accessibility rows.
        public static object BuildBuiltInTextGroup(IServiceProvider serviceProvider)
        {
            var group = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 4) };

            var heading = new TextBlock { FontWeight = FontWeight.SemiBold };
            heading.Bind(TextBlock.TextProperty, new Binding("Heading"));
            group.Children.Add(heading);

            var scope = new TextBlock { TextWrapping = TextWrapping.Wrap };
            scope.Bind(TextBlock.TextProperty, new Binding("ScopeText"));
            scope.Bind(TextBlock.ForegroundProperty, scope.GetResourceObservable("SecondaryText"));
            group.Children.Add(scope);

            group.Children.Add(BuiltInTextRows("ButtonRows"));
            group.Children.Add(BuiltInTextRows("AccessibilityRows"));
            return group;
        }

        // One translation locale: its identifier and Remove.
        public static object BuildTranslationLocaleItem(IServiceProvider serviceProvider) =>
            EditableRow("Identifier", "Translation locale", (view, sender, args) => view.OnRemoveTranslationLocale(sender, args));

        // One supported locale: its language tag and Remove.
        public static object BuildSupportedLocaleItem(IServiceProvider serviceProvider) =>
            EditableRow("Value", "Supported locale", (view, sender, args) => view.OnRemoveSupportedLocale(sender, args));

        /// <summary>
        /// Returns null when the sender is not a Visual or has no LocalisationEditorView above it
        /// in the visual tree.
        /// </summary>
        private static LocalisationEditorView? Owner(object? sender) =>
            (sender as Visual)?.FindAncestorOfType<LocalisationEditorView>();

        private static TextBlock BoundText(string path)
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        /// <summary>
        /// Used twice per group, once for ButtonRows and once for AccessibilityRows, and both draw
        /// their items with the BuiltInTextRow resource.
        /// </summary>
        private static ItemsControl BuiltInTextRows(string path)
        {
            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding(path));
            rows.Bind(ItemsControl.ItemTemplateProperty, rows.GetResourceObservable("BuiltInTextRow"));
            return rows;
        }

        private static Grid EditableRow(
            string path,
            string automationName,
            Action<LocalisationEditorView, object?, RoutedEventArgs> remove)
        {
            // A fixed 200-wide field and an auto-sized button. Left alignment keeps the row from
            // stretching across the list.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("200,Auto"),
                ColumnSpacing = 6,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var field = new TextBox { IsUndoEnabled = false };
            field.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            // Like the key box, read-only comes from the editor-level DataContext found through
            // the nearest UserControl ancestor.
            field.Bind(TextBox.IsReadOnlyProperty, new Binding("$parent[UserControl].DataContext.IsReadOnly"));
            AutomationProperties.SetName(field, automationName);
            field.GotFocus += (sender, args) => Owner(sender)?.OnTextEditorFocused(sender, args);
            field.LostFocus += (sender, args) => Owner(sender)?.OnTextEditorUnfocused(sender, args);
            row.Children.Add(field);

            var removeButton = new Button { Content = "Remove" };
            removeButton.Bind(InputElement.IsEnabledProperty, new Binding("$parent[UserControl].DataContext.CanEdit"));
            removeButton.Click += (sender, args) =>
            {
                // The remove action runs only when an owning view was found, and it receives that
                // view so the static builder can call instance handlers.
                if (Owner(sender) is { } view)
                    remove(view, sender, args);
            };
            Grid.SetColumn(removeButton, 1);
            row.Children.Add(removeButton);

            return row;
        }
    }
}
