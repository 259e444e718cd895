/*
 * Shows a startup window either with branding (icon and version) or, with branding hidden, a
 * status line and a cancel button. The button is visible only when branding is hidden and
 * CancelRequested has a subscriber. Visibility is recomputed whenever subscribers change or
 * branding is toggled. A click, or Escape while the button is visible, invokes the subscribers,
 * and the icon bitmap is disposed when the window closes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class StartupWindow : Window
{
    Bitmap? _icon;
    Action? _cancelRequested;

    public StartupWindow()
    {
        InitializeComponent();
        // If the icon asset fails to load, the window still opens without an image.
        try
        {
            _icon = new Bitmap(AssetLoader.Open(new Uri("avares://Telsaren.Studio/Assets/icon-64.png")));
        }
        catch (Exception)
        {
            _icon = null;
        }
        StudioIcon.Source = _icon;
        VersionText.Text = $"Version {StudioBuildInfo.VersionLabel}";
        CancelButton.Click += OnCancel;
        Opened += OnOpened;
        KeyDown += OnKeyDown;
        Closed += OnClosed;
    }

    internal event Action? CancelRequested
    {
        add
        {
            _cancelRequested += value;
            UpdateCancelVisibility();
        }
        remove
        {
            _cancelRequested -= value;
            UpdateCancelVisibility();
        }
    }

    internal bool IsShowingStartupBranding => BrandingPanel.IsVisible;

    internal void SetStartupBranding(bool visible)
    {
        BrandingPanel.IsVisible = visible;
        UpdateCancelVisibility();
        MinHeight = visible ? 240 : 140;
        Title = visible ? "Telsaren Studio" : "Opening Solution";
    }

    void UpdateCancelVisibility()
    {
        // With branding shown, the button stays hidden even when handlers exist.
        CancelButton.IsVisible = !IsShowingStartupBranding && _cancelRequested != null;
    }

    internal string Status
    {
        get => StatusText.Text ?? "";
        set => StatusText.Text = value;
    }

    void OnCancel(object? sender, RoutedEventArgs e)
    {
        _cancelRequested?.Invoke();
    }

    void OnOpened(object? sender, EventArgs e)
    {
        // Checked only once at open, so a button shown later is not focused here.
        if (CancelButton.IsVisible)
            CancelButton.Focus();
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (CancelButton.IsVisible && e.Key == Key.Escape)
        {
            _cancelRequested?.Invoke();
            e.Handled = true;
        }
    }

    void OnClosed(object? sender, EventArgs e)
    {
        // Null when loading failed at construction.
        _icon?.Dispose();
    }
}
