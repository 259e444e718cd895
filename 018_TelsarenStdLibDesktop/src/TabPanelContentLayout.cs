/*
 * Tracks the size of the area in which a TabControl shows its selected content and reports each
 * new size through a callback. The template's two content presenters are found by name, both when
 * this object is built and again whenever a template is applied. While the control is in the
 * visual tree, each layout pass picks a presenter and measures it, and the callback only runs when
 * the size differs from the last one. Dispose removes every handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace Telsaren.StdLib.Desktop;

internal sealed class TabPanelContentLayout : IDisposable
{
    private readonly TabControl _tabs;
    private readonly Action<Size> _sizeChanged;
    private ContentPresenter? _primary;
    private ContentPresenter? _secondary;

    /// <summary>
    /// Starts at the default empty size, so a first measurement of zero by zero is never reported.
    /// </summary>
    public Size ContentSize { get; private set; }

    public TabPanelContentLayout(TabControl tabs, Action<Size> sizeChanged)
    {
        _tabs = tabs;
        _sizeChanged = sizeChanged;
        tabs.TemplateApplied += OnTemplateApplied;
        tabs.PropertyChanged += OnPropertyChanged;
        tabs.AttachedToVisualTree += OnAttached;
        tabs.DetachedFromVisualTree += OnDetached;
        // A template applied before construction raises no TemplateApplied, so existing parts are
        // looked up here.
        _primary = FindHost(tabs, "PART_SelectedContentHost");
        _secondary = FindHost(tabs, "PART_SelectedContentHost2");
        // LayoutUpdated is only hooked while attached; OnAttached hooks it on later attachment and
        // OnDetached unhooks it.
        if (tabs.IsAttachedToVisualTree())
        {
            tabs.LayoutUpdated += OnLayout;
        }
    }

    private void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        _primary = e.NameScope.Find<ContentPresenter>("PART_SelectedContentHost");
        _secondary = e.NameScope.Find<ContentPresenter>("PART_SelectedContentHost2");
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TemplatedControl.TemplateProperty) return;
        // A new template makes the old parts stale; OnTemplateApplied fills them in again.
        _primary = null;
        _secondary = null;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Removing before adding keeps a repeated attach from adding a second subscription.
        _tabs.LayoutUpdated -= OnLayout;
        _tabs.LayoutUpdated += OnLayout;
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _tabs.LayoutUpdated -= OnLayout;
    }

    private void OnLayout(object? sender, EventArgs e)
    {
        // A visible, arranged presenter that shows the selected content wins; otherwise any
        // visible, arranged presenter is used, primary first.
        var presenter = IsSelectedPresenter(_primary) ? _primary
            : IsSelectedPresenter(_secondary) ? _secondary
            : IsArrangedPresenter(_primary) ? _primary
            : IsArrangedPresenter(_secondary) ? _secondary
            : null;
        if (presenter is null) return;

        var chrome = presenter.Padding + presenter.BorderThickness;
        Size size;
        // A Canvas child with a valid arrange gives its own bounds; otherwise padding and border
        // are taken off the presenter's bounds and clamped at zero, so 300 by 200 bounds with
        // padding 4 and border 1 on each side give 290 by 190.
        var renderer = presenter.Child as Canvas;
        if (renderer is not null && presenter.Child!.IsArrangeValid)
        {
            size = renderer.Bounds.Size;
        }
        else
        {
            size = new Size(
                Math.Max(0, presenter.Bounds.Width - chrome.Left - chrome.Right),
                Math.Max(0, presenter.Bounds.Height - chrome.Top - chrome.Bottom));
        }
        if (size == ContentSize) return;
        ContentSize = size;
        _sizeChanged(size);
    }

    private static ContentPresenter? FindHost(TabControl tabs, string name)
    {
        // The TemplatedParent check keeps presenters of the same name from nested templated
        // controls from being picked.
        return tabs.GetVisualDescendants().OfType<ContentPresenter>()
            .FirstOrDefault(p => p.Name == name && p.TemplatedParent == tabs);
    }

    private static bool IsArrangedPresenter(ContentPresenter? presenter)
    {
        return presenter is not null && presenter.IsVisible
            && presenter.IsArrangeValid;
    }

    private bool IsSelectedPresenter(ContentPresenter? presenter)
    {
        return IsArrangedPresenter(presenter)
            && presenter!.Content == _tabs.SelectedContent;
    }

    public void Dispose()
    {
        _tabs.TemplateApplied -= OnTemplateApplied;
        _tabs.PropertyChanged -= OnPropertyChanged;
        _tabs.AttachedToVisualTree -= OnAttached;
        _tabs.DetachedFromVisualTree -= OnDetached;
        _tabs.LayoutUpdated -= OnLayout;
        _primary = null;
        _secondary = null;
    }
}
