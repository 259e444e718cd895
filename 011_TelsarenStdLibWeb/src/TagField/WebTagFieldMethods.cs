/*
 * Exposes the script-visible TagField members over a WebTagFieldData held in each instance's
 * control state. Each entry gets the instance from call[0], ensures the data through RequireData
 * and changes tags or suggestions. It then mirrors the result into the Tags and TagCount
 * properties and raises TagAdded, TagRemoved or TagsCleared. Adding goes through TryAddTag, which
 * enforces the length, duplicate and maximum rules and lets a TagParsing handler veto a tag.
 * Members that take an index bound it by the TagCount property and do nothing, or return an empty
 * value, when it is out of range.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.TagField;

internal static class WebTagFieldMethods
{
    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        // Creating the data on construction attaches the finalizer that releases retained tag
        // data.
        vm.RegisterNativeMethod("TagField", "Constructor", 0, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("TagField", "Text", (_, call) =>
        {
            var state = session.GetOrCreateState(call[0].AsObject);
            // Tags are joined with ", ", so tags "a" and "b" read back as "a, b", which the setter
            // splits back into the same two tags.
            return Value.Str(string.Join(", ", state.GetProperty("Tags").StringListValue));
        });
        // Replaces every tag: old tags are disposed without raising TagRemoved or TagsCleared, and
        // TagAdded fires for each accepted entry with its new index. Entries rejected with -2 are
        // skipped while later ones are still tried. The properties are written once, after the
        // loop.
        vm.RegisterNativePropertySetter("TagField", "Text", (_, call) =>
        {
            var instance = call[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = RequireData(vm, session, instance);
            data.RemoveAll();
            foreach (var text in ParseTagTexts(call[1].AsString))
            {
                var result = TryAddTag(vm, session, state, data, text);
                if (result == -2) continue;
                if (result < 0) break;
                vm.InvokeEventForHost(call[0], "TagField", "TagAdded",
                    [Value.Int(result), Value.Str(data.TextAt(result)), data.DataAt(result)]);
            }
            state.SetProperty("Tags", WebPropertyValue.StringList(data.Texts, false));
            state.SetProperty("TagCount", WebPropertyValue.Integer(data.Count));
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("TagField", "TagCount", (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            return Value.Int(session.GetOrCreateState(call[0].AsObject)
                .GetProperty("TagCount").IntegerValue);
        });

        // A blank or over-long text returns Nothing, while a rejected one returns -2. On success
        // the render state is synced before TagAdded, so handlers see the new count.
        vm.RegisterNativeMethod("TagField", "AddTag", 1, (_, call) =>
        {
            var instance = call[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = RequireData(vm, session, instance);
            var result = TryAddTag(vm, session, state, data, call[1].AsString);
            if (result == -1) return Value.NothingValue;
            if (result == -2) return Value.Int(-2);

            SyncRenderState(session, instance, state, data, resetEditor: false);
            vm.InvokeEventForHost(call[0], "TagField", "TagAdded",
                [Value.Int(result), Value.Str(data.TextAt(result)), data.DataAt(result)]);
            return Value.Int(result);
        });
        // Unlike the one-argument form, both failures return Nothing. The data is attached before
        // the sync and the event, so TagAdded handlers receive it.
        vm.RegisterNativeMethod("TagField", "AddTag", 2, (_, call) =>
        {
            var instance = call[0].AsObject;
            var state = session.GetOrCreateState(instance);
            var data = RequireData(vm, session, instance);
            var result = TryAddTag(vm, session, state, data, call[1].AsString);
            if (result == -1 || result == -2) return Value.NothingValue;
            data.SetTagData(result, call[2]);

            SyncRenderState(session, instance, state, data, resetEditor: false);
            vm.InvokeEventForHost(call[0], "TagField", "TagAdded",
                [Value.Int(result), Value.Str(data.TextAt(result)), data.DataAt(result)]);
            return Value.Int(result);
        });
        vm.RegisterNativeMethod("TagField", "TagText", 1, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            // checked throws OverflowException for an index outside Int32 instead of wrapping it
            // into a valid-looking index.
            var index = checked((int)call[1].AsInt);
            var value = index is >= 0 && index < session.GetOrCreateState(call[0].AsObject)
                .GetProperty("TagCount").IntegerValue
                ? RequireData(vm, session, call[0].AsObject).TextAt(index)
                : "";
            return Value.Str(value);
        });
        // The text is stored as given, without the trimming, length and duplicate rules that
        // adding applies, and only the Tags property is rewritten.
        vm.RegisterNativeMethod("TagField", "SetTagText", 2, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var index = checked((int)call[1].AsInt);
            if (index < 0 || index >=
                session.GetOrCreateState(call[0].AsObject).GetProperty("TagCount").IntegerValue)
                return Value.NothingValue;
            var data = RequireData(vm, session, call[0].AsObject);
            data.SetTagText(index, call[2].AsString);
            var state = session.GetOrCreateState(call[0].AsObject);
            state.SetProperty("Tags", WebPropertyValue.StringList(data.Texts, false));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("TagField", "TagData", 1, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var state = session.GetOrCreateState(call[0].AsObject);
            var index = checked((int)call[1].AsInt);
            return index >= 0 && index < state.GetProperty("TagCount").IntegerValue
                ? RequireData(vm, session, call[0].AsObject).DataAt(index)
                : Value.NothingValue;
        });
        // Out-of-range indexes are ignored. The tag retains the new value and releases the
        // previous one.
        vm.RegisterNativeMethod("TagField", "SetTagData", 2, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var state = session.GetOrCreateState(call[0].AsObject);
            var index = checked((int)call[1].AsInt);
            if (index >= 0 && index < state.GetProperty("TagCount").IntegerValue)
                RequireData(vm, session, call[0].AsObject).SetTagData(index, call[2]);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("TagField", "IndexOf", 1, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var state = session.GetOrCreateState(call[0].AsObject);
            // A non-string argument is looked up as tag data, and the result is then bounded by
            // the tag count.
            if (call[1].IsString) // (String text) — case-insensitive.
                return Value.Int(RequireData(vm, session, call[0].AsObject)
                    .IndexOf(call[1].AsString, caseSensitive: false));
            var tags = RequireData(vm, session, call[0].AsObject).Texts;
            var index = RequireData(vm, session, call[0].AsObject).IndexOfTagData(call[1]);
            return Value.Int(index is >= 0 && index < tags.Count ? index : -1);
        });
        // The third argument is an ignore-case flag that is inverted into caseSensitive, so
        // IndexOf("red", True) finds "Red" while IndexOf("red", False) does not.
        vm.RegisterNativeMethod("TagField", "IndexOf", 2, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var ignoreCase = call[2].IsBool && call[2].AsBool; // Missing/Nothing defaults false.
            return Value.Int(RequireData(vm, session, call[0].AsObject)
                .IndexOf(call[1].AsString, !ignoreCase));
        });
        // Returns the first tag whose data equals the argument, or -1.
        vm.RegisterNativeMethod("TagField", "IndexOfTagData", 1, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var texts = session.GetOrCreateState(call[0].AsObject).GetProperty("Tags").StringListValue;
            var index = RequireData(vm, session, call[0].AsObject).IndexOfTagData(call[1]);
            return Value.Int(index is >= 0 && index < texts.Count ? index : -1);
        });
        // The text is read before Remove, which disposes the tag; later tags shift down one index.
        vm.RegisterNativeMethod("TagField", "RemoveTag", 1, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var state = session.GetOrCreateState(call[0].AsObject);
            var index = checked((int)call[1].AsInt);
            if (index < 0 || index >= state.GetProperty("TagCount").IntegerValue)
                return Value.NothingValue;

            var data = RequireData(vm, session, call[0].AsObject);
            var text = data.TextAt(index);
            data.Remove(index);

            SyncRenderState(session, call[0].AsObject, state, data, resetEditor: false);
            vm.InvokeEventForHost(call[0], "TagField", "TagRemoved", [Value.Int(index), Value.Str(text)]);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("TagField", "RemoveAllTags", 0, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            var state = session.GetOrCreateState(call[0].AsObject);
            // An empty field returns early, so TagsCleared fires only when tags were actually
            // removed.
            if (state.GetProperty("TagCount").IntegerValue == 0) return Value.NothingValue;

            var data = RequireData(vm, session, call[0].AsObject);
            data.RemoveAll();

            SyncRenderState(session, call[0].AsObject, state, data, resetEditor: false);
            vm.InvokeEventForHost(call[0], "TagField", "TagsCleared", []);
            return Value.NothingValue;
        });
        // Suggestions past 64, or longer than 1024 characters, are dropped silently; the
        // Suggestions property is rebuilt from the full list each time.
        vm.RegisterNativeMethod("TagField", "AddSuggestion", 1, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            RequireData(vm, session, call[0].AsObject)
                .AddSuggestion(call[1].AsString);
            var state = session.GetOrCreateState(call[0].AsObject);
            state.SetProperty("Suggestions", WebPropertyValue.StringList(
                RequireData(vm, session, call[0].AsObject).SuggestionTexts(), false));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("TagField", "RemoveAllSuggestions", 0, (_, call) =>
        {
            RequireData(vm, session, call[0].AsObject);
            RequireData(vm, session, call[0].AsObject).RemoveAllSuggestions();
            var state = session.GetOrCreateState(call[0].AsObject);
            state.SetProperty("Suggestions", WebPropertyValue.StringList(
                Array.Empty<string>(), false));
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Creates the data lazily on first use and caches it on the state, so each instance gets one
    /// WebTagFieldData. The VM's retain and release callbacks let tags keep script values alive.
    /// The registered finalizer disposes the data, which releases those values.
    /// </summary>
    internal static WebTagFieldData RequireData(VM.VM vm, WebRuntimeSession session, TelsarenInstance instance)
    {
        var state = session.GetOrCreateState(instance);
        if (state.TagFieldData is not null) return state.TagFieldData;
        if (!state.IsTagField) state.Initialise("TagField");

        var data = new WebTagFieldData(vm.RetainValueForNativeStorage, vm.ReleaseValueFromNativeStorage);
        state.TagFieldData = data;
        vm.RegisterNativeFinalizer(instance, (_, _) => data.Dispose());
        return data;
    }

    /// <summary>
    /// Returns the new index. It returns -1 for text that is empty or over 1024 characters after
    /// trimming. It returns -2 when duplicates are off and a case-insensitive match exists, when a
    /// positive MaximumTags is reached, or when a TagParsing handler returns False. Example: with
    /// MaximumTags 3 and three tags, adding "x" returns -2.
    /// </summary>
    private static int TryAddTag(VM.VM vm, WebRuntimeSession session,
        WebControlState state, WebTagFieldData data, string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0 || trimmed.Length > 1024) return -1;
        if (!state.GetProperty("AllowDuplicates").BooleanValue &&
            data.IndexOf(trimmed, caseSensitive: false) >= 0)
            return -2;
        var maximumTags = state.GetProperty("MaximumTags").IntegerValue;
        if (maximumTags > 0 && data.Count >= maximumTags) return -2;

        var parsing = EventRuntimeNames.EventField("TagField", "TagParsing");
        // The handler runs only when the event field holds a non-empty handler array. A non-Bool
        // result, such as Nothing, accepts the tag.
        if (state.Instance.TryGetField(parsing, out var handler) && handler.IsArray && handler.AsArray.Count > 0)
        {
            var decision = vm.InvokeEventForHost(Value.Obj(state.Instance), "TagField", "TagParsing",
                [Value.Str(trimmed)]);
            if (decision.IsBool && !decision.AsBool) return -2;
        }

        return data.Add(trimmed);
    }

    private static void SyncRenderState(
        WebRuntimeSession session,
        TelsarenInstance instance,
        WebControlState state,
        WebTagFieldData data,
        bool resetEditor)
    {
        state.SetProperty("Tags", WebPropertyValue.StringList(data.Texts, false));
        state.SetProperty("TagCount", WebPropertyValue.Integer(data.Count));
        // When resetEditor is set, EditorText is cleared and patched before the collection patch.
        if (resetEditor)
        {
            state.SetProperty("EditorText", WebPropertyValue.String(""));
            session.EnqueuePropertyPatchForActiveControl(instance, "EditorText",
                state.GetProperty("EditorText"));
        }
        // The whole Tags list is sent as one ReplaceCollection patch rather than as per-tag
        // changes.
        session.EnqueueCollectionPatchForActiveControl(instance,
            WebPatchOperationKind.ReplaceCollection, "Tags", state.GetProperty("Tags"));
    }

    private static string[] ParseTagTexts(string value)
    {
        // Splits on commas, trims each part and drops empty or over-1024-character parts: "a, ,b"
        // gives ["a","b"].
        var texts = new List<string>();
        foreach (var token in value.Split(','))
        {
            var trimmed = token.Trim();
            if (trimmed.Length > 0 && trimmed.Length <= 1024) texts.Add(trimmed);
        }

        return texts.ToArray();
    }
}
