/*
 * Wires the script-visible MeterBar class into the VM and keeps one MeterBarSnapshot for each
 * script instance. The constructor native creates that state and hands its snapshot to the
 * initialise callback. Property getters read the current snapshot through GetProperty. Setters for
 * writable properties build a replacement snapshot with SetProperty, and Commit stores it and then
 * calls changed. Every other API method is registered only so that calling it raises a
 * RuntimeError.
 */
using System;
using System.Linq;
using Telsaren.VM;

namespace Telsaren.StdLib;

public static partial class MeterBarNatives
{
    private sealed class State { public MeterBarSnapshot Snapshot = new(); }
    /// <summary>
    /// A weak table lets each state be collected along with its instance.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance, State> States = new();
    /// <summary>
    /// Creates an empty state lazily if the instance has none yet.
    /// </summary>
    public static MeterBarSnapshot GetSnapshot(TelsarenInstance instance) => States.GetValue(instance, static _ => new State()).Snapshot;
    public static void Register(VM.VM vm,
        Action<TelsarenInstance, MeterBarSnapshot> initialise,
        Action<TelsarenInstance, MeterBarSnapshot> changed,
        Func<TelsarenInstance, string, uint> defaultColour)
    {
        void Commit(TelsarenInstance instance, MeterBarSnapshot next)
        {
            // The new snapshot is stored before changed runs, so the callback sees it through
            // GetSnapshot.
            States.GetValue(instance, static _ => new State()).Snapshot = next;
            changed(instance, next);
        }

        // ConditionalWeakTable.Add throws if the instance already has state, including state that
        // an earlier GetSnapshot created lazily.
        vm.RegisterNativeMethod("MeterBar", "Constructor", 0, (_, args) => { var instance = args[0].AsObject; var s = new State(); States.Add(instance, s); initialise(instance, s.Snapshot); return Value.NothingValue; });
        foreach (var member in MeterBarApi.Members.Where(m => m.Kind == WebApiMemberKind.Property))
        {
            var name = member.Name;
            vm.RegisterNativeProperty("MeterBar", name, (_, args) => GetProperty(name, GetSnapshot(args[0].AsObject)));
            // Read-only members get a getter but no setter.
            if (!member.IsReadonly) vm.RegisterNativePropertySetter("MeterBar", name, (_, args) => {
                var instance = args[0].AsObject;
                Commit(instance, SetProperty(name, GetSnapshot(instance), args[1])); return Value.NothingValue; });
        }
        foreach (var method in MeterBarApi.Members.Where(m => m.Kind == WebApiMemberKind.Method && m.Name != "Constructor"))
        {
            var name = method.Name;
            vm.RegisterNativeMethod("MeterBar", name, method.Parameters.Count, (_, args) => throw new RuntimeError("MeterBar." + name + " is not emitted by the browser backend.", Telsaren.Compiler.SourceLocation.None));
        }
    }
}
