/*
 * Saves and restores an inspector's keyboard focus and keyed list selections around a rebuild of
 * its visual tree. SetKey tags controls with a key and records how they last gained focus. The
 * constructor snapshots state before the rebuild: the nearest keyed control around the focused
 * element, the child-index path down to that element, the text selection, and each keyed ListBox's
 * SelectedIndex. Dispose runs after the rebuild. It lays out the new tree, reapplies list
 * selections, then walks the same key and path to refocus.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Telsaren.Studio.Views;

// Rebuilding inspector controls must not discard the user's keyboard position.
// This preserves the nearest keyed focused control and its path, plus simple
// keyed list selections and text selections across a complete visual rebuild.
internal sealed class InspectorFocusScope : System.IDisposable
{
    private static readonly Avalonia.AttachedProperty<string> KeyProperty =
        Avalonia.AvaloniaProperty.RegisterAttached<Control, string>(
            "FocusKey",
            typeof(InspectorFocusScope));

    private static readonly Avalonia.AttachedProperty<NavigationMethod> NavigationProperty =
        Avalonia.AvaloniaProperty.RegisterAttached<Control, NavigationMethod>(
            "FocusNavigation",
            typeof(InspectorFocusScope));

    private readonly Control _root;
    private readonly string? _focusedKey;
    private readonly NavigationMethod _navigationMethod = NavigationMethod.Unspecified;
    private readonly (int Start, int End)? _selection;
    private readonly Dictionary<string, int> _listSelections;
    /// <summary>
    /// Child indexes from the keyed control down to the focused element; empty means the keyed
    /// control itself held focus.
    /// </summary>
    private readonly int[] _focusPath = [];

    internal static void SetKey(Control control, string key)
    {
        // The handler is attached only when the first key is set, so re-keying a control does not
        // stack handlers. GotFocus bubbles, so focus landing on a descendant also updates the
        // stored navigation method.
        if (control.GetValue(KeyProperty) == null)
        {
            control.GotFocus += (_, args) => control.SetValue(
                NavigationProperty,
                args.NavigationMethod);
        }

        control.SetValue(KeyProperty, key);
    }

    internal InspectorFocusScope(Control root)
    {
        _root = root;
        // When nothing inside root has focus, only list selections are captured and every focus
        // field keeps its default.
        if (TopLevel.GetTopLevel(root)?.FocusManager?.GetFocusedElement()
            is not Control focused ||
            !root.IsVisualAncestorOf(focused))
        {
            _listSelections = root.GetVisualDescendants()
                .OfType<ListBox>()
                .Where(list => list.GetValue(KeyProperty) != null)
                .ToDictionary(
                    list => list.GetValue(KeyProperty)!,
                    list => list.SelectedIndex);
            return;
        }

        // TakeWhile stops before root, so root itself is never chosen as the keyed control.
        var focusedControl = focused.GetVisualAncestors().Prepend(focused)
            .TakeWhile(control => control != root)
            .OfType<Control>()
            .FirstOrDefault(control => control.GetValue(KeyProperty) != null);
        _focusedKey = focusedControl?.GetValue(KeyProperty);
        if (focusedControl is not null)
        {
            _navigationMethod = focusedControl.GetValue(NavigationProperty);
            var path = new List<int>();
            for (Avalonia.Visual? visual = focused;
                visual != focusedControl;
                visual = visual.GetVisualParent())
            {
                // Each step records the visual's index among its parent's children; for example, a
                // focused grandchild at index 2 under a child at index 0 yields [2, 0].
                path.Add(visual.GetVisualParent()!.GetVisualChildren().ToList().IndexOf(visual));
            }

            // Reversing turns [2, 0] into [0, 2], the order Dispose walks from the keyed control
            // downward.
            _focusPath = path.AsEnumerable().Reverse().ToArray();
        }

        if (focused is TextBox activeText)
        {
            _selection = (activeText.SelectionStart, activeText.SelectionEnd);
        }

        // Two keyed ListBoxes sharing one key make ToDictionary throw.
        _listSelections = root.GetVisualDescendants()
            .OfType<ListBox>()
            .Where(list => list.GetValue(KeyProperty) != null)
            .ToDictionary(
                list => list.GetValue(KeyProperty)!,
                list => list.SelectedIndex);
    }

    public void Dispose()
    {
        // Layout runs first so the rebuilt controls and their templates exist before descendants
        // are collected.
        _root.UpdateLayout();
        Control[] all = _root.GetVisualDescendants()
            .OfType<Control>()
            .Where(control => control.GetValue(KeyProperty) != null)
            .ToArray();
        foreach (ListBox list in all.OfType<ListBox>())
        {
            if (_listSelections.TryGetValue(
                list.GetValue(KeyProperty)!,
                out int index))
            {
                // Clamping fits a saved index to the new item count: index 5 with 3 items becomes
                // 2, and with no items it becomes -1, which clears the selection.
                list.SelectedIndex = Math.Clamp(index, -1, list.ItemCount - 1);
            }
        }

        _root.UpdateLayout();
        if (_focusedKey == null)
        {
            return;
        }

        Avalonia.Visual? restored = all.FirstOrDefault(
            control => control.GetValue(KeyProperty) == _focusedKey);
        foreach (int childIndex in _focusPath)
        {
            // ElementAtOrDefault yields null when the new tree has fewer children, which ends the
            // walk without focusing.
            restored = restored?.GetVisualChildren().ElementAtOrDefault(childIndex);
        }

        // The text selection is reapplied only when focus succeeded and the restored control is a
        // TextBox.
        if (restored is Control control &&
            control.IsEffectivelyVisible &&
            control.IsEffectivelyEnabled &&
            control.Focus(_navigationMethod) &&
            control is TextBox text &&
            _selection is { } selection)
        {
            text.SelectionStart = selection.Start;
            text.SelectionEnd = selection.End;
        }
    }
}
