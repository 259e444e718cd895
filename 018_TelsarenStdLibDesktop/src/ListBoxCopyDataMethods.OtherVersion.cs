/*
 * Exposes a script-visible abstract class ListBoxCopyData whose Text and Cancel properties live in
 * a native C# state object rather than in script fields. Create looks the class up as a global,
 * builds and tracks an instance, and attaches fresh state to it in a weak table. It returns the
 * state too, so host code can read what a script assigned. Every property accessor fetches that
 * state and raises a runtime error when the instance has none.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop
{
    internal class ListBoxCopyDataState
    {
        public bool Cancel { get; set; }

        public string Text { get; set; } = "";
    }

    internal static class ListBoxCopyDataMethods
    {
        // Holds per-instance state.
        // ConditionalWeakTable keeps state alive only while the instance is alive,
        // preventing leaks if the Telsaren object is collected before the view is.
        private static readonly ConditionalWeakTable<TelsarenInstance, ListBoxCopyDataState> StateTable
            = new();

        public static void Register(VM.VM vm)
        {
            var klass = new TelsarenClass("ListBoxCopyData", null) { IsAbstract = true };
            vm.RegisterBuiltInClass(klass);

            vm.RegisterNativeProperty("ListBoxCopyData", "Text",
                new NativeFn(args => RequireState(args[0].AsInstance).Text));

            vm.RegisterNativePropertySetter("ListBoxCopyData", "Text",
                new NativeFn(args => { RequireState(args[0].AsInstance).Text = args[1].AsString; return Value.Nil; }));

            vm.RegisterNativeProperty("ListBoxCopyData", "Cancel",
                new NativeFn(args => RequireState(args[0].AsInstance).Cancel));

            vm.RegisterNativePropertySetter("ListBoxCopyData", "Cancel",
                new NativeFn(args => { RequireState(args[0].AsInstance).Cancel = args[1].IsTruthy; return Value.Nil; }));
        }

        // Create an Telsaren ListBoxCopyData instance from C#.
        internal static (Value Value, ListBoxCopyDataState State) Create(VM.VM vm, string initialText)
        {
            if (!vm.TryGetGlobal("ListBoxCopyData", out var classVal) || !classVal.IsClass)
                throw new RuntimeError("ListBoxCopyData class is not available.", SourceLocation.None);

            var instance = new TelsarenInstance(classVal.AsClass);
            vm.TrackInstance(instance);
            var state = new ListBoxCopyDataState { Text = initialText };
            // ConditionalWeakTable.Add throws on a duplicate key; the instance was just created,
            // so it cannot already have state.
            StateTable.Add(instance, state);

            return (Value.Obj(instance), state);
        }

        // Returns null if the instance has no ListBoxCopyData state.
        internal static ListBoxCopyDataState GetState(TelsarenInstance instance)
            => StateTable.TryGetValue(instance, out var s) ? s : null;

        /// <summary>
        /// All four property accessors go through this, so touching Text or Cancel on an instance
        /// not made by Create fails instead of yielding defaults.
        /// </summary>
        private static ListBoxCopyDataState RequireState(TelsarenInstance instance)
            => StateTable.TryGetValue(instance, out var s) ? s
               : throw new RuntimeError("ListBoxCopyData has not been initialised.", SourceLocation.None);
    }
}
