/*
 * Builds the whole localisation editor UI in code: a toolbar, a status line, and a tab control
 * with three pages for the translation table, built-in text with a transport preview, and locale
 * settings. Every control gets its data through bindings to named properties of the view's data
 * context. Clicks and focus changes are routed to handler methods on the view instance. Item and
 * resource templates come from TemplateBuilders, and each one receives the service provider passed
 * into PopulateLayout. Each control given a Name is also registered in one NameScope, which is
 * attached to the view and completed only after the last control is created.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class LocalisationEditorView : UserControl
{
    /// <summary>
    /// Creates every control, adds it to its parent, then binds it and hooks its events. Data
    /// reaches the controls only through binding paths, so this method needs no view model
    /// instance; it only needs the view, whose handlers it subscribes to, and the service provider
    /// that is handed on to every template builder.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, LocalisationEditorView view)
    {
        // All named controls go into this scope so they can be found by name; it is attached to
        // the view only at the end.
        var nameScope = new NameScope();

        view.Name = "LocalisationRoot";
        // The view registers itself too, so a lookup of LocalisationRoot in this scope finds the
        // root control.
        nameScope.Register("LocalisationRoot", view);
        // The cast assumes the view's Resources is a ResourceDictionary. AddDeferred runs each
        // factory only on first lookup; when that lookup passes no provider, the one given to
        // PopulateLayout is used instead.
        var resources = (ResourceDictionary)view.Resources;
        resources.AddDeferred("TranslationCell", provider => TemplateBuilders.TranslationCellTemplate(provider ?? serviceProvider));
        resources.AddDeferred("BuiltInTextRow", provider => TemplateBuilders.BuiltInTextRowTemplate(provider ?? serviceProvider));

        // Toolbar and status line take only the height they need, and the tab control gets all
        // remaining space in the star row.
        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            RowSpacing = 8,
            Margin = new Thickness(16, 12, 16, 12)
        };
        view.Content = rootGrid;

        // Toolbar
        var toolbar = new WrapPanel { LineSpacing = 6, ItemSpacing = 8 };
        rootGrid.Children.Add(toolbar);

        toolbar.Children.Add(new TextBlock { Text = "Platform", VerticalAlignment = VerticalAlignment.Center });

        var platformPicker = new ComboBox { Name = "PlatformPicker" };
        toolbar.Children.Add(platformPicker);
        nameScope.Register("PlatformPicker", platformPicker);
        // The picker lists PlatformOptions and keeps its selection tied to SelectedPlatform.
        platformPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("PlatformOptions"));
        platformPicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPlatform"));
        platformPicker.MinWidth = 130;
        AutomationProperties.SetName(platformPicker, "Translation platform");
        // Each platform option gets a fresh control from BuildPlatformItem, and the option itself
        // arrives as that control's DataContext.
        platformPicker.ItemTemplate = CreateTemplate<LocalisationEditorViewModel.PlatformOption>(TemplateBuilders.BuildPlatformItem, serviceProvider);

        var addKeyButton = new Button { Name = "AddLocalisationKeyButton", Content = "Add Key" };
        toolbar.Children.Add(addKeyButton);
        nameScope.Register("AddLocalisationKeyButton", addKeyButton);
        // Add Key is enabled only while CanEdit is true. Import and the Add buttons in the Locales
        // tab use the same rule, but Export has no such binding.
        addKeyButton.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        addKeyButton.Click += view.OnAddKey;

        var transferLocalePicker = new ComboBox { Name = "TransferLocalePicker" };
        toolbar.Children.Add(transferLocalePicker);
        nameScope.Register("TransferLocalePicker", transferLocalePicker);
        transferLocalePicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("LocalisationLocales"));
        transferLocalePicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedLocalisationLocale"));
        transferLocalePicker.MinWidth = 125;
        AutomationProperties.SetName(transferLocalePicker, "JSON locale");
        transferLocalePicker.ItemTemplate = CreateTemplate<LocalisationLocaleViewModel>(TemplateBuilders.BuildJsonLocaleItem, serviceProvider);

        var importButton = new Button { Name = "ImportLocalisationJsonButton", Content = "Import JSON…" };
        toolbar.Children.Add(importButton);
        nameScope.Register("ImportLocalisationJsonButton", importButton);
        // TransferScope feeds both buttons' tooltips and the hint text in the status line, so all
        // three show the same text.
        importButton.Bind(ToolTip.TipProperty, new Binding("TransferScope"));
        importButton.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        importButton.Click += view.OnImport;

        var exportButton = new Button { Name = "ExportLocalisationJsonButton", Content = "Export JSON…" };
        toolbar.Children.Add(exportButton);
        nameScope.Register("ExportLocalisationJsonButton", exportButton);
        exportButton.Bind(ToolTip.TipProperty, new Binding("TransferScope"));
        exportButton.Click += view.OnExport;

        // Status line
        var statusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        // Row 1 sits between the toolbar in row 0 and the tabs in row 2.
        Grid.SetRow(statusGrid, 1);
        rootGrid.Children.Add(statusGrid);

        var transferHintText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        statusGrid.Children.Add(transferHintText);
        transferHintText.Bind(TextBlock.TextProperty, new Binding("TransferScope"));
        // Binding Foreground to the SecondaryText resource observable, not reading it once, lets
        // the colour follow later changes to that resource.
        transferHintText.Bind(TextBlock.ForegroundProperty, transferHintText.GetResourceObservable("SecondaryText"));

        var statusText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The message goes in the star column and wraps, while the scope hint keeps its natural
        // width in the Auto column.
        Grid.SetColumn(statusText, 1);
        statusGrid.Children.Add(statusText);
        statusText.Bind(TextBlock.TextProperty, new Binding("LocalisationValidationMessage"));
        statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("SecondaryText"));

        // Tabs
        var tabs = new TabControl();
        // Row 2 is the star row, so the tabs fill the rest of the view's height.
        Grid.SetRow(tabs, 2);
        rootGrid.Children.Add(tabs);
        // An explicit TwoWay binding writes the user's tab choice back to SelectedPage.
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedPage") { Mode = BindingMode.TwoWay });

        // Translations tab
        var translationsTab = new TabItem { Header = "Translations" };
        // Tabs are added in order, so SelectedPage 0 is Translations, 1 is Built-in text and 2 is
        // Locales.
        tabs.Items.Add(translationsTab);

        // Both scroll bars are automatic because the table gets wider with each locale column and
        // longer with each key row.
        var translationScroller = new ScrollViewer
        {
            Name = "TranslationTableScroller",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        translationsTab.Content = translationScroller;
        nameScope.Register("TranslationTableScroller", translationScroller);

        var translationTable = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Spacing = 4 };
        translationScroller.Content = translationTable;

        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        translationTable.Children.Add(headerRow);

        // The key column header has a fixed 218-pixel width, and the locale headers follow it in
        // the same horizontal row.
        headerRow.Children.Add(new TextBlock
        {
            Width = 218,
            Text = "String key",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });

        var localeHeaders = new ItemsControl();
        headerRow.Children.Add(localeHeaders);
        // The same LocalisationLocales collection feeds the JSON locale picker, these headers, the built-in
        // text picker and the locale list, so a change to it shows in all four.
        localeHeaders.Bind(ItemsControl.ItemsSourceProperty, new Binding("LocalisationLocales"));
        // The panel template calls the builder each time a panel is needed; the cast throws if the
        // builder returns something that is not a Panel.
        localeHeaders.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)TemplateBuilders.BuildLocaleHeadersPanel(serviceProvider));
        localeHeaders.ItemTemplate = CreateTemplate<LocalisationLocaleViewModel>(TemplateBuilders.BuildLocaleHeader, serviceProvider);

        var keyRows = new ItemsControl();
        translationTable.Children.Add(keyRows);
        // Each entry in LocalisationRows becomes one table row built by BuildKeyRow, stacked under
        // the header row.
        keyRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("LocalisationRows"));
        keyRows.ItemTemplate = CreateTemplate<LocalisationKeyRowViewModel>(TemplateBuilders.BuildKeyRow, serviceProvider);

        // Built-in text tab
        var builtInTextTab = new TabItem { Header = "Built-in text" };
        tabs.Items.Add(builtInTextTab);

        var builtInTextScroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        builtInTextTab.Content = builtInTextScroller;

        // The built-in text column is capped at 620 pixels and kept on the left so lines stay
        // short on wide windows.
        var builtInTextPanel = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 8, 12, 4),
            MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        builtInTextScroller.Content = builtInTextPanel;

        var builtInTextLocalePicker = new ComboBox { Name = "BuiltInTextLocalePicker" };
        builtInTextPanel.Children.Add(builtInTextLocalePicker);
        nameScope.Register("BuiltInTextLocalePicker", builtInTextLocalePicker);
        builtInTextLocalePicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("LocalisationLocales"));
        builtInTextLocalePicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedBuiltInTextLocale"));
        builtInTextLocalePicker.MinWidth = 160;
        AutomationProperties.SetName(builtInTextLocalePicker, "Built-in text locale");
        builtInTextLocalePicker.ItemTemplate = CreateTemplate<LocalisationLocaleViewModel>(TemplateBuilders.BuildBuiltInTextLocaleItem, serviceProvider);

        var builtInTextGroups = new ItemsControl();
        builtInTextPanel.Children.Add(builtInTextGroups);
        builtInTextGroups.Bind(ItemsControl.ItemsSourceProperty, new Binding("BuiltInTextGroups"));
        builtInTextGroups.ItemTemplate = CreateTemplate<BuiltInTextGroupViewModel>(TemplateBuilders.BuildBuiltInTextGroup, serviceProvider);

        builtInTextPanel.Children.Add(new TextBlock { Text = "Transport preview", FontWeight = FontWeight.SemiBold });

        // Five columns: play and stop keep their width, the position slider takes the star column,
        // and mute and volume sit at the right.
        var previewGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
            MinWidth = 360
        };
        builtInTextPanel.Children.Add(previewGrid);

        var playButton = new Button { Name = "BuiltInTextPreviewPlayButton" };
        // Play is given no column, so it stays in column 0.
        previewGrid.Children.Add(playButton);
        nameScope.Register("BuiltInTextPreviewPlayButton", playButton);
        // Nested path, resolved through the BuiltInTextPreview property of the data context.
        playButton.Bind(ContentControl.ContentProperty, new Binding("BuiltInTextPreview.PlayButtonCaption"));
        playButton.Click += view.OnPreviewPlay;

        var stopButton = new Button { Name = "BuiltInTextPreviewStopButton" };
        previewGrid.Children.Add(stopButton);
        nameScope.Register("BuiltInTextPreviewStopButton", stopButton);
        Grid.SetColumn(stopButton, 1);
        stopButton.Bind(ContentControl.ContentProperty, new Binding("BuiltInTextPreview.StopText"));
        stopButton.Click += view.OnPreviewStop;

        var positionSlider = new Slider { Name = "BuiltInTextPreviewPosition" };
        previewGrid.Children.Add(positionSlider);
        nameScope.Register("BuiltInTextPreviewPosition", positionSlider);
        Grid.SetColumn(positionSlider, 2);
        // Position runs from 0 to 1, a fraction of the preview, and its Value has no binding here.
        positionSlider.Minimum = 0;
        positionSlider.Maximum = 1;
        // The accessible name comes from the view model, so the screen-reader label follows
        // BuiltInTextPreview.PlaybackPositionName.
        positionSlider.Bind(AutomationProperties.NameProperty, new Binding("BuiltInTextPreview.PlaybackPositionName"));

        var muteButton = new Button { Name = "BuiltInTextPreviewMuteButton" };
        previewGrid.Children.Add(muteButton);
        nameScope.Register("BuiltInTextPreviewMuteButton", muteButton);
        Grid.SetColumn(muteButton, 3);
        muteButton.Bind(ContentControl.ContentProperty, new Binding("BuiltInTextPreview.MuteButtonCaption"));
        muteButton.Click += view.OnPreviewMute;

        // Volume starts at 1, full scale on the same 0 to 1 range, and is 60 pixels wide; only its
        // accessible name is bound.
        var volumeSlider = new Slider { Name = "BuiltInTextPreviewVolume" };
        previewGrid.Children.Add(volumeSlider);
        nameScope.Register("BuiltInTextPreviewVolume", volumeSlider);
        Grid.SetColumn(volumeSlider, 4);
        volumeSlider.Minimum = 0;
        volumeSlider.Maximum = 1;
        volumeSlider.Value = 1;
        volumeSlider.Width = 60;
        volumeSlider.Bind(AutomationProperties.NameProperty, new Binding("BuiltInTextPreview.PlaybackVolumeName"));

        // Locales tab
        var localesTab = new TabItem { Header = "Locales" };
        tabs.Items.Add(localesTab);

        var localesScroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        localesTab.Content = localesScroller;

        var localesPanel = new StackPanel { Spacing = 10, Margin = new Thickness(0, 8, 0, 8) };
        localesScroller.Content = localesPanel;

        localesPanel.Children.Add(new TextBlock { Text = "Translation locales", FontWeight = FontWeight.SemiBold });

        var translationLocales = new ItemsControl();
        localesPanel.Children.Add(translationLocales);
        translationLocales.Bind(ItemsControl.ItemsSourceProperty, new Binding("LocalisationLocales"));
        // Entries come from the same LocalisationLocales collection as the table headers and the
        // two pickers.
        translationLocales.ItemTemplate = CreateTemplate<LocalisationLocaleViewModel>(TemplateBuilders.BuildTranslationLocaleItem, serviceProvider);

        var addLocaleButton = new Button { Name = "AddLocalisationLocaleButton", Content = "Add Translation Locale" };
        localesPanel.Children.Add(addLocaleButton);
        nameScope.Register("AddLocalisationLocaleButton", addLocaleButton);
        addLocaleButton.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        addLocaleButton.HorizontalAlignment = HorizontalAlignment.Left;
        addLocaleButton.Click += view.OnAddTranslationLocale;

        var defaultLocaleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 8, 0, 0)
        };
        localesPanel.Children.Add(defaultLocaleRow);

        defaultLocaleRow.Children.Add(new TextBlock { Text = "Default locale", VerticalAlignment = VerticalAlignment.Center });

        var defaultLocaleBox = new TextBox();
        defaultLocaleRow.Children.Add(defaultLocaleBox);
        // TwoWay sends each edit in the box back to DefaultLocale.
        defaultLocaleBox.Bind(TextBox.TextProperty, new Binding("DefaultLocale") { Mode = BindingMode.TwoWay });
        defaultLocaleBox.MinWidth = 130;
        // The box's own undo is switched off, so Ctrl+Z in this field is not handled as a TextBox
        // undo.
        defaultLocaleBox.IsUndoEnabled = false;
        // Read-only state follows IsReadOnly, while the Add buttons on this tab follow CanEdit.
        defaultLocaleBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsReadOnly"));
        // The focus handlers let the view react whenever this editor gains or loses focus.
        defaultLocaleBox.GotFocus += view.OnTextEditorFocused;
        defaultLocaleBox.LostFocus += view.OnTextEditorUnfocused;
        AutomationProperties.SetName(defaultLocaleBox, "Default locale");

        localesPanel.Children.Add(new TextBlock { Text = "Supported locales", FontWeight = FontWeight.SemiBold });

        var supportedLocalesHint = new TextBlock { Text = "Use language tags such as en-GB or fr-FR." };
        localesPanel.Children.Add(supportedLocalesHint);
        supportedLocalesHint.Bind(TextBlock.ForegroundProperty, supportedLocalesHint.GetResourceObservable("SecondaryText"));

        var supportedLocales = new ItemsControl();
        localesPanel.Children.Add(supportedLocales);
        // Each SupportedLocales entry gets an editor built by BuildSupportedLocaleItem.
        supportedLocales.Bind(ItemsControl.ItemsSourceProperty, new Binding("SupportedLocales"));
        supportedLocales.ItemTemplate = CreateTemplate<EditableStringItemViewModel>(TemplateBuilders.BuildSupportedLocaleItem, serviceProvider);

        // This button has no Name, so it is not registered in the name scope.
        var addSupportedLocaleButton = new Button { Content = "Add Supported Locale" };
        localesPanel.Children.Add(addSupportedLocaleButton);
        addSupportedLocaleButton.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        addSupportedLocaleButton.HorizontalAlignment = HorizontalAlignment.Left;
        addSupportedLocaleButton.Click += view.OnAddSupportedLocale;

        // The scope is attached first and then completed; NameScope rejects any Register call made
        // after Complete, so every registration above must come before this point.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Wraps a builder as a data template for items of type T. The template ignores the item and
    /// the name scope it is given and passes the builder only the service provider, and the cast
    /// throws if the builder does not return a Control.
    /// </summary>
    private static IDataTemplate CreateTemplate<T>(Func<IServiceProvider, object> build, IServiceProvider serviceProvider) =>
        new FuncDataTemplate<T>((_, _) => (Control)build(serviceProvider));
}
