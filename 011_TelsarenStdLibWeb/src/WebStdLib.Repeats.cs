// Another version's WebStdLib natives, kept out of the build: the TabPanel methods over a TabsJSON
// model (this version keeps tabs in the TabPanel state: captions, ids and masks) and the Canvas
// methods over a scalable graphics picture and "$" fields (this version's Canvas state lives in the
// runtime session). The built ones are in WebStdLib.cs.
namespace Telsaren.StdLib.Web;

public static partial class WebStdLibRepeats
{
    /// <summary>
    /// Registers the Canvas natives on the VM. Each handler receives the Canvas instance in
    /// args[0], followed by the call's arguments. Canvas size and position live in "$"-prefixed
    /// fields on that instance, and redraws are requested through the shared session.
    /// </summary>
    private static void RegisterCanvas(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod("Canvas", "Refresh", 0, (vm, args) =>
        {
            // The retained-state check runs before any field is read, so a call it refuses never
            // reaches the session.
            WebRuntimeSession.ValidateCanvasRetainedStateForApiCall();
            // The no-argument form redraws with a blank picture the size of the canvas. A missing
            // $width or $height field reaches RequireFiniteDouble as Nothing, labelled Width or
            // Height.
            session.RequestRefresh(args[0].AsObject, Stage2CanvasGraphicsInterchange.CreateBlankPicture(
                RequireFiniteDouble(args[0].AsObject.LookupField("$width") ?? VM.Value.NothingValue, "Width"),
                RequireFiniteDouble(args[0].AsObject.LookupField("$height") ?? VM.Value.NothingValue, "Height")));
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("Canvas", "Refresh", 4, (vm, args) =>
        {
            WebRuntimeSession.ValidateCanvasRetainedStateForApiCall();
            // The second argument must be an object whose $bytes string parses as a picture. A
            // non-object, a missing field or a non-string field sends an empty string to TryParse,
            // and any of these cases raises the TypeMismatch error below.
            if (!args[1].IsObject || !Stage2CanvasGraphicsInterchange.TryParse(((TelsarenObject)args[1].AsObject).LookupField("$bytes")?.AsString ?? string.Empty, out var picture))
            {
                throw new RuntimeError("Canvas.Refresh requires a recorded scalable graphics picture.", SourceLocation.None, ErrorCategory.TypeMismatch);
            }

            // Only args[1] is used to build the redraw. The remaining arguments of this
            // four-argument form are not read here.
            session.RequestRefresh(args[0].AsObject, picture);
            return VM.Value.NothingValue;
        });
        // When no Backdrop field has been set, the getter returns an empty Image handle rather
        // than Nothing.
        vm.RegisterNativeProperty("Canvas", "Backdrop", (vm, args) => args[0].AsObject.LookupField("Backdrop") ?? AssetHandles.Nothing("Image"));
        // Assignment goes through AssetHandles with the session and a true flag, rather than
        // setting the field directly.
        vm.RegisterNativePropertySetter("Canvas", "Backdrop", (vm, args) => AssetHandles.AssignBackdrop(args[0].AsObject, args[1], session, true));
        // The asset-name setter checks the name against the ImageSet asset kind.
        vm.RegisterNativePropertySetter("Canvas", "BackdropAssetName", (vm, args) => AssetHandles.AssignAssetName(args[0].AsObject, args[1], DeclaredAssetKind.ImageSet));
        foreach (string name in new[] { "Width", "Height", "ScaleFactor" })
        {
            // The getter name maps to its field by lower-casing the first letter and adding "$",
            // for example Width to $width and ScaleFactor to $scaleFactor. An unset field reads as
            // 0. Each foreach iteration captures its own name, so every getter reads its own
            // field.
            vm.RegisterNativeProperty("Canvas", name, (vm, args) => args[0].AsObject.LookupField("$" + char.ToLower(name[0]) + name[1..]) ?? VM.Value.Dbl(0));
        }
        foreach (string name in new[] { "Left", "Top", "Width", "Height" })
        {
            vm.RegisterNativePropertySetter("Canvas", name, (vm, args) =>
            {
                // Only a Double that is finite is accepted. An Integer argument, NaN or an
                // infinity is rejected with TypeMismatch.
                if (!args[1].IsDouble || !double.IsFinite(args[1].AsDouble))
                {
                    throw new RuntimeError("Canvas." + name + " requires a finite Double.", SourceLocation.None, ErrorCategory.TypeMismatch);
                }

                double value = args[1].AsDouble;
                // Left and Top may be negative, but Width and Height may not. Zero is allowed for
                // all four.
                if (name is "Width" or "Height" && value < 0)
                {
                    throw new RuntimeError("Canvas." + name + " cannot be negative.", SourceLocation.None, ErrorCategory.TypeMismatch);
                }

                var instance = args[0].AsObject;
                string fieldName = "$" + char.ToLower(name[0]) + name[1..];
                // The old size is captured before SetField overwrites it, and only for Width and
                // Height. For Left and Top both values stay null.
                double? oldWidth = name is "Width" or "Height" ? instance.LookupField("$width")?.AsDouble : null;
                double? oldHeight = name is "Width" or "Height" ? instance.LookupField("$height")?.AsDouble : null;
                instance.SetField(fieldName, VM.Value.Dbl(value));
                // The pre-change width and height are passed by reference, so
                // TryEnqueueCanvasLifecycleRefresh can compare them with the new field values and
                // may update them.
                session.TryEnqueueCanvasLifecycleRefresh(instance, ref oldWidth, ref oldHeight);
                return VM.Value.NothingValue;
            });
        }
        vm.RegisterNativeMethod("Canvas", "ToPicture", 0, (vm, args) =>
        {
            var instance = args[0].AsObject;
            // Unlike the no-argument Refresh, ToPicture does not require finite values. A missing
            // size field becomes 0, so an unsized canvas yields a 0 by 0 blank picture.
            double width = instance.LookupField("$width")?.AsDouble ?? 0;
            double height = instance.LookupField("$height")?.AsDouble ?? 0;
            return WebRuntimeSession.CreateCanvasPictureInstance(vm, Stage2CanvasGraphicsInterchange.CreateBlankPicture(width, height));
        });
    }

    /// <summary>
    /// Registers the TabPanel natives. Most of them read the TabsJSON property, normalise it
    /// through WebTabPanelValueRules and index into its Tabs list. Setters write the new JSON back
    /// and then enqueue patches so the change reaches the page.
    /// </summary>
    private static void RegisterTabPanel(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod("TabPanel", "MoveTab", 2, (vm, args) =>
        {
            // session.MoveTab performs the move itself. The call returns the panel's SelectedIndex
            // afterwards, which lets a script see where the selection ended up. For any index that
            // does not fit an int, the checked casts throw instead of wrapping.
            var state = session.MoveTab(args[0].AsObject, checked((int)args[1].AsInt), checked((int)args[2].AsInt));
            return VM.Value.Int(state.GetProperty("SelectedIndex").IntegerValue);
        });
        vm.RegisterNativeMethod("TabPanel", "TabClosable", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            var tabs = WebTabPanelValueRules.Normalise(state.GetProperty("TabsJSON").StringValue);
            int index = checked((int)args[1].AsInt);
            // An out-of-range index answers false rather than throwing, for example -1 or any
            // index at or above the tab count.
            return VM.Value.Bool(index >= 0 && index < tabs.Tabs.Count && tabs.Tabs[index].Closable);
        });
        vm.RegisterNativeMethod("TabPanel", "SetTabClosable", 2, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            int index = checked((int)args[1].AsInt);
            // Any nonzero integer counts as true. No range check is made here, so the index is
            // passed straight to WithClosable.
            bool closable = checked((int)args[2].AsInt) != 0;
            var tabs = WebTabPanelValueRules.WithClosable(state.GetProperty("TabsJSON").StringValue, index, closable);
            // The rewritten JSON is stored with the rules' MaximumLength before the patches are
            // queued. The patch therefore carries the new text.
            state.SetProperty("TabsJSON", WebPropertyValue.String(tabs, WebTabPanelValueRules.MaximumLength));
            session.EnqueueChoiceStatePatches(state);
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("TabPanel", "TabVisible", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            var tabs = WebTabPanelValueRules.Normalise(state.GetProperty("TabsJSON").StringValue);
            int index = checked((int)args[1].AsInt);
            // Like TabClosable, this getter answers false for an index outside the tabs instead of
            // raising an error.
            return VM.Value.Bool(index >= 0 && index < tabs.Tabs.Count && tabs.Tabs[index].IsVisible);
        });
        vm.RegisterNativeMethod("TabPanel", "TabID", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            var tabs = WebTabPanelValueRules.Normalise(state.GetProperty("TabsJSON").StringValue);
            int index = checked((int)args[1].AsInt);
            // TabID throws IndexOutOfRange for an out-of-range index, where the Boolean getters
            // above answer false.
            if (index < 0 || index >= tabs.Tabs.Count)
            {
                throw new RuntimeError("TabPanel.TabID index is outside the authored tabs.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            return VM.Value.Str(tabs.Tabs[index].Identifier);
        });
        // The raw TabsJSON text and the identifier are handed to TabIndexFromId, which does the
        // whole lookup.
        vm.RegisterNativeMethod("TabPanel", "TabIndexFromID", 1, (vm, args) =>
            VM.Value.Int(WebTabPanelValueRules.TabIndexFromId(RequireChoiceState(session, args[0].AsObject, "TabPanel").GetProperty("TabsJSON").StringValue, args[1].AsString)));
        // This is the two-argument TabVisible form, which acts as a setter. It requires an
        // existing index and a Bool value, checked together, before anything is changed.
        vm.RegisterNativeMethod("TabPanel", "TabVisible", 2, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            var tabs = WebTabPanelValueRules.Normalise(state.GetProperty("TabsJSON").StringValue);
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index >= tabs.Tabs.Count || !args[2].IsBool)
            {
                throw new RuntimeError("TabPanel.SetTabVisible requires an existing 0-based tab index and a Boolean.", SourceLocation.None, ErrorCategory.InvalidArgument);
            }
            // The current visibility flags are copied into a list and only the target entry is
            // replaced. For example, with flags [true, true, true], index 1 and false, the list
            // becomes [true, false, true].
            var visibleTabs = tabs.Tabs.Select(tab => tab.IsVisible).ToList();
            visibleTabs[index] = args[2].AsBool;
            // The captions are serialised as a JSON array, encoded as UTF-8 and then as Base64,
            // which is the form passed to NormaliseVisibility.
            string captionsJson = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(tabs.Tabs.Select(tab => tab.Caption))));
            // NormaliseVisibility receives the tab count, the captions, the current selection and
            // the new flags. It returns both a selected index and new TabsJSON.
            var visibility = WebTabPanelValueRules.NormaliseVisibility(tabs.Count, captionsJson, tabs.SelectedIndex, visibleTabs);
            // SelectedIndex and TabsJSON are both set before the patches are enqueued, so the page
            // receives the pair together.
            state.SetProperty("SelectedIndex", WebPropertyValue.Integer(visibility.SelectedIndex));
            state.SetProperty("TabsJSON", WebPropertyValue.String(visibility.TabsJson, WebTabPanelValueRules.MaximumLength));
            session.EnqueueChoiceStatePatches(state);
            // The collection-changed event carries Nothing rather than the tab index.
            session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ChoiceCollectionChanged", [VM.Value.NothingValue]);
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("TabPanel", "TabCaption", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            var tabs = WebTabPanelValueRules.Normalise(state.GetProperty("TabsJSON").StringValue);
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index >= tabs.Tabs.Count)
            {
                throw new RuntimeError("TabPanel.TabCaption index is outside the authored tabs.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            return VM.Value.Str(tabs.Tabs[index].Caption);
        });
        vm.RegisterNativeMethod("TabPanel", "SetTabCaption", 2, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            int index = checked((int)args[1].AsInt);
            // The index and caption go to WithCaption unchecked. Out-of-range handling is left to
            // WithCaption.
            var tabs = WebTabPanelValueRules.WithCaption(state.GetProperty("TabsJSON").StringValue, index, args[2].AsString);
            state.SetProperty("TabsJSON", WebPropertyValue.String(tabs, WebTabPanelValueRules.MaximumLength));
            session.EnqueueChoiceStatePatches(state);
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("TabPanel", "Controls", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "TabPanel");
            int index = checked((int)args[1].AsInt);
            var tabs = WebTabPanelValueRules.Normalise(state.GetProperty("TabsJSON").StringValue);
            if (index < 0 || index >= tabs.Tabs.Count)
            {
                throw new RuntimeError("TabPanel.Controls index is outside the authored tabs.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // A child belongs to the tab whose number matches its TabIndex property.
            // GetOrCreateState creates state for any child that has none yet.
            return session.CreateControlsSnapshot(state.Children.Where(child => session.GetOrCreateState(child).GetProperty("TabIndex").IntegerValue == index).ToList());
        });
    }

    // Another version's choice-row natives over a SelectedRow text and choice rules, and its
    // PagePanel children over PagesJSON.
    private static void RegisterChoiceRows(VM.VM vm, WebRuntimeSession session, string typeName)
    {
        // Row text comes in args[1] and the index in args[2]. The index may equal the row count,
        // in which case the row is appended.
        vm.RegisterNativeMethod(typeName, "AddRowAt", 2, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            var rows = state.GetProperty("Rows").StringListValue;
            int index = checked((int)args[2].AsInt);
            if (index < 0 || index > rows.Count)
            {
                throw new RuntimeError(typeName + ".AddRowAt index must be between 0 and RowCount.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // The new list is built around the index. For example, rows [a, b, c] with text x at
            // index 1 become [a, x, b, c]. The result then passes through ValidateChoiceRows.
            var values = ValidateChoiceRows(rows.Take(index).Append(args[1].AsString).Concat(rows.Skip(index)));
            // The selection is read before Rows is replaced, so the comparison below sees the
            // value from before the insert.
            string previousSelection = state.GetProperty("SelectedRow").StringValue;
            state.SetProperty("Rows", WebPropertyValue.StringList(values, false));
            // RowCreated works out the selection after an insert at the given index, starting from
            // the previous selection.
            string selected = WebChoiceControlRules.RowCreated(previousSelection, index);
            state.SetProperty("SelectedRow", WebPropertyValue.String(selected));
            session.EnqueueChoiceStatePatches(state);
            // ChoiceCollectionChanged is always raised with the index. ValueChanged follows only
            // when the selected text differs by ordinal comparison.
            session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ChoiceCollectionChanged", [VM.Value.Int(index)]);
            if (!selected.Equals(previousSelection, StringComparison.Ordinal))
            {
                session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ValueChanged", [VM.Value.Str(selected)]);
            }
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod(typeName, "RemoveRow", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            var rows = state.GetProperty("Rows").StringListValue;
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index >= rows.Count)
            {
                throw new RuntimeError(typeName + ".RemoveRow index is outside the retained rows.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            string previousSelection = state.GetProperty("SelectedRow").StringValue;
            // Only the row at the index is dropped. For example, [a, b, c] with index 1 becomes
            // [a, c].
            var values = ValidateChoiceRows(rows.Take(index).Concat(rows.Skip(index + 1)));
            state.SetProperty("Rows", WebPropertyValue.StringList(values, false));
            // RowRemoved receives the remaining rows as well as the removed index, so it can
            // choose a selection from what is left.
            string selected = WebChoiceControlRules.RowRemoved(previousSelection, index, values);
            state.SetProperty("SelectedRow", WebPropertyValue.String(selected));
            session.EnqueueChoiceStatePatches(state);
            session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ChoiceCollectionChanged", [VM.Value.Int(index)]);
            if (!selected.Equals(previousSelection, StringComparison.Ordinal))
            {
                session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ValueChanged", [VM.Value.Str(selected)]);
            }
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod(typeName, "RemoveAllRows", 0, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            string previousSelection = state.GetProperty("SelectedRow").StringValue;
            state.SetProperty("Rows", WebPropertyValue.StringList(Array.Empty<string>()));
            // After clearing, a PopupMenu's empty selection is built from PlaceholderValue. Any
            // other type uses the empty string.
            string selection = WebChoiceControlRules.EmptyValue(typeName == "PopupMenu" ? WebChoiceControlRules.PlaceholderValue : "");
            state.SetProperty("SelectedRow", WebPropertyValue.String(selection));
            session.EnqueueChoiceStatePatches(state);
            // ChoiceCollectionChanged is raised even when the list was already empty. ValueChanged
            // is raised only if the selection text changed.
            session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ChoiceCollectionChanged", [VM.Value.NothingValue]);
            if (!selection.Equals(previousSelection, StringComparison.Ordinal))
            {
                session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ValueChanged", [VM.Value.Str(selection)]);
            }
            return VM.Value.NothingValue;
        });
    }

    /// <summary>
    /// Registers the per-row enabled flags of PopupMenu. The flags are kept inside the state's Tag
    /// text and read and rewritten through PopupMenuEnabledSupport.
    /// </summary>
    private static void RegisterPopupMenuRowEnabled(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod("PopupMenu", "RowEnabled", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "PopupMenu");
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index >= state.GetProperty("Rows").StringListValue.Count)
            {
                throw new RuntimeError("PopupMenu.RowEnabled index is outside the retained rows.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // The index is checked against Rows, but the flag itself is read from Tag.
            return VM.Value.Bool(PopupMenuEnabledSupport.IsRowEnabled(state.Tag, index));
        });
        vm.RegisterNativeMethod("PopupMenu", "SetRowEnabled", 2, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "PopupMenu");
            int index = checked((int)args[1].AsInt);
            // The Boolean check comes before the index check. When both arguments are bad, the
            // TypeMismatch error is the one raised.
            if (!args[2].IsBool)
            {
                throw new RuntimeError("PopupMenu.SetRowEnabled requires a Boolean.", SourceLocation.None, ErrorCategory.TypeMismatch);
            }

            if (index < 0 || index >= state.GetProperty("Rows").StringListValue.Count)
            {
                throw new RuntimeError("PopupMenu.SetRowEnabled index is outside the retained rows.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            bool enabled = args[2].AsBool;
            // When TrySetRow reports false, the call returns with Tag unchanged and no patch
            // queued.
            if (!PopupMenuEnabledSupport.TrySetRow(state.Tag, index, enabled, out string updatedTag))
            {
                return VM.Value.NothingValue;
            }

            // Both the state's Tag member and its Tag property are updated, so readers of either
            // see the new flags.
            state.Tag = updatedTag;
            state.SetProperty("Tag", WebPropertyValue.String(updatedTag));
            // When a row is disabled and a fallback enabled row exists, the selection moves to it.
            string? fallbackValue = PopupMenuEnabledSupport.FallbackEnabledRowValue(state);
            // The fallback is computed after Tag was rewritten. Enabling a row leaves SelectedRow
            // unchanged, and both branches enqueue patches, so the Tag change is sent either way.
            if (!enabled && fallbackValue is not null)
            {
                state.SetProperty("SelectedRow", WebPropertyValue.String(fallbackValue));
                session.EnqueueChoiceStatePatches(state);
            }
            else
            {
                session.EnqueueChoiceStatePatches(state);
            }
            return VM.Value.NothingValue;
        });
    }

    /// <summary>
    /// Registers PagePanel.Controls. It checks the page index against the normalised PagesJSON and
    /// selects children by their PageIndex property.
    /// </summary>
    private static void RegisterPagePanelChildren(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod("PagePanel", "Controls", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "PagePanel");
            int index = checked((int)args[1].AsInt);
            var pages = WebPagePanelValueRules.Normalise(state.GetProperty("PagesJSON").StringValue);
            if (index < 0 || index >= pages.Count)
            {
                throw new RuntimeError("PagePanel.Controls page index is outside the authored pages.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // As with TabPanel.Controls, a child is included when its PageIndex equals the
            // requested page. GetOrCreateState supplies state for children that have none yet.
            return session.CreateControlsSnapshot(state.Children.Where(child => session.GetOrCreateState(child).GetProperty("PageIndex").IntegerValue == index).ToList());
        });
    }
}
