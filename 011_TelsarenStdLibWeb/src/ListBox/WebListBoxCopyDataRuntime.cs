using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ListBox;

/// <summary>
/// Web-local transport state that matches the portable <c>ListBoxCopyData</c> contract.
/// </summary>
internal sealed partial class WebListBoxCopyDataRuntime
{
    internal sealed class State
    {
        public string Text { get; set; } = "";
        public bool Cancel { get; set; }
    }

    private readonly VM.VM _vm;
    private readonly TelsarenClass _class;
    /// <summary>
    /// Keyed weakly on the script instance, so a state entry lives only as long as its instance and
    /// is dropped with it; instances not made by Create have no entry here.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, State> _states = new();

    public WebListBoxCopyDataRuntime(VM.VM vm)
    {
        _vm = vm;
        // Abstract, so scripts cannot construct copy objects themselves; only Create makes
        // instances that carry state.
        _class = new TelsarenClass("ListBoxCopyData", null) { IsAbstract = true };
        vm.RegisterBuiltInClass(_class);

        vm.RegisterNativeProperty("ListBoxCopyData", "Text", (_, args) => Value.Str(Get(args).Text));
        vm.RegisterNativePropertySetter("ListBoxCopyData", "Text", (_, args) =>
        {
            // Any assigned value is stored as its plain string form, so scripts may assign
            // non-string values.
            Get(args).Text = args[1].ToString();
            return default;
        });
        vm.RegisterNativeProperty("ListBoxCopyData", "Cancel", (_, args) => Value.Bool(Get(args).Cancel));
        vm.RegisterNativePropertySetter("ListBoxCopyData", "Cancel", (_, args) =>
        {
            Get(args).Cancel = args[1].IsTruthy;
            return default;
        });
    }

    /// <summary>
    /// Returns the state alongside the script value so the host can read the script's edits and
    /// cancel flag after it runs.
    /// </summary>
    /// <summary>The copy data a ListBoxCopyData native was called on (its receiver, args[0]).</summary>
    private State Get(ReadOnlySpan<Value> args)
        => args.Length > 0 && args[0].IsObject && _states.TryGetValue(args[0].AsObject, out State? state)
            ? state
            : throw new RuntimeError("This ListBoxCopyData is no longer valid.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.General);

    public (Value Value, State State) Create(string initialText)
    {
        var state = new State { Text = initialText };
        var instance = new TelsarenInstance(_class);
        _vm.TrackInstance(instance);
        _states.Add(instance, state);
        return (Value.Obj(instance), state);
    }
}
