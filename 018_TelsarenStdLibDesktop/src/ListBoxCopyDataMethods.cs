/*
 * Backs a script-visible abstract class ListBoxCopyData with state that lives on the host side,
 * not on the script object. Register defines the class and its Text and Cancel getters and
 * setters, and each of them looks up the instance's state in a weak table. Create must run after
 * Register because it finds the class through a VM global. It builds and tracks an instance,
 * attaches fresh state, and returns that state so the caller can see what script code changed.
 */
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal static class ListBoxCopyDataMethods
{
    /// <summary>
    /// Weak keys let each state entry be collected together with its instance.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, ListBoxCopyDataState> StateTable = new();

    public static void Register(VM.VM vm)
    {
        var klass = new TelsarenClass("ListBoxCopyData", null)
        {
            IsAbstract = true,
        };
        vm.RegisterBuiltInClass(klass);

        vm.RegisterNativeProperty("ListBoxCopyData", "Text", static (_, args) =>
        {
            var instance = args[0].AsObject;
            // An instance with no entry reads as empty Text and false Cancel, and the setters
            // ignore it.
            return Value.Str(StateTable.TryGetValue(instance, out var state) ? state.Text : "");
        });
        vm.RegisterNativePropertySetter("ListBoxCopyData", "Text", static (_, args) =>
        {
            var instance = args[0].AsObject;
            if (StateTable.TryGetValue(instance, out var state))
            {
                state.Text = args[1].AsString;
            }
            return Value.NothingValue;
        });

        vm.RegisterNativeProperty("ListBoxCopyData", "Cancel", static (_, args) =>
        {
            var instance = args[0].AsObject;
            return Value.Bool(StateTable.TryGetValue(instance, out var state) && state.Cancel);
        });
        vm.RegisterNativePropertySetter("ListBoxCopyData", "Cancel", static (_, args) =>
        {
            var instance = args[0].AsObject;
            if (StateTable.TryGetValue(instance, out var state))
            {
                state.Cancel = args[1].AsBool;
            }
            return Value.NothingValue;
        });
    }

    internal static (Value Value, ListBoxCopyDataState State) Create(VM.VM vm, string initialText)
    {
        // Fails if Register has not run or if the global name now holds a value that is not a
        // class.
        if (!vm.TryGetGlobal("ListBoxCopyData", out var klassValue) || !klassValue.IsClass)
        {
            throw new RuntimeError("ListBoxCopyData class is not available.", Compiler.SourceLocation.None);
        }

        var instance = new TelsarenInstance(klassValue.AsClass);
        vm.TrackInstance(instance);

        var state = new ListBoxCopyDataState
        {
            Text = initialText,
        };
        StateTable.Add(instance, state);

        return (Value.Obj(instance), state);
    }

    internal static ListBoxCopyDataState? GetState(TelsarenInstance instance)
    {
        return StateTable.TryGetValue(instance, out var state) ? state : null;
    }

    /// <summary>
    /// Throwing counterpart of GetState, which returns null instead.
    /// </summary>
    private static ListBoxCopyDataState RequireState(TelsarenInstance instance)
    {
        return StateTable.TryGetValue(instance, out var state)
            ? state
            : throw new RuntimeError("ListBoxCopyData has not been initialised.", Compiler.SourceLocation.None);
    }
}

internal class ListBoxCopyDataState
{
    public string Text { get; set; } = "";
    public bool Cancel { get; set; }
}
