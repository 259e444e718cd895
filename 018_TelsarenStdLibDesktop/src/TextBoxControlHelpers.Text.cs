// The length limit and selection members text boxes share (the toolbar's search field uses them;
// the menus' standard editing actions reach any focused text box, so no tracking is needed).
using Avalonia.Controls;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal static partial class TextBoxControlHelpers
{
    /// <summary>The text cut to the box's limit (0 is no limit).</summary>
    internal static string ApplyMaximumCharactersAllowed(TextBox box, string text) =>
        box.MaxLength > 0 && text.Length > box.MaxLength ? text[..box.MaxLength] : text;

    /// <summary>Sets the limit (negative is 0, no limit) and cuts the text to it.</summary>
    internal static void SetMaximumCharactersAllowed(TextBox box, long maximum)
    {
        // A long above int.MaxValue is clamped before the cast so it cannot wrap round to a
        // negative number; a negative becomes 0, which the other helpers treat as no limit. Any
        // existing text is then cut at once to fit the new limit.
        box.MaxLength = (int)Math.Clamp(maximum, 0, int.MaxValue);
        CoerceTextToMaximumCharactersAllowed(box);
    }

    /// <summary>The part of a replacement for the selection that keeps the whole text within the limit.</summary>
    internal static string ApplyMaximumCharactersAllowedToSelectedText(TextBox box, string text)
    {
        if (box.MaxLength <= 0) return text;
        // kept is the length of the text outside the selection. For example, with a limit of 10, a
        // text of 8 and 3 characters selected, 5 are kept, so a replacement may be at most 5 long.
        // Abs covers a selection made backwards.
        var kept = (box.Text?.Length ?? 0) - Math.Abs(box.SelectionEnd - box.SelectionStart);
        // If the text is already longer than the limit, room is 0 and the whole replacement is
        // dropped.
        var room = Math.Max(0, box.MaxLength - kept);
        return text.Length > room ? text[..room] : text;
    }

    internal static void CoerceTextToMaximumCharactersAllowed(TextBox box)
    {
        var text = box.Text ?? "";
        var cut = ApplyMaximumCharactersAllowed(box, text);
        // Text is set only when something was actually cut.
        if (cut.Length != text.Length) box.Text = cut;
    }

    /// <summary>
    /// Resolves the receiver through ControlMethods.StateTable and throws a RuntimeError when the
    /// object has no state or its control is not a TextBox.
    /// </summary>
    private static TextBox Box(Value receiver, string className) =>
        receiver.IsObject && ControlMethods.StateTable.TryGetValue(receiver.AsObject, out var state) && state.AvaloniaControl is TextBox box
            ? box
            : throw new RuntimeError($"The {className} has no text box.", SourceLocation.None);

    internal static void RegisterMaximumCharactersAllowedProperty(VM.VM vm, string className)
    {
        vm.RegisterNativeProperty(className, "MaximumCharactersAllowed", (_, args) =>
        {
            var box = Box(args[0], className);
            // The box is read through the UI dispatcher, as every access to the box in these
            // registrations is.
            return Value.Int(Dispatcher.UIThread.Invoke(() => box.MaxLength));
        });
        vm.RegisterNativePropertySetter(className, "MaximumCharactersAllowed", (_, args) =>
        {
            var box = Box(args[0], className);
            var maximum = ControlMethods.RequireIntPropertyValue(args[1], className, "MaximumCharactersAllowed");
            Dispatcher.UIThread.Invoke(() => SetMaximumCharactersAllowed(box, maximum));
            // The setter returns the value as given, not the clamped one.
            return args[1];
        });
    }

    /// <summary>SelectionStart, SelectionLength (clamped to the text) and SelectedText's getter.</summary>
    internal static void RegisterTextSelectionProperties(VM.VM vm, string className)
    {
        vm.RegisterNativeProperty(className, "SelectionStart", (_, args) =>
        {
            var box = Box(args[0], className);
            // Taking the smaller end makes a backward selection report its left edge.
            return Value.Int(Dispatcher.UIThread.Invoke(() => Math.Min(box.SelectionStart, box.SelectionEnd)));
        });
        vm.RegisterNativePropertySetter(className, "SelectionStart", (_, args) =>
        {
            var box = Box(args[0], className);
            var start = ControlMethods.RequireIntPropertyValue(args[1], className, "SelectionStart");
            Dispatcher.UIThread.Invoke(() =>
            {
                // The start is clamped to 0 through the text length, and setting start, end and
                // caret to the same index collapses any selection to a caret there.
                var at = (int)Math.Clamp(start, 0, box.Text?.Length ?? 0);
                box.SelectionStart = at;
                box.SelectionEnd = at;
                box.CaretIndex = at;
            });
            return args[1];
        });
        vm.RegisterNativeProperty(className, "SelectionLength", (_, args) =>
        {
            var box = Box(args[0], className);
            return Value.Int(Dispatcher.UIThread.Invoke(() => Math.Abs(box.SelectionEnd - box.SelectionStart)));
        });
        vm.RegisterNativePropertySetter(className, "SelectionLength", (_, args) =>
        {
            var box = Box(args[0], className);
            var length = ControlMethods.RequireIntPropertyValue(args[1], className, "SelectionLength");
            Dispatcher.UIThread.Invoke(() =>
            {
                var start = Math.Min(box.SelectionStart, box.SelectionEnd);
                box.SelectionStart = start;
                // The selection is made forward from its left edge and its end is clamped between
                // start and the text length: with a text of 10, a start of 7 and a length of 5 the
                // end is 10, while a negative length gives an empty selection.
                box.SelectionEnd = (int)Math.Clamp(start + length, start, box.Text?.Length ?? 0);
            });
            return args[1];
        });
        vm.RegisterNativeProperty(className, "SelectedText", (_, args) =>
        {
            var box = Box(args[0], className);
            // SelectedText has only a getter here.
            return Value.Str(Dispatcher.UIThread.Invoke(() => box.SelectedText ?? ""));
        });
    }
}
