/*
 * Code-behind for a theme editor view that connects its pickers, text boxes and buttons to a
 * ThemeEditorViewModel taken from the DataContext. Control events push edits into the model, and
 * model PropertyChanged, Values collection and PreviewChanged events call back into Refresh,
 * RefreshRows and RefreshPreview. Every control handler checks _refreshing, so values set on
 * controls during a refresh are not written back into the model. Subscribe runs on data-context
 * change and on attach, and always unsubscribes first; detaching unsubscribes and releases cached
 * theme state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.AppThemes;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using System.Linq;

namespace Telsaren.Studio.Views;

public partial class ThemeEditorView : UserControl
{
    /// <summary>
    /// Formats the colour as its packed 32-bit value in eight uppercase hex digits, so opaque red
    /// becomes #FFFF0000.
    /// </summary>
    static string ColourLiteral(Color colour) => $"#{colour.ToUInt32():X8}";

    ThemeEditorViewModel? _model;
    DesktopThemeInstallation? _installation;
    AppThemeDefinition? _compiledDefinition;
    CompiledAppTheme? _compiledTheme;
    AppThemeDefinition? _installedDefinition;
    IDisposable? _colourPreviewDelay;
    /// <summary>
    /// The constructor's handlers ignore control changes while _refreshing is set, so a refresh
    /// does not write its own values back into the model.
    /// </summary>
    bool _renderingColourPreview, _refreshing, _isChoosingColour, _rebuildingRows;
    string _previewWarnings = "";
    readonly List<PreviewTarget> _previewTargets = [];
    bool _selectingPreview;
    ThemePreviewMode? _appliedPreviewMode;
    /// <summary>
    /// Incremented on every Unsubscribe.
    /// </summary>
    int _navigationVersion;
    IPointer? _previewPointer;

    public ThemeEditorView()
    {
        InitializeComponent();
        InitializePreviewSelection();
        BasePicker.ItemsSource = ApplicationThemeBaseOption.Choices;
        ToolTip.SetTip(ProjectThemePicker, "Choose the custom theme to edit. Project Settings controls the default and platform assignments.");
        ProjectThemePicker.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _model != null && ProjectThemePicker.SelectedItem is ThemeEditorViewModel.ThemeOption theme)
            {
                _model.SelectProjectTheme(theme.Id);
                Refresh();
            }
        };
        ToolTip.SetTip(ThemeName, "The name of your custom project theme.");
        ToolTip.SetTip(BasePicker, "The built-in design system this custom theme inherits from.");
        // The list order matters: index 1 means Dark, and any other index, including -1 for no
        // selection, sets Dark to false.
        VariantPicker.ItemsSource = new[] { "Light", "Dark" };
        ThemeName.LostFocus += (_, _) =>
        {
            if (!_refreshing) _model?.FlushEdits();
        };
        // The name is sent to the model on every text change, and losing focus flushes the pending
        // edits.
        ThemeName.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && !_refreshing)
                _model?.EditName(ThemeName.Text ?? "");
        };
        BasePicker.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _model is not null && BasePicker.SelectedItem is ApplicationThemeBaseOption option)
            {
                // The base changes only after pending edits flush successfully. Otherwise the base
                // is left unchanged and Refresh is called.
                if (_model.FlushEdits())
                    _model.ChangeBase(option.Id);
                else
                    Refresh();
            }
        };
        VariantPicker.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _model != null)
                _model.Dark = VariantPicker.SelectedIndex == 1;
        };
        Categories.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _model != null && Categories.SelectedItem is string category)
                _model.Category = category;
        };
        Search.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && !_refreshing && _model != null)
                _model.Search = Search.Text ?? "";
        };
        CategorySearch.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && !_refreshing && _model != null)
                _model.CategorySearch = CategorySearch.Text ?? "";
        };
        PartPicker.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _model != null && PartPicker.SelectedItem is string part)
                _model.Part = part;
        };
        VisualVariantPicker.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _model != null && VisualVariantPicker.SelectedItem is string visualVariant)
                _model.VisualVariant = visualVariant;
        };
        DefaultButton.Click += (_, _) => _model?.SetAsDefault();
        DuplicateButton.Click += (_, _) => _model?.Duplicate();
        ResetButton.Click += (_, _) => _model?.ResetVariant();
        ExportButton.Click += async (_, _) => await ExportAsync();
        ImportButton.Click += async (_, _) =>
        {
            // The model is captured before the await because the DataContext may change while the
            // file picker is open. The import applies only if that same model is still current,
            // and errors are reported on the captured model.
            var model = _model;
            if (model == null) return;
            try
            {
                var definition = await PickThemeAsync(this);
                if (definition != null && _model == model)
                    model.Import(definition);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or
                UnauthorizedAccessException)
            {
                model.Message = error.Message;
            }
        };
        DataContextChanged += (_, _) => Subscribe();
        AttachedToVisualTree += (_, _) =>
        {
            Subscribe();
            // Posted at Loaded priority so the rows are rebuilt after the control has loaded, not
            // inside the attach event.
            Dispatcher.UIThread.Post(RefreshRows, DispatcherPriority.Loaded);
        };
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    void Subscribe()
    {
        // Both DataContextChanged and AttachedToVisualTree call Subscribe, so detaching the
        // previous handlers first keeps them from being attached twice.
        Unsubscribe();
        _model = DataContext as ThemeEditorViewModel;
        if (_model == null) return;
        _model.PropertyChanged += OnChanged;
        _model.Values.CollectionChanged += OnValuesChanged;
        _model.PreviewChanged += RefreshPreview;
        Refresh();
        RefreshPreview();
        // Any category other than Foundations queues navigation with true when the model is first
        // bound.
        if (_model.Category != "Foundations") QueueFamilyNavigation(true);
    }

    void Unsubscribe()
    {
        _navigationVersion++;
        // The pointer capture is released only when the captured visual lies inside
        // PreviewSurface, so a capture held elsewhere is left alone.
        if (_previewPointer is { } pointer && pointer.Captured is Visual capturedVisual &&
            PreviewSurface.IsVisualAncestorOf(capturedVisual))
            pointer.Capture(null);
        _previewPointer = null;
        _appliedPreviewMode = null;
        _previewTargets.Clear();
        if (_model != null)
        {
            _model.PropertyChanged -= OnChanged;
            _model.Values.CollectionChanged -= OnValuesChanged;
            _model.PreviewChanged -= RefreshPreview;
        }
        _colourPreviewDelay?.Dispose();
        _colourPreviewDelay = null;
        // The installation is disposed and every cached definition and compiled theme is cleared,
        // so the next Subscribe starts without old theme state.
        _installation?.Dispose();
        _installation = null;
        _model = null;
        _compiledDefinition = null;
        _compiledTheme = null;
        _installedDefinition = null;
    }

    void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        Refresh();
        // A category change made while _selectingPreview is set does not queue navigation, but
        // every property change still refreshes.
        if (args.PropertyName == nameof(ThemeEditorViewModel.Category) && !_selectingPreview)
            QueueFamilyNavigation(false);
    }

    void OnValuesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Rows are rebuilt for any kind of change to Values.
        RefreshRows();
    }

}
