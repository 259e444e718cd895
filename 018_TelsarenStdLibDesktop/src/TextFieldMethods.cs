/*
 * Registers the TextField script class over an Avalonia TextBox. The constructor builds the box on
 * the UI thread, gives it a FieldState in a weak table keyed by the box, and wires its events. A
 * text edit applies the case rule, marks the field as edited and queues TextChanged. Return or a
 * loss of focus commits, but queues TextCommitted only after an edit. A selection move queues
 * SelectionChanged when a script handler exists. ApplyCharacterCase rewrites the text with
 * Normalising set, so that its own change is not taken for a user edit.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The TextField control: one line of editable text, with its placeholder, mask, case rule and
/// selection, and the TextChanged, TextCommitted and SelectionChanged events.
/// </summary>
internal static class TextFieldMethods
{
    /// <summary>
    /// Per-box flags: Edited records an unreported text change for Commit, and Normalising marks a
    /// rewrite made by ApplyCharacterCase.
    /// </summary>
    private sealed class FieldState
    {
        internal string CharacterCase = "Normal";
        internal string ShowPasswordLabel = "Show password";
        internal string HidePasswordLabel = "Hide password";
        internal bool Edited;
        internal bool Normalising;
    }

    /// <summary>
    /// Keyed weakly by the box, so a field's state lasts as long as its box without any removal
    /// step.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, FieldState> Fields = new();

    internal static void Register(VM.VM vm)
    {
        var field = new TelsarenClass("TextField");
        vm.TryGetGlobal("Control", out var control);
        field.InheritFrom(control.AsClass);
        foreach (var eventName in new[] { "TextChanged", "TextCommitted", "SelectionChanged" })
            field.DeclareEvent(eventName);
        vm.RegisterBuiltInClass(field);

        vm.RegisterNativeMethod("TextField", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            var state = Dispatcher.UIThread.Invoke(() =>
            {
                var box = new TextBox { Width = 100, Height = 22, AcceptsReturn = false, TextWrapping = TextWrapping.NoWrap, Text = "" };
                ControlMethods.AllowExplicitSize(box);
                var fieldState = Fields.GetOrCreateValue(box);
                box.TextChanged += (_, _) =>
                {
                    // A change made by ApplyCharacterCase is skipped here, so it neither recurses
                    // nor raises a second TextChanged.
                    if (fieldState.Normalising) return;
                    // The case rule runs before the event is queued, so the handler reads the text
                    // already cased.
                    ApplyCharacterCase(box, fieldState);
                    fieldState.Edited = true;
                    ControlMethods.QueueEvent(v, instance, "TextChanged");
                };
                box.KeyDown += (_, e) =>
                {
                    // Enter and Return both commit; Commit ignores the key when nothing was
                    // edited.
                    if (e.Key is Key.Enter or Key.Return) Commit(v, instance, fieldState);
                };
                box.LostFocus += (_, _) => Commit(v, instance, fieldState);
                box.PropertyChanged += (_, e) =>
                {
                    // Checking for handlers first avoids queuing an event on every caret move when
                    // no script is listening.
                    if (e.Property == TextBox.SelectionStartProperty || e.Property == TextBox.SelectionEndProperty)
                        if (ControlMethods.HasEventHandlers(instance, "SelectionChanged"))
                            ControlMethods.QueueEvent(v, instance, "SelectionChanged");
                };
                return new ControlState { AvaloniaControl = box };
            });
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
        Property(vm, "Text", b => Value.Str(b.Text ?? ""), (b, v) =>
        {
            b.Text = ControlMethods.RequireStringPropertyValue(v, "TextField", "Text");
            // Resets the flag that Commit checks, marking the current text as not edited by the
            // user.
            Fields.GetOrCreateValue(b).Edited = false;
        });
        Property(vm, "PlaceholderText", b => Value.Str(b.PlaceholderText ?? ""), (b, v) => b.PlaceholderText = Str(v, "PlaceholderText"));
        Property(vm, "ReadOnly", b => Value.Bool(b.IsReadOnly), (b, v) => b.IsReadOnly = Bool(v, "ReadOnly"));
        // Any non-default PasswordChar reads back as true; turning the property off restores the
        // default character, which shows the text.
        Property(vm, "Password", b => Value.Bool(b.PasswordChar != default), (b, v) => b.PasswordChar = Bool(v, "Password") ? '\u2022' : default);
        Property(vm, "HasPasswordRevealButton", b => Value.Bool(b.Classes.Contains("revealPasswordButton")),
            (b, v) => b.Classes.Set("revealPasswordButton", Bool(v, "HasPasswordRevealButton")));
        Property(vm, "ShowPasswordLabel", b => Value.Str(Fields.GetOrCreateValue(b).ShowPasswordLabel),
            (b, v) => Fields.GetOrCreateValue(b).ShowPasswordLabel = Str(v, "ShowPasswordLabel"));
        Property(vm, "HidePasswordLabel", b => Value.Str(Fields.GetOrCreateValue(b).HidePasswordLabel),
            (b, v) => Fields.GetOrCreateValue(b).HidePasswordLabel = Str(v, "HidePasswordLabel"));
        // A negative maximum is stored as 0, meaning no limit.
        Property(vm, "MaximumCharactersAllowed", b => Value.Int(b.MaxLength),
            (b, v) => b.MaxLength = Math.Max(0, (int)ControlMethods.RequireIntPropertyValue(v, "TextField", "MaximumCharactersAllowed")));
        Property(vm, "TextAlignment", b => LabelMethods.HorizontalValue(b.TextAlignment),
            (b, v) => b.TextAlignment = LabelMethods.HorizontalAlignmentOf(v, "TextField", "TextAlignment"));
        Property(vm, "CharacterCase", b => DesktopEnumMethods.ValueOf("CharacterCase", Fields.GetOrCreateValue(b).CharacterCase), (b, v) =>
        {
            var fieldState = Fields.GetOrCreateValue(b);
            fieldState.CharacterCase = DesktopEnumMethods.RequireName("CharacterCase", v, "TextField", "CharacterCase");
            // Setting the rule also recases the existing text straight away.
            ApplyCharacterCase(b, fieldState);
        });
        Property(vm, "SelectionStart", b => Value.Int(Math.Min(b.SelectionStart, b.SelectionEnd)), (b, v) =>
        {
            // The start is clamped to the text length and collapses the selection to a caret, the
            // same rule the shared text-box helpers use.
            var start = Math.Clamp((int)ControlMethods.RequireIntPropertyValue(v, "TextField", "SelectionStart"), 0, b.Text?.Length ?? 0);
            b.SelectionStart = start;
            b.SelectionEnd = start;
            b.CaretIndex = start;
        });
        Property(vm, "SelectionLength", b => Value.Int(Math.Abs(b.SelectionEnd - b.SelectionStart)), (b, v) =>
        {
            var start = Math.Min(b.SelectionStart, b.SelectionEnd);
            // The end is clamped between the left edge and the text length, so a negative length
            // leaves an empty selection.
            b.SelectionEnd = Math.Clamp(start + (int)ControlMethods.RequireIntPropertyValue(v, "TextField", "SelectionLength"), start, b.Text?.Length ?? 0);
        });
        Property(vm, "SelectedText", b => Value.Str(b.SelectedText ?? ""), (b, v) => b.SelectedText = Str(v, "SelectedText"));
        LabelMethods.RegisterTextColour<TextBox>(vm, "TextField", b => b.Foreground, (b, brush) => b.Foreground = brush, TemplatedControl.ForegroundProperty);
        LabelMethods.RegisterTextColour<TextBox>(vm, "TextField", b => b.Background, (b, brush) => b.Background = brush,
            TemplatedControl.BackgroundProperty, "BackgroundColour");
        TextSelectionTheme.Register(vm, "TextField");
    }

    /// <summary>TextCommitted follows an edit when the user presses Return or leaves the field.</summary>
    private static void Commit(VM.VM vm, TelsarenInstance instance, FieldState state)
    {
        // Because Edited gates the event, pressing Return and then leaving the field commits only
        // once.
        if (!state.Edited) return;
        state.Edited = false;
        ControlMethods.QueueEvent(vm, instance, "TextCommitted");
    }

    private static void ApplyCharacterCase(TextBox box, FieldState state)
    {
        var text = box.Text ?? "";
        var cased = state.CharacterCase switch
        {
            "UpperCase" => text.ToUpperInvariant(),
            "LowerCase" => text.ToLowerInvariant(),
            _ => text,
        };
        // Returning when casing changes nothing also stops the assignment below from looping
        // through TextChanged.
        if (cased == text) return;
        // Invariant casing maps each UTF-16 char to one char, so the length is kept and the saved
        // caret index stays valid after the text is replaced.
        var caret = box.CaretIndex;
        state.Normalising = true;
        // The finally block clears Normalising even if the assignment throws, so later user edits
        // are still seen.
        try { box.Text = cased; box.CaretIndex = caret; }
        finally { state.Normalising = false; }
    }

    private static string Str(Value value, string name) => ControlMethods.RequireStringPropertyValue(value, "TextField", name);

    private static bool Bool(Value value, string name) => ControlMethods.RequireBoolPropertyValue(value, "TextField", name);

    private static void Property(VM.VM vm, string name, Func<TextBox, Value> get, Action<TextBox, Value> set) =>
        ControlMethods.RegisterProperty(vm, "TextField", name, get, set);
}
