/*
 * Builds the pieces of a tab header: a small close button drawn as an X, a dock panel that pairs a
 * caption with that button, and an overflow button that lists tabs in a checkable menu. The
 * overflow button asks its entries callback for the list each time it opens and keeps that list as
 * a snapshot, so a later change to the tabs can close the menu. A chosen entry is passed to the
 * select callback along with whether the pointer or the keyboard was last used in the menu. When
 * the menu closes, focus goes back to whatever held it before the menu opened, unless the closing
 * asked to skip that.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

using Path = Avalonia.Controls.Shapes.Path;

namespace Telsaren.StdLib.Desktop;

internal sealed class TabHeaderCloseButton : Button
{
    /// <summary>
    /// Returning the Button type as the style key makes the theme's Button template and styles
    /// apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);
    internal TabHeaderCloseButton()
    {
        Width = Height = 20;
        MinWidth = MinHeight = 0;
        BorderThickness = Padding = new Thickness(0);
        Margin = new Thickness(8, 0, 0, 0);
        CornerRadius = new CornerRadius(4);
        var transparent = Brushes.Transparent;
        BorderBrush = Background = transparent;
        Focusable = IsTabStop = false;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        // Only the normal and disabled background and border keys are replaced with transparent
        // here, so any other visual states keep whatever the theme defines for them.
        var noButtonBackground = (IImmutableSolidColorBrush)Brushes.Transparent;
        Resources["ButtonBackground"] = noButtonBackground;
        Resources["ButtonBackgroundDisabled"] = noButtonBackground;
        Resources["ButtonBorderBrush"] = noButtonBackground;
        Resources["ButtonBorderBrushDisabled"] = noButtonBackground;
        Path glyph = new() {
            Data = StreamGeometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"),
            StrokeThickness = 1.25,
            StrokeLineCap = PenLineCap.Round,
            Width = 8,
            Height = 8,
            Stretch = Stretch.Uniform
        };
        // The stroke follows the Foreground of the nearest ContentPresenter ancestor, which is the
        // presenter in the button's template, so the X takes the colour the template gives the
        // content.
        glyph.Bind(
            Shape.StrokeProperty,
            new Binding("Foreground") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = typeof(ContentPresenter)
                }
            });
        Content = glyph;
    }

    /// <summary>
    /// Blank, whitespace or null captions fall back to the word "tab", so a caption of "Notes"
    /// gives "Close Notes" and a null one gives "Close tab".
    /// </summary>
    internal void SetAccessibleName(string? caption)
    {
        var suffix = string.IsNullOrWhiteSpace(caption) ? "tab" : caption;
        AutomationProperties.SetName(this, $"Close {suffix}");
    }
}

internal sealed class TabHeaderChrome : DockPanel
{
    internal TextBlock Caption { get; }
    internal TabHeaderCloseButton Close { get; }

    internal TabHeaderChrome(TextBlock caption, TabHeaderCloseButton close)
    {
        Caption = caption;
        Close = close;
        Caption.VerticalAlignment = VerticalAlignment.Center;
        // The button's Foreground follows the caption's, and the glyph follows the presenter's, so
        // the X is drawn in the caption's colour.
        Close.Bind(
            TemplatedControl.ForegroundProperty,
            new Binding("Foreground") { Source = Caption });
        // The close button is added first and docked right; the caption, added last, is the child
        // that fills the remaining width, so swapping the two Add calls would change the layout.
        DockPanel.SetDock(Close, Dock.Right);
        Children.Add(Close);
        Children.Add(Caption);
    }

    /// <summary>
    /// True when the source is a close button or any visual inside one, such as its Path glyph,
    /// which lets header input handlers tell a press on the X from a press elsewhere on the header.
    /// </summary>
    internal static bool IsCloseAffordance(object? source)
    {
        return source is Visual visual
            && visual.GetSelfAndVisualAncestors().OfType<TabHeaderCloseButton>().Any();
    }
}

/// <summary>
/// Being a record struct, entries compare by value on Key, Caption and Selected, which the
/// SequenceEqual check in ReconcileMenu relies on.
/// </summary>
internal readonly record struct TabHeaderMenuEntry(
    object? Key,
    string Caption,
    bool Selected);

internal sealed class TabHeaderOverflowButton : Button
{
    private readonly Func<IReadOnlyList<TabHeaderMenuEntry>> _entries;
    private readonly Action<object?, NavigationMethod> _select;
    /// <summary>
    /// The input kind last seen inside the menu; it is passed to the select callback with the
    /// chosen key.
    /// </summary>
    private NavigationMethod _selectionMethod;
    private IInputElement? _returnFocus;
    private bool _restoreFocus;
    /// <summary>
    /// The entries used to build the open menu, compared against fresh entries to find out whether
    /// the menu is out of date.
    /// </summary>
    private IReadOnlyList<TabHeaderMenuEntry> _snapshot =
        Array.Empty<TabHeaderMenuEntry>();

    protected override Type StyleKeyOverride => typeof(Button);
    internal ContextMenu Menu { get; }

    internal TabHeaderOverflowButton(
        Func<IReadOnlyList<TabHeaderMenuEntry>> entries,
        Action<object?, NavigationMethod> select)
    {
        Menu = new ContextMenu {
            Placement = PlacementMode.BottomEdgeAlignedRight
        };
        _entries = entries;
        _select = select;

        Width = 26;
        MinWidth = MinHeight = 0;
        Padding = new Thickness(6);
        CornerRadius = new CornerRadius(0);
        var transparent = Brushes.Transparent;
        BorderBrush = Background = transparent;
        Focusable = IsTabStop = false;
        VerticalAlignment = VerticalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        var noButtonBackground = (IImmutableSolidColorBrush)Brushes.Transparent;
        Resources["ButtonBackground"] = noButtonBackground;
        Resources["ButtonBackgroundDisabled"] = noButtonBackground;
        Resources["ButtonBorderBrush"] = noButtonBackground;
        Resources["ButtonBorderBrushDisabled"] = noButtonBackground;

        Path glyph = new() {
            Data = StreamGeometry.Parse("M 1,1 L 6,6 L 1,11 M 6,1 L 11,6 L 6,11"),
            StrokeThickness = 1.7,
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform
        };
        glyph.Bind(
            Shape.StrokeProperty,
            new Binding("Foreground") { Source = this });
        Content = glyph;

        AutomationProperties.SetName(this, "Show tabs");
        ToolTip.SetTip(this, "Show tabs");
        // These handlers run on the tunnel route and also see handled events, so the input kind is
        // recorded before any menu item reacts to the press or key.
        Menu.AddHandler(InputElement.PointerPressedEvent, (_, _) => _selectionMethod = NavigationMethod.Pointer, RoutingStrategies.Tunnel, true);
        Menu.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _selectionMethod = NavigationMethod.Pointer, RoutingStrategies.Tunnel, true);
        Menu.AddHandler(InputElement.KeyDownEvent, (_, _) => _selectionMethod = NavigationMethod.Directional, RoutingStrategies.Tunnel, true);
        Click += (_, e) =>
        {
            OpenMenu();
            e.Handled = true;
        };
        // Disabling or hiding the button closes any open menu, and focus is restored as usual.
        PropertyChanged += (_, e) =>
        {
            if ((e.Property == InputElement.IsEffectivelyEnabledProperty && !IsEffectivelyEnabled)
                || (e.Property == Visual.IsVisibleProperty && !IsVisible))
            {
                CloseMenu();
            }
        };
        // After detaching, the menu is closed without moving focus, since the element that held
        // focus may no longer be usable.
        DetachedFromVisualTree += (_, _) => CloseMenu(restoreFocus: false);
        Menu.Closed += (_, _) =>
        {
            // Focus returns only when the close asked for it and the saved element is still
            // visible and enabled; the saved element is cleared after every close either way.
            if (_restoreFocus && _returnFocus is Control control
                && control.IsEffectivelyVisible && control.IsEffectivelyEnabled)
            {
                control.Focus(NavigationMethod.Unspecified);
            }
            _returnFocus = null;
        };
    }

    /// <summary>
    /// Acts as a toggle: it does nothing while the button is hidden, disabled or detached, closes
    /// the menu if it is already open, and does not open when the entries callback returns an empty
    /// list.
    /// </summary>
    internal void OpenMenu()
    {
        if (!IsEffectivelyVisible || !IsEffectivelyEnabled
            || !this.IsAttachedToVisualTree())
        {
            return;
        }
        if (Menu.IsOpen)
        {
            CloseMenu();
            return;
        }
        _snapshot = _entries();
        if (_snapshot.Count == 0)
        {
            return;
        }
        // Each opening starts out as pointer input; a key press inside the menu changes this to
        // directional.
        _selectionMethod = NavigationMethod.Pointer;
        // The focused element is captured before the menu opens and takes focus itself.
        _returnFocus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        _restoreFocus = true;
        Menu.Items.Clear();
        foreach (var entry in _snapshot)
        {
            var item = new MenuItem {
                Header = entry.Caption,
                Tag = entry.Key,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = entry.Selected
            };
            item.Click += (_, e) =>
            {
                // The click is ignored unless the menu is still open, the button is enabled and
                // the key is present in a fresh call to the entries callback, so a tab removed
                // after the menu opened cannot be selected.
                if (!Menu.IsOpen
                    || !IsEffectivelyEnabled
                    || !_entries().Any(current => Equals(current.Key, entry.Key)))
                {
                    return;
                }
                // The menu is closed, with focus restored, before the selection callback runs.
                CloseMenu();
                _select(entry.Key, _selectionMethod);
                e.Handled = true;
            };
            Menu.Items.Add(item);
        }
        Menu.Open(this);
    }

    internal void ReconcileMenu()
    {
        // Any difference in order, key, caption or selected flag closes the open menu rather than
        // leaving stale items on screen.
        if (Menu.IsOpen && !_snapshot.SequenceEqual(_entries()))
        {
            CloseMenu();
        }
    }

    internal void CloseMenu(bool restoreFocus = true)
    {
        // This flag is read by the Closed handler to decide whether focus goes back.
        _restoreFocus = restoreFocus;
        Menu.Close();
    }

}
