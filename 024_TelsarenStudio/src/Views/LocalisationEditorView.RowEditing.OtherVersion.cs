using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Code-behind for <see cref="LocalisationEditorView"/> that wires Code & Style editor completions for text fields.
/// </summary>
public partial class LocalisationEditorView : UserControl
{
    /// <summary>
    /// Registers focus handlers for text editors in this view.
    /// </summary>
    public LocalisationEditorView()
    {
        // Tunnel handlers on the view run before any descendant's own handlers, so every focus
        // change inside the editor passes through here first.
        AddHandler(GotFocusEvent, (_, args) => OnTextEditorFocused(args.Source, args), RoutingStrategies.Tunnel);
        AddHandler(LostFocusEvent, (_, args) => OnTextEditorUnfocused(args.Source, args), RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Adds a new built-in translation row.
    /// </summary>
    private void OnAddBuiltInTextRow(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LocalisationEditorViewModel viewModel)
        {
            viewModel.AddBuiltInTextEntry();
        }
    }

    /// <summary>
    /// Removes a built-in translation row.
    /// </summary>
    private void OnRemoveBuiltInTextRow(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row item from the template, so nothing is removed unless
        // the button sits inside a row and the view has its view model.
        if (sender is Button { DataContext: BuiltInTextEntryEditor row } &&
            DataContext is LocalisationEditorViewModel viewModel)
        {
            viewModel.RemoveBuiltInTextEntry(row);
        }
    }

    /// <summary>
    /// Adds a supported locale and a translation row set for it.
    /// </summary>
    private void OnAddTranslationLocale(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LocalisationEditorViewModel viewModel)
        {
            viewModel.AddTranslationLocale();
        }
    }

    /// <summary>
    /// Removes all built-in text rows for one supported locale.
    /// </summary>
    private void OnRemoveTranslationLocale(object? sender, RoutedEventArgs e)
    {
        // The group comes from the button's DataContext, as in the row removal above.
        if (sender is Button { DataContext: TranslationLocaleEditor group } &&
            DataContext is LocalisationEditorViewModel viewModel)
        {
            viewModel.RemoveTranslationLocale(group);
        }
    }

    /// <summary>
    /// Adds a new accessibility label for a user interface element.
    /// </summary>
    private void OnAddAccessibilityLabel(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LocalisationEditorViewModel viewModel)
        {
            viewModel.AddAccessibilityLabel();
        }
    }

    /// <summary>
    /// Removes an accessibility label row.
    /// </summary>
    private void OnRemoveAccessibilityLabel(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: AccessibilityLabelEditor row } &&
            DataContext is LocalisationEditorViewModel viewModel)
        {
            viewModel.RemoveAccessibilityLabel(row);
        }
    }

    /// <summary>
    /// Attempts Telsaren language completions after a text editor gains focus.
    /// </summary>
    private void OnTextEditorFocused(object? sender, RoutedEventArgs e)
    {
        // Only TextBox senders get completions; any other sender, such as a ComboBox, is ignored.
        if (sender is TextBox textBox)
        {
            TelsarenInlineCompletionController.TryComplete(textBox);
        }
    }

    /// <summary>
    /// Hides completion choices when a text editor loses focus.
    /// </summary>
    private void OnTextEditorUnfocused(object? sender, RoutedEventArgs e)
    {
        // Dismissal uses the same TextBox-only check as the focus handler.
        if (sender is TextBox textBox)
        {
            TelsarenInlineCompletionController.Dismiss(textBox);
        }
    }

    /// <summary>
    /// Builds the content of one translation group: its heading, description, text rows and accessibility labels.
    /// </summary>
    private Control BuildTranslationGroupContent()
    {
        var panel = new StackPanel { Spacing = 6 };

        var title = new TextBlock();
        // Bindings here resolve against the translation group the content is built for, not the
        // view model.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(title);

        var summary = new TextBlock();
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        // A resource observable keeps the colour in step if the SecondaryText resource changes
        // later, such as on a theme switch.
        summary.Bind(TextBlock.ForegroundProperty, summary.GetResourceObservable("SecondaryText"));
        panel.Children.Add(summary);

        var entries = new ItemsControl();
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        // If the resource is missing or not a data template, this is null and the items use the
        // default presentation.
        entries.ItemTemplate = this.FindResource("BuiltInTextRow") as IDataTemplate;
        panel.Children.Add(entries);

        var accessibilityExpander = new Expander { Header = "Accessibility labels" };
        var accessibilityEntries = new ItemsControl();
        accessibilityExpander.Content = accessibilityEntries;
        accessibilityEntries.Bind(ItemsControl.ItemsSourceProperty, new Binding("AccessibilityEntries"));
        // Accessibility entries reuse the built-in text row template, so their items need the
        // members that template binds.
        accessibilityEntries.ItemTemplate = this.FindResource("BuiltInTextRow") as IDataTemplate;
        panel.Children.Add(accessibilityExpander);

        return panel;
    }

    /// <summary>
    /// Builds the row that edits a translation locale and offers its removal.
    /// </summary>
    private Control BuildTranslationLocaleRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var locale = new TextBox();
        locale.Bind(TextBox.TextProperty, new Binding("Locale") { Mode = BindingMode.TwoWay });
        locale.MinWidth = 130;
        locale.IsUndoEnabled = false;
        // The row's DataContext is the locale item, so the read-only flag is reached through the
        // root element's DataContext.
        locale.Bind(TextBox.IsReadOnlyProperty, new Binding("DataContext.IsReadOnly") { ElementName = "LocalisationRoot" });
        AutomationProperties.SetName(locale, "Translation locale");
        locale.Bind(ToolTip.TipProperty, new Binding("LocaleToolTip"));
        // Direct and Bubble catch focus on the box and its inner parts, and the view's tunnel
        // handlers also see this focus change.
        locale.AddHandler(GotFocusEvent, OnTextEditorFocused, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        locale.AddHandler(LostFocusEvent, OnTextEditorUnfocused, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.Children.Add(locale);

        var remove = new Button { Content = "Remove" };
        // Removal follows CanEdit, while the locale text follows IsReadOnly.
        remove.Bind(IsEnabledProperty, new Binding("DataContext.CanEdit") { ElementName = "LocalisationRoot" });
        remove.Click += OnRemoveTranslationLocale;
        row.Children.Add(remove);

        return row;
    }

    /// <summary>
    /// Builds the row that picks a supported locale and offers its removal.
    /// </summary>
    private Control BuildSupportedLocaleRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var locale = new ComboBox();
        // The two-way binding on Text sends typed or picked values back to Locale.
        locale.Bind(ComboBox.TextProperty, new Binding("Locale") { Mode = BindingMode.TwoWay });
        locale.MinWidth = 130;
        // Being editable lets the user type a locale that is not in the list.
        locale.IsEditable = true;
        locale.Bind(IsEnabledProperty, new Binding("DataContext.CanEdit") { ElementName = "LocalisationRoot" });
        locale.ItemsSource = LocalisationEditorViewModel.AvailableLocaleIdentifiers;
        locale.AddHandler(GotFocusEvent, OnTextEditorFocused, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        locale.AddHandler(LostFocusEvent, OnTextEditorUnfocused, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AutomationProperties.SetName(locale, "Supported locale");
        row.Children.Add(locale);

        var remove = new Button { Content = "Remove" };
        remove.Bind(IsEnabledProperty, new Binding("DataContext.CanEdit") { ElementName = "LocalisationRoot" });
        remove.Click += OnRemoveSupportedLocale;
        row.Children.Add(remove);

        return row;
    }
}
