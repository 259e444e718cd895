/*
 * Binds the script-level ComboBox class to WebComboBoxData and to the control's session state.
 * Every native entry finds or creates the instance's data through GetData, and most names are
 * registered twice as aliases for one delegate. Edits to the item list go through Mutate, which
 * compares Generation before and after the edit. On a change it refreshes the derived selection
 * properties, queues an invalidate command and may raise Changed. The SelectedIndex and
 * SelectedItem getters recompute from Text with a case-insensitive IndexOf on every read.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ComboBox;

internal static class WebComboBoxMethods
{
    /// <summary>
    /// In every delegate args[0] is the ComboBox instance, and the script arguments follow from
    /// args[1].
    /// </summary>
    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        WebControlState GetState(Value receiver) => session.GetOrCreateState(receiver.AsObject);

        vm.RegisterNativeMethod("ComboBox", "Constructor", 0, (_, args) =>
        {
            // Creating the data at construction also registers its finalizer from the start.
            GetData(vm, session, args[0].AsObject);
            return args[0];
        });
        vm.RegisterNativeProperty("ComboBox", "Text", (_, args) =>
            Value.Str(GetState(args[0]).GetProperty("Text").StringValue));
        // Setting Text from script never raises Changed and bypasses Mutate, because it does not
        // touch the items.
        vm.RegisterNativePropertySetter("ComboBox", "Text", (_, args) =>
        {
            var instance = args[0].AsObject;
            SetText(session, instance, session.GetOrCreateState(instance), GetData(vm, session, instance),
                args[1].AsString, fireChanged: false);
            return args[1];
        });

        NativeFn selectedIndex = (_, args) => Value.Int(
            GetData(vm, session, args[0].AsObject).IndexOf(GetState(args[0]).GetProperty("Text").StringValue, false));
        // An out-of-range index clears Text to "" rather than failing. SetText does not change the
        // items, so Generation stays put and Mutate's invalidate step does not run. Only SetText's
        // own patch, plus Changed when the instance is active, are queued.
        NativeFn selectItem = (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            var index = args[1].AsInt;
            var hasItem = index >= 0 && index < data.Count;
            Mutate(session, instance, state, data, _ =>
                SetText(session, instance, state, data, hasItem ? data.ItemAt(index) : "", fireChanged: true));
            return args[1];
        };
        NativeFn selectedText = (_, args) =>
        {
            var state = GetState(args[0]);
            var data = GetData(vm, session, args[0].AsObject);
            var index = data.IndexOf(state.GetProperty("Text").StringValue, false);
            // Returns the item's own spelling, so Text "APPLE" with item "apple" reports "apple".
            return Value.Str(index >= 0 ? data.ItemAt(index) : "");
        };
        NativeFn count = (_, args) => Value.Int(GetData(vm, session, args[0].AsObject).Count);
        vm.RegisterNativeProperty("ComboBox", "SelectedRowIndex", selectedIndex);
        vm.RegisterNativeProperty("ComboBox", "SelectedIndex", selectedIndex);
        vm.RegisterNativePropertySetter("ComboBox", "SelectedRowIndex", selectItem);
        vm.RegisterNativePropertySetter("ComboBox", "SelectedIndex", selectItem);
        vm.RegisterNativeProperty("ComboBox", "SelectedRowText", selectedText);
        vm.RegisterNativeProperty("ComboBox", "SelectedItem", selectedText);
        vm.RegisterNativeProperty("ComboBox", "RowCount", count);
        vm.RegisterNativeProperty("ComboBox", "ItemCount", count);
        vm.RegisterNativeProperty("ComboBox", "Sorted", (_, args) =>
            Value.Bool(GetData(vm, session, args[0].AsObject).Sorted));
        vm.RegisterNativePropertySetter("ComboBox", "Sorted", (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            var sorted = args[1].AsBool;
            Mutate(session, instance, state, data, _ => data.SetSorted(sorted));
            return args[1];
        });

        NativeFn addRow = (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            var text = args[1].AsString;
            Mutate(session, instance, state, data, _ => data.Add(text));
            return args[1];
        };
        vm.RegisterNativeMethod("ComboBox", "AddRow", 1, addRow);
        vm.RegisterNativeMethod("ComboBox", "AddItem", 1, addRow);
        NativeFn addRows = (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            // The whole array is checked as a string list before the mutation starts, so a
            // rejected array leaves the items untouched.
            var rows = WebPropertyValue.StringList(args[1].AsArray.Select(row => row.AsString), true);
            Mutate(session, instance, state, data, _ => data.AddRange(rows.StringListValue));
            return args[1];
        };
        vm.RegisterNativeMethod("ComboBox", "AddRows", 1, addRows);
        vm.RegisterNativeMethod("ComboBox", "AddItems", 1, addRows);
        NativeFn addAt = (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            var index = args[1].AsInt;
            var text = args[2].AsString;
            // In sorted mode Insert ignores the index argument. In unsorted mode an out-of-range
            // index changes nothing, and with Generation unchanged nothing is queued.
            Mutate(session, instance, state, data, _ => data.Insert(index, text));
            return args[2];
        };
        vm.RegisterNativeMethod("ComboBox", "AddRowAt", 2, addAt);
        vm.RegisterNativeMethod("ComboBox", "InsertItem", 2, addAt);
        NativeFn removeRow = (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            var index = args[1].AsInt;
            Mutate(session, instance, state, data, _ => data.Remove(index));
            return args[1];
        };
        vm.RegisterNativeMethod("ComboBox", "RemoveRow", 1, removeRow);
        vm.RegisterNativeMethod("ComboBox", "RemoveItem", 1, removeRow);
        NativeFn removeAll = (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            Mutate(session, instance, state, data, static data => data.Clear());
            return args[0];
        };
        vm.RegisterNativeMethod("ComboBox", "RemoveAllRows", 0, removeAll);
        vm.RegisterNativeMethod("ComboBox", "RemoveAll", 0, removeAll);

        NativeFn rowText = (_, args) => Value.Str(
            GetData(vm, session, args[0].AsObject).ItemAt(args[1].AsInt));
        vm.RegisterNativeMethod("ComboBox", "RowTextAt", 1, rowText);
        vm.RegisterNativeMethod("ComboBox", "ItemAt", 1, rowText);
        NativeFn rowTag = (_, args) =>
        {
            WebRuntimeSession.ValidateOpaqueValue(args[1]);
            return GetData(vm, session, args[0].AsObject).ItemTag(args[1].AsInt);
        };
        vm.RegisterNativeMethod("ComboBox", "RowTag", 1, rowTag);
        vm.RegisterNativeMethod("ComboBox", "ItemTag", 1, rowTag);
        NativeFn setRowTag = (_, args) =>
        {
            WebRuntimeSession.ValidateOpaqueValue(args[2]);
            GetData(vm, session, args[0].AsObject).SetItemTag(args[1].AsInt, args[2]);
            return args[0];
        };
        vm.RegisterNativeMethod("ComboBox", "SetRowTag", 2, setRowTag);
        vm.RegisterNativeMethod("ComboBox", "SetItemTag", 2, setRowTag);
        // The one-argument form is always case-insensitive; the two-argument form lets the caller
        // choose ordinal matching.
        vm.RegisterNativeMethod("ComboBox", "IndexOf", 1, (_, args) =>
            Value.Int(GetData(vm, session, args[0].AsObject).IndexOf(args[1].AsString, false)));
        vm.RegisterNativeMethod("ComboBox", "IndexOf", 2, (_, args) =>
            Value.Int(GetData(vm, session, args[0].AsObject).IndexOf(args[1].AsString, args[2].AsBool)));
        NativeFn indexOfTag = (_, args) =>
            Value.Int(GetData(vm, session, args[0].AsObject).IndexOfTag(args[1]));
        vm.RegisterNativeMethod("ComboBox", "IndexOfRowTag", 1, indexOfTag);
        vm.RegisterNativeMethod("ComboBox", "IndexOfItemTag", 1, indexOfTag);
        vm.RegisterNativeMethod("ComboBox", "Sort", 0, (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = GetData(vm, session, instance);
            // Sort always bumps Generation, so this always invalidates the client list and raises
            // Changed if the matched item moved.
            Mutate(session, instance, state, data, static value => value.Sort());
            return args[0];
        });
        vm.RegisterNativeMethod("ComboBox", "SelectAll", 0, (_, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            // A read-only combo box ignores SelectAll.
            if (state.GetProperty("ReadOnly").BooleanValue) return args[0];
            var data = GetData(vm, session, instance);
            session.EnqueueCommandPatchForActiveControl(
                instance,
                WebPatchOperationKind.SelectComboBoxText,
                0);
            // The selection end is the length of the item that Text matches. When nothing matches,
            // ItemAt(-1) gives "", so the length is 0.
            session.EnqueueCommandPatchForActiveControl(
                instance,
                WebPatchOperationKind.PlaceComboBoxSelection,
                data.ItemAt(data.IndexOf(state.GetProperty("Text").StringValue, false)).Length);
            return args[0];
        });
    }

    /// <summary>
    /// Lazily creates the per-instance data on first use and caches it on the control state. A
    /// state not yet marked as a combo box is first initialised as one. The data gets the VM's
    /// retain and release callbacks for its items, and a native finalizer disposes it together with
    /// the instance.
    /// </summary>
    internal static WebComboBoxData GetData(
        VM.VM vm,
        WebRuntimeSession session,
        TelsarenInstance instance)
    {
        var state = session.GetOrCreateState(instance);
        if (state.ComboBoxData is { } existing) return existing;
        if (!state.IsComboBox) state.Initialise("ComboBox");
        var data = new WebComboBoxData(vm.RetainValueForNativeStorage,
            vm.ReleaseValueFromNativeStorage);
        state.ComboBoxData = data;
        vm.RegisterNativeFinalizer(instance, (_, _) => data.Dispose());
        return data;
    }

    /// <summary>
    /// Stores Text along with the SelectedIndex and SelectedItem derived from it, and queues a Text
    /// patch unless enqueuePatch is false. Changed is raised only when requested and the instance
    /// is the active control. It returns false, with no side effects, when the text is ordinally
    /// unchanged. A case-only change such as "apple" to "Apple" is still stored and patched, even
    /// though the index stays the same.
    /// </summary>
    internal static bool SetText(
        WebRuntimeSession session,
        TelsarenInstance instance,
        WebControlState state,
        WebComboBoxData data,
        string text,
        bool fireChanged,
        bool enqueuePatch = true)
    {
        var value = WebPropertyValue.String(text);
        var oldText = state.GetProperty("Text").StringValue;
        var oldIndex = data.IndexOf(oldText, false);
        var newIndex = data.IndexOf(text, false);
        if (oldText.Equals(text, StringComparison.Ordinal) && oldIndex == newIndex) return false;
        state.SetProperty("Text", value);
        state.SetProperty("SelectedIndex", WebPropertyValue.Integer(newIndex));
        state.SetProperty("SelectedItem",
            WebPropertyValue.String(newIndex >= 0 ? data.ItemAt(newIndex) : ""));
        if (enqueuePatch) session.EnqueuePropertyPatchForActiveControl(instance, "Text", value);
        if (fireChanged && session.IsActiveControl(instance))
            session.EnqueueControlEvent(instance, "ComboBox", "Changed", null);
        return true;
    }

    private static void Mutate(
        WebRuntimeSession session,
        TelsarenInstance instance,
        WebControlState state,
        WebComboBoxData data,
        Action<WebComboBoxData> mutation)
    {
        // The matched index and item are captured before the edit so InvalidateItems can tell
        // whether the selection moved.
        var activeIndex = data.IndexOf(
            state.GetProperty("Text").StringValue, false);
        var activeItem = activeIndex >= 0 ? data.ItemAt(activeIndex) : "";
        var generation = data.Generation;
        mutation(data);
        // No-op edits leave Generation unchanged and queue nothing.
        if (data.Generation != generation)
            InvalidateItems(session, instance, state, data, activeIndex, activeItem);
    }

    /// <summary>
    /// Text itself is left alone; only the values derived from it and ItemCount are refreshed.
    /// Changed fires when the matched index or the matched item's text differs, even though Text
    /// did not change. Example: items ["a","b"] with Text "b" match index 1. RemoveRow(0) moves the
    /// match to 0, so Changed is raised if the instance is active.
    /// </summary>
    private static void InvalidateItems(
        WebRuntimeSession session,
        TelsarenInstance instance,
        WebControlState state,
        WebComboBoxData data,
        long oldIndex,
        string oldItem)
    {
        var text = state.GetProperty("Text").StringValue;
        var newIndex = data.IndexOf(text, false);
        state.SetProperty("SelectedIndex", WebPropertyValue.Integer(newIndex));
        state.SetProperty("SelectedItem",
            WebPropertyValue.String(newIndex >= 0 ? data.ItemAt(newIndex) : ""));
        state.SetProperty("ItemCount", WebPropertyValue.Integer(data.Count));
        session.EnqueueCommandPatchForActiveControl(
            instance, WebPatchOperationKind.InvalidateComboBox);
        var newText = newIndex >= 0 ? data.ItemAt(newIndex) : "";
        if ((oldIndex != newIndex || !string.Equals(oldItem, newText, StringComparison.Ordinal))
            && session.IsActiveControl(instance))
            session.EnqueueControlEvent(instance, "ComboBox", "Changed", null);
    }
}
