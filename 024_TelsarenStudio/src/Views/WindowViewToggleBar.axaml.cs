/*
 * Shows one clickable pill per designer platform and keeps their highlight in step with the bound
 * ItemTabViewModel's DesignerPlatform. On load it builds the buttons once, hooks the view model's
 * PropertyChanged, and listens for application theme changes so the colours are looked up again.
 * Detaching from the visual tree removes both subscriptions. A click writes the platform to the
 * view model and records an undo/redo pair; restyling happens only in UpdatePlatformSelector.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WindowViewToggleBar : UserControl
{
    /// <summary>
    /// Keyed by platform so each button can be restyled; a non-empty map also marks the selector as
    /// already built.
    /// </summary>
    private readonly Dictionary<DesignerPlatform, Border> _platformButtons = new();
    /// <summary>
    /// Tracked so the handler can be removed when DataContext changes or the control detaches.
    /// </summary>
    private ItemTabViewModel? _subscribedVm;
    private StackPanel? _platformSelector;
    /// <summary>
    /// The application and the handler are kept together so the exact delegate that was added can
    /// be removed later.
    /// </summary>
    private Avalonia.Application? _themeChangedApplication;
    private EventHandler? _themeChangedHandler;

    public WindowViewToggleBar()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The buttons are built before SubscribeToDataContext runs, so its highlight pass finds
        // them; with an empty map it would style nothing.
        _platformSelector = this.FindControl<StackPanel>("PlatformSelector");
        BuildPlatformSelector();
        SubscribeToDataContext();
        SubscribeThemeChanged();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        UnsubscribeThemeChanged();
        if (_subscribedVm is not null)
        {
            _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedVm = null;
        }
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // If this runs before OnLoaded, the button map is still empty, so only the subscription
        // takes effect and the highlight is applied when the buttons are built.
        SubscribeToDataContext();
    }

    private void SubscribeToDataContext()
    {
        // A DataContext that is not an ItemTabViewModel leaves any earlier subscription in place.
        if (DataContext is not ItemTabViewModel vm)
            return;

        // The same view model seen again, such as on a later load, only refreshes the highlight;
        // subscribing twice would run the handler twice per change.
        if (_subscribedVm == vm)
        {
            UpdatePlatformSelector(vm.DesignerPlatform);
            return;
        }

        if (_subscribedVm is not null)
        {
            _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _subscribedVm = vm;
        _subscribedVm.PropertyChanged += OnViewModelPropertyChanged;
        UpdatePlatformSelector(vm.DesignerPlatform);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is ItemTabViewModel vm && e.PropertyName == nameof(ItemTabViewModel.DesignerPlatform))
        {
            UpdatePlatformSelector(vm.DesignerPlatform);
        }
    }

    private void BuildPlatformSelector()
    {
        // Makes building idempotent, so loading again after a detach does not add a second set of
        // buttons.
        if (_platformSelector is null || _platformButtons.Count > 0)
            return;

        var platforms = new[]
        {
            (DesignerPlatform.MacOS, "macOS"),
            (DesignerPlatform.Windows, "Windows"),
            (DesignerPlatform.Linux, "Linux")
        };

        foreach (var (platform, label) in platforms)
        {
            var button = CreatePlatformButton(label, isSelected: false);
            var capturedPlatform = platform;
            button.PointerPressed += (_, e) =>
            {
                var dc = DataContext;
                if (dc is ItemTabViewModel vm)
                {
                    // The old value is captured before assignment so undo can restore it. For
                    // example, Windows to Linux pushes an undo that sets Windows and a redo that
                    // sets Linux. Clicking the already selected pill pushes nothing.
                    var old = vm.DesignerPlatform;
                    vm.DesignerPlatform = capturedPlatform;
                    if (old != capturedPlatform)
                    {
                        vm.PushPropertyUndoAction(
                            undo: () => vm.DesignerPlatform = old,
                            redo: () => vm.DesignerPlatform = capturedPlatform
                        );
                    }
                }
                // Marks the press as handled so it does not bubble to parent controls.
                e.Handled = true;
            };

            _platformButtons[platform] = button;
            _platformSelector.Children.Add(button);
        }

        // Set initial selection from the bound ViewModel
        if (DataContext is ItemTabViewModel initVm)
            UpdatePlatformSelector(initVm.DesignerPlatform);
    }

    private void SubscribeThemeChanged()
    {
        // A non-null handler means the subscription already exists, which prevents duplicates
        // across repeated loads.
        if (_themeChangedHandler is not null || Avalonia.Application.Current is null)
            return;

        _themeChangedApplication = Avalonia.Application.Current;
        _themeChangedHandler = (_, _) =>
        {
            // The theme event may arrive off the UI thread; RefreshTheme runs inline when already
            // on it and is otherwise posted.
            if (Dispatcher.UIThread.CheckAccess())
                RefreshTheme();
            else
                Dispatcher.UIThread.Post(RefreshTheme);
        };
        _themeChangedApplication.ActualThemeVariantChanged += _themeChangedHandler;
    }

    private void UnsubscribeThemeChanged()
    {
        if (_themeChangedApplication is not null && _themeChangedHandler is not null)
            _themeChangedApplication.ActualThemeVariantChanged -= _themeChangedHandler;

        _themeChangedApplication = null;
        _themeChangedHandler = null;
    }

    private void RefreshTheme()
    {
        // Brushes are resolved at call time, so reapplying the current selection picks up the new
        // theme's colours.
        if (DataContext is ItemTabViewModel vm)
            UpdatePlatformSelector(vm.DesignerPlatform);

        InvalidateVisual();
        _platformSelector?.InvalidateVisual();
    }

    private Border CreatePlatformButton(string label, bool isSelected)
    {
        // Each key falls back to a fixed colour when no brush resource is found under that key.
        var selectedBg = GetBrush("DesignerViewToggleSelected", Avalonia.Media.Brushes.Blue);
        var deselectedBg = GetBrush("DesignerViewToggleBackground", Avalonia.Media.Brushes.LightGray);
        var selectedText = GetBrush("DesignerViewToggleSelectedText", Avalonia.Media.Brushes.White);
        var deselectedText = GetBrush("DesignerWindowTitleText", Avalonia.Media.Brushes.Black);

        var border = new Border
        {
            Background = isSelected ? selectedBg : deselectedBg,
            Padding = new Avalonia.Thickness(10, 4),
            CornerRadius = new Avalonia.CornerRadius(4),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };

        var text = new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = isSelected ? selectedText : deselectedText,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        border.Child = text;
        return border;
    }

    /// <summary>
    /// A null platform matches no entry, so every button is shown deselected.
    /// </summary>
    private void UpdatePlatformSelector(DesignerPlatform? selectedPlatform)
    {
        foreach (var (platform, button) in _platformButtons)
        {
            SetPlatformButtonSelected(button, platform == selectedPlatform);
        }
    }

    private void SetPlatformButtonSelected(Border button, bool isSelected)
    {
        var selectedBg = GetBrush("DesignerViewToggleSelected", Avalonia.Media.Brushes.Blue);
        var deselectedBg = GetBrush("DesignerViewToggleBackground", Avalonia.Media.Brushes.LightGray);
        var selectedText = GetBrush("DesignerViewToggleSelectedText", Avalonia.Media.Brushes.White);
        var deselectedText = GetBrush("DesignerWindowTitleText", Avalonia.Media.Brushes.Black);

        button.Background = isSelected ? selectedBg : deselectedBg;

        if (button.Child is TextBlock text)
            text.Foreground = isSelected ? selectedText : deselectedText;
    }

    private Avalonia.Media.IBrush GetBrush(string key, Avalonia.Media.IBrush fallback)
    {
        // The lookup uses this control's ActualThemeVariant; a missing key or a resource that is
        // not a brush yields the fallback.
        return this.TryFindResource(key, ActualThemeVariant, out var resource) &&
               resource is Avalonia.Media.IBrush brush
            ? brush
            : fallback;
    }
}
