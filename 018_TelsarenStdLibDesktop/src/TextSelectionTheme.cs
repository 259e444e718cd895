/*
 * Keeps per-control selection colour overrides and pushes them onto the editor TextBox's selection
 * brushes. Overrides are stored in a weak table keyed by control. They are reapplied whenever a
 * template is applied or the control joins the visual tree, because the editor may not exist yet
 * when a colour is set. Apply and the VM property handlers update the state and then call Refresh.
 * The VM handlers run their work on the UI thread.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.VisualTree;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal static class TextSelectionTheme
{
    /// <summary>
    /// Each Has flag says whether its colour is in force. When a flag is false, the stored colour
    /// is kept but ignored.
    /// </summary>
    private sealed class Overrides
    {
        internal uint Background;
        internal uint Text;
        internal bool HasBackground;
        internal bool HasText;
    }

    /// <summary>
    /// Weak keys let a control be collected together with its overrides.
    /// </summary>
    private static readonly ConditionalWeakTable<Avalonia.Controls.Control, Overrides> States = new();

    /// <summary>
    /// Tries the control itself as a TextBox, then a TagFieldControl's Editor, then the first
    /// TextBox in the visual subtree. Returns null when none exists, for example before the
    /// template has been applied.
    /// </summary>
    private static Avalonia.Controls.TextBox? Editor(Avalonia.Controls.Control owner)
        => owner as Avalonia.Controls.TextBox ??
           (owner as TagFieldControl)?.Editor ??
           owner.GetVisualDescendants().OfType<Avalonia.Controls.TextBox>().FirstOrDefault();

    /// <summary>
    /// The event handlers are attached only when the state is first created, so repeated calls
    /// never stack handlers.
    /// </summary>
    private static Overrides Ensure(Avalonia.Controls.Control owner)
    {
        if (States.TryGetValue(owner, out var state)) return state;
        state = new Overrides();
        States.Add(owner, state);
        if (owner is Avalonia.Controls.Primitives.TemplatedControl templated)
            templated.TemplateApplied += (_, _) => Refresh(owner, state);
        owner.AttachedToVisualTree += (_, _) => Refresh(owner, state);
        return state;
    }

    /// <summary>
    /// A null argument turns that override off but leaves the earlier colour value in place.
    /// </summary>
    internal static void Apply(Avalonia.Controls.Control owner, uint? background, uint? text)
    {
        var state = Ensure(owner);
        state.HasBackground = background.HasValue;
        state.HasText = text.HasValue;
        if (background.HasValue) state.Background = background.Value;
        if (text.HasValue) state.Text = text.Value;
        Refresh(owner, state);
    }

    /// <summary>
    /// Does nothing when no editor is found yet. The handlers hooked in Ensure retry later.
    /// </summary>
    private static void Refresh(Avalonia.Controls.Control owner, Overrides state)
    {
        var editor = Editor(owner);
        if (editor is null) return;
        // ClearValue drops the local brush, so the style or theme value shows again.
        if (state.HasBackground)
            editor.SelectionBrush = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.FromUInt32(state.Background));
        else
            editor.ClearValue(Avalonia.Controls.TextBox.SelectionBrushProperty);

        if (state.HasText)
            editor.SelectionForegroundBrush = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.FromUInt32(state.Text));
        else
            editor.ClearValue(Avalonia.Controls.TextBox.SelectionForegroundBrushProperty);
    }

    /// <summary>
    /// Registers two properties, each with a getter, a setter and a Has getter and setter. The
    /// background flag picks the field: SelectionText gives false, so its handlers use Text and
    /// HasText.
    /// </summary>
    internal static void Register(VM.VM vm, string className)
    {
        foreach (var (name, background) in new[]
                 { ("SelectionBackground", true), ("SelectionText", false) })
        {
            vm.RegisterNativeProperty(className, name,
                (vm2, args) => {
                    var o = ControlMethods.RequireState(args[0]).AvaloniaControl;
                    return Avalonia.Threading.Dispatcher.UIThread.Invoke(() => {
                        var state = Ensure(o);
                        // An active override wins. Otherwise the colour the editor shows now is
                        // reported, or a semantic colour with DodgerBlue or White as the default
                        // when there is no solid brush.
                        if ((background ? state.HasBackground : state.HasText))
                            return Value.Colour(background ? state.Background : state.Text);
                        var editor = Editor(o);
                        var brush = background
                            ? editor?.SelectionBrush as Avalonia.Media.ISolidColorBrush
                            : editor?.SelectionForegroundBrush as Avalonia.Media.ISolidColorBrush;
                        var c = brush is not null ? DesktopThemeResources.EffectiveColour(brush) :
                            DesktopThemeManager.SemanticColour(o, name,
                                background ? Avalonia.Media.Colors.DodgerBlue : Avalonia.Media.Colors.White);
                        return Value.Colour(c.ToUInt32());
                    });
                });
            vm.RegisterNativePropertySetter(className, name,
                (vm2, args) => {
                    var o = ControlMethods.RequireState(args[0]).AvaloniaControl;
                    // Setting a colour also turns its override on.
                    var colour = (uint)args[1].AsColour;
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() => {
                        var state = Ensure(o);
                        if (background) { state.Background = colour; state.HasBackground = true; }
                        else { state.Text = colour; state.HasText = true; }
                        Refresh(o, state);
                    });
                    return Value.NothingValue;
                });
            vm.RegisterNativeProperty(className, "Has" + name,
                (vm2, args) => {
                    var o = ControlMethods.RequireState(args[0]).AvaloniaControl;
                    // Uses TryGetValue rather than Ensure, so a query neither creates state nor
                    // hooks events.
                    return Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                        States.TryGetValue(o, out var state) &&
                        (background ? state.HasBackground : state.HasText)
                        ? Value.True : Value.False);
                });
            vm.RegisterNativePropertySetter(className, "Has" + name,
                (vm2, args) => {
                    var o = ControlMethods.RequireState(args[0]).AvaloniaControl;
                    // Turning the override off keeps the stored colour, so turning it on again
                    // restores that colour.
                    var enabled = args[1].IsTruthy;
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() => {
                        var state = Ensure(o);
                        if (background) state.HasBackground = enabled;
                        else state.HasText = enabled;
                        Refresh(o, state);
                    });
                    return Value.NothingValue;
                });
        }
    }
}
