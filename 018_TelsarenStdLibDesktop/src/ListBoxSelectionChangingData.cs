/*
 * Exposes an abstract script class, ListBoxSelectionChangingData, whose instances carry native
 * state: a snapshot of the current and proposed selection indexes and a Cancel flag. The state is
 * attached to each instance through a weak table keyed by the instance. Register must run before
 * Create, because Create looks the class up as a VM global and throws if it is missing. Create
 * returns both the script value and its state, so the caller can read Cancel after the handlers
 * have run.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib.Desktop;

internal sealed class ListBoxSelectionChangingDataState {
  public ListBoxSelectionChangingDataState(int[] currentSelection, int[] proposedSelection) {
    CurrentSelection = currentSelection;
    ProposedSelection = proposedSelection;
  }

  public int[] CurrentSelection { get; }
  public int[] ProposedSelection { get; }
  public bool Cancel { get; set; }
}

internal static partial class ListBoxSelectionChangingDataMethods {
  /// <summary>
  /// Entries live only as long as their instance, so state is never removed by hand.
  /// </summary>
  private static readonly ConditionalWeakTable<TelsarenInstance, ListBoxSelectionChangingDataState> StateTable = new();

  public static void Register(VM.VM vm) {
    var objClass = new TelsarenClass("ListBoxSelectionChangingData") { IsAbstract = true };
    vm.RegisterBuiltInClass(objClass);

    // Each read builds a new VM array from the stored indexes, so a script that changes the
    // returned array leaves the snapshot unchanged.
    vm.RegisterNativeProperty(
      "ListBoxSelectionChangingData",
      "CurrentSelection",
      instance => ToIntegerArray(vm, GetState(instance)!.CurrentSelection));
    vm.RegisterNativeProperty(
      "ListBoxSelectionChangingData",
      "ProposedSelection",
      instance => ToIntegerArray(vm, GetState(instance)!.ProposedSelection));
    vm.RegisterNativeProperty(
      "ListBoxSelectionChangingData",
      "Cancel",
      instance => Value.Bool(RequireState(instance).Cancel));
    // Accepts any script value and stores its truthiness rather than requiring a bool.
    vm.RegisterNativePropertySetter(
      "ListBoxSelectionChangingData",
      "Cancel",
      (instance, value, _) => RequireState(instance).Cancel = Truthy(value));
  }

  internal static (Value Value, ListBoxSelectionChangingDataState State) Create(
    VM.VM vm,
    IReadOnlyList<int> currentSelection,
    IReadOnlyList<int> proposedSelection) {
    if (!vm.TryGetGlobal("ListBoxSelectionChangingData", out var classValue) || !classValue.IsClass)
      throw new RuntimeError("ListBoxSelectionChangingData class is not available.", SourceLocation.None);

    var instance = new TelsarenInstance(classValue.AsClass);
    vm.TrackInstance(instance);
    // Copying into arrays freezes the selections, so later changes to the caller's lists do not
    // change what handlers see.
    var state = new ListBoxSelectionChangingDataState(currentSelection.ToArray(), proposedSelection.ToArray());
    // The instance is created just above, so this Add never meets an existing key.
    StateTable.Add(instance, state);
    return (Value.Obj(instance), state);
  }

  /// <summary>
  /// Returns null for an instance that Create did not make; RequireState throws a RuntimeError in
  /// that case instead.
  /// </summary>
  internal static ListBoxSelectionChangingDataState? GetState(TelsarenInstance instance)
    => StateTable.TryGetValue(instance, out var state) ? state : null;

  private static Value ToIntegerArray(VM.VM vm, int[] indexes) {
    var values = new List<Value>(indexes.Length);
    foreach (var index in indexes) values.Add(Value.Int(index));
    return vm.CreateArray(values);
  }

  private static ListBoxSelectionChangingDataState RequireState(TelsarenInstance instance) {
    if (StateTable.TryGetValue(instance, out var state)) return state;
    throw new RuntimeError("ListBoxSelectionChangingData has not been initialised.", SourceLocation.None);
  }
}
