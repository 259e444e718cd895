/*
 * Keeps at most one default button and one cancel button per window. State lives in a table keyed
 * weakly on the window. Register hooks a button's property and tree events and routes each of them
 * into Update. Update mirrors IsDefault into the "accent" class, claims the role for the button
 * and clears the flag on the button that held it before. Detach events free the button's slot.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Keeps window-local default and cancel button roles.
/// </summary>
internal static class ButtonDialogRoles
{
    private sealed class WindowRoles
    {
        public Button? Default;
        public Button? Cancel;
    }

    /// <summary>
    /// Entries live only as long as their window, so the table does not keep closed windows alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowRoles> Roles = new();

    internal static void Register(Button button)
    {
        button.PropertyChanged += (_, change) =>
        {
            if (change.Property == Button.IsDefaultProperty)
                Update(button, defaultRole: true);
            if (change.Property == Button.IsCancelProperty)
                Update(button, defaultRole: false);
        };
        // The owning window can only be found once the button is in a tree, so flags set before
        // attach take effect here.
        void Refresh()
        {
            Update(button, defaultRole: true);
            Update(button, defaultRole: false);
        }
        void ReleaseIfDetached(Window? window)
        {
            if (window == null || !Roles.TryGetValue(window, out var roles)) return;
            if (ReferenceEquals(roles.Default, button)) roles.Default = null;
            if (ReferenceEquals(roles.Cancel, button)) roles.Cancel = null;
        }
        button.AttachedToLogicalTree += (_, _) => Refresh();
        button.AttachedToVisualTree += (_, _) => Refresh();
        // A button may leave the visual tree while its logical parent is still a window; the slot
        // is freed only when neither tree gives an owner.
        button.DetachedFromVisualTree += (_, e) =>
        {
            if (GetOwner(button) == null)
                ReleaseIfDetached(e.RootVisual as Window);
        };
        button.DetachedFromLogicalTree += (_, e) => ReleaseIfDetached(e.Root as Window);
    }

    /// <summary>
    /// The visual top level is tried first, and logical ancestors cover buttons that are not yet
    /// shown.
    /// </summary>
    private static Window? GetOwner(Button button) =>
        TopLevel.GetTopLevel(button) as Window
        ?? button.GetLogicalAncestors().OfType<Window>().FirstOrDefault();

    private static void Update(Button button, bool defaultRole)
    {
        // The class tracks IsDefault even when no owner is found and no role is recorded.
        button.Classes.Set("accent", button.IsDefault);
        var owner = GetOwner(button);
        if (owner == null)
            return;
        var roles = Roles.GetOrCreateValue(owner);
        if (defaultRole && button.IsDefault)
        {
            var previous = roles.Default;
            roles.Default = button;
            // For example, A holds the default role and B.IsDefault becomes true. Default is set
            // to B and A.IsDefault is cleared. That raises A's own Update, which only removes its
            // accent class, because Default no longer points to A.
            if (previous != null && !ReferenceEquals(previous, button))
                previous.IsDefault = false;
        }
        else if (defaultRole && ReferenceEquals(roles.Default, button))
            roles.Default = null;
        if (!defaultRole && button.IsCancel)
        {
            var previous = roles.Cancel;
            roles.Cancel = button;
            if (previous != null && !ReferenceEquals(previous, button))
                previous.IsCancel = false;
        }
        else if (!defaultRole && ReferenceEquals(roles.Cancel, button))
            roles.Cancel = null;
    }
}
