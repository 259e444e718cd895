/*
 * Exposes keyboard state to script code as a shared abstract "Keyboard" module whose natives read
 * this object's fields. BeginEvent fills those fields from a browser event's payload before the
 * handler runs. The held-key sets last across events: KeyDown adds to them and KeyUp removes from
 * them. Modifier flags and the current symbol and physical key are cleared when the returned scope
 * is disposed, so script sees them only while that one event is handled. IsReservedPayload names
 * the payload entries treated as reserved keyboard or focus metadata.
 */
using System.Linq;
using Telsaren.StdLib.Web.Controls;
using Telsaren.VM;
namespace Telsaren.StdLib.Web;
internal sealed class WebKeyboardRuntime
{
    private bool _shift;
    private bool _control;
    private bool _alt;
    private bool _command;
    /// <summary>
    /// Names from the event's "keyName" entry for keys held now; ordinal comparison keeps "a" and
    /// "A" as distinct entries.
    /// </summary>
    private readonly HashSet<string> _keysDown = new(StringComparer.Ordinal);
    private readonly HashSet<string> _physicalKeysDown =
        new(StringComparer.Ordinal);
    private string _keySymbol = "";
    private string _physicalKey = "";
    public void Register(VM.VM vm)
    {
        KeyMethods.Register(vm);
        vm.RegisterBuiltInClass(
            new TelsarenClass("Keyboard") { IsAbstract = true, IsModule = true });
        // A non-string argument yields false instead of failing the call.
        vm.RegisterNativeSharedMethod(
            "Keyboard", "IsKeyDown", 1,
            (_, args) => Value.Bool(
                args[0].IsString &&
                _keysDown.Contains(args[0].AsString)));
        vm.RegisterNativeSharedMethod(
            "Keyboard", "IsPhysicalKeyDown", 1,
            (_, args) => Value.Bool(
                args[0].IsString &&
                _physicalKeysDown.Contains(args[0].AsString)));
        vm.RegisterNativeSharedProperty(
            "Keyboard", "ShiftDown",
            (_, _) => Value.Bool(_shift));
        vm.RegisterNativeSharedProperty(
            "Keyboard", "ControlDown",
            (_, _) => Value.Bool(_control));
        vm.RegisterNativeSharedProperty(
            "Keyboard", "AltDown",
            (_, _) => Value.Bool(_alt));
        vm.RegisterNativeSharedProperty(
            "Keyboard", "CommandDown",
            (_, _) => Value.Bool(_command));
        // The startup modifier properties always return false; nothing here records modifier state
        // at startup.
        vm.RegisterNativeSharedProperty(
            "Keyboard", "StartupAltDown", (_, _) => Value.False);
        vm.RegisterNativeSharedProperty(
            "Keyboard", "StartupCommandDown", (_, _) => Value.False);
        vm.RegisterNativeSharedProperty(
            "Keyboard", "StartupControlDown", (_, _) => Value.False);
        vm.RegisterNativeSharedProperty(
            "Keyboard", "StartupShiftDown", (_, _) => Value.False);
        vm.RegisterNativeSharedProperty(
            "Keyboard", "KeySymbol",
            (_, _) => Value.Str(_keySymbol));
        vm.RegisterNativeSharedProperty(
            "Keyboard", "PhysicalKey",
            (_, _) => Value.Str(_physicalKey));
    }
    /// <summary>
    /// Dispose the returned scope after the handler finishes, or this event's modifiers and key
    /// symbol stay visible to later reads. A missing payload entry reads as false or "".
    /// </summary>
    public IDisposable BeginEvent(WebBrowserEvent evt)
    {
        _shift = Boolean(evt, "__shiftDown");
        _control = Boolean(evt, "__controlDown");
        _alt = Boolean(evt, "__altDown");
        _command = Boolean(evt, "__commandDown");
        // Example: KeyDown with keyName "Enter" adds "Enter", and the matching KeyUp removes it.
        // Empty names are never added, and removing an absent name does nothing.
        if (evt.EventName is "KeyDown" or "KeyUp")
        {
            string key = String(evt, "keyName");
            _keySymbol = String(evt, "__keySymbol");
            _physicalKey = String(evt, "__physicalKey");
            if (evt.EventName == "KeyDown")
            {
                if (key.Length > 0) _keysDown.Add(key);
                if (_physicalKey.Length > 0)
                    _physicalKeysDown.Add(_physicalKey);
            }
            else
            {
                _keysDown.Remove(key);
                _physicalKeysDown.Remove(_physicalKey);
            }
        }
        return new Scope(this);
    }
    /// <summary>
    /// Reserved only when both name and kind match: booleans for the modifier and focus flags, and
    /// strings of at most 128 characters for the key symbol and physical key. Every other entry
    /// returns false.
    /// </summary>
    public static bool IsReservedPayload(
        WebBrowserEventValue value) => value.Name switch
    {
        "__shiftDown" or "__controlDown" or "__commandDown"
            or "__altDown" or "__focusVisible" =>
            value.Kind == WebControlValueKind.Boolean,
        "__keySymbol" or "__physicalKey" =>
            value.Kind == WebControlValueKind.String &&
            value.StringValue.Length <= 128,
        _ => false
    };
    /// <summary>
    /// The first entry with a matching name wins, so later duplicates are ignored.
    /// </summary>
    private static bool Boolean(WebBrowserEvent evt, string name) =>
        evt.Payload.FirstOrDefault(value => value.Name == name)?.BooleanValue
            ?? false;
    private static string String(WebBrowserEvent evt, string name) =>
        evt.Payload.FirstOrDefault(value => value.Name == name)?.StringValue
            ?? "";
    /// <summary>
    /// Clears only the per-event values; the held-key sets are kept.
    /// </summary>
    private sealed class Scope(WebKeyboardRuntime owner) : IDisposable
    {
        public void Dispose()
        {
            owner._shift = false;
            owner._control = false;
            owner._alt = false;
            owner._command = false;
            owner._keySymbol = "";
            owner._physicalKey = "";
        }
    }
}
