/*
 * Supports the web page designer view model: it raises grouped property-change notifications for
 * breakpoint state, compares control placements across breakpoints, turns the selection into
 * clipboard text and pastes or duplicates it, reports accessibility problems, and appends
 * event-handler stubs to the page code. Most work reads the shared `_document`, `_page` and
 * selection state. Edits go through `WebLayoutModelEditor` or a before/after `WebLayoutSnapshot`
 * pair. `Commit` or a related commit helper then applies them, and success triggers follow-up
 * notifications and the code view request.
 */
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed partial class WebPageDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Sets the backing field `_currentBreakpoint` directly rather than through the property, so it
    /// raises `CurrentBreakpoint` itself along with every property derived from the extra-wide
    /// policy and the preview width range.
    /// </summary>
    private void NotifyExtraWidePolicyChanged()
    {
        // When extra-wide is no longer offered, a designer left on `ExtraWide` falls back to
        // `Wide`, so it never shows a breakpoint missing from `Breakpoints`.
        if (_currentBreakpoint == WebBreakpoint.ExtraWide && !ExtraWideAvailable)
            _currentBreakpoint = WebBreakpoint.Wide;
        OnPropertyChanged(nameof(CurrentBreakpoint));
        OnPropertyChanged(nameof(ExtraWideAvailable));
        OnPropertyChanged(nameof(Breakpoints));
        OnPropertyChanged(nameof(BreakpointLabel));
        OnPropertyChanged(nameof(ExtraWideState));
        OnPropertyChanged(nameof(PreviewMinimumWidth));
        OnPropertyChanged(nameof(PreviewMaximumWidth));
        OnPropertyChanged(nameof(PreviewWidth));
    }

    private void NotifyBreakpointActionStateChanged()
    {
        OnPropertyChanged(nameof(CanCopyCurrentLayoutToCompact));
        OnPropertyChanged(nameof(CanCopyCurrentLayoutToMedium));
        OnPropertyChanged(nameof(CanCopyCurrentLayoutToWide));
        OnPropertyChanged(nameof(CanCopyCurrentLayoutToExtraWide));
        OnPropertyChanged(nameof(CanApplyCurrentLayoutToAllBreakpoints));
    }

    private void NotifyDistinctLayoutStateChanged()
    {
        OnPropertyChanged(nameof(CompactLayoutIsDistinct));
        OnPropertyChanged(nameof(MediumLayoutIsDistinct));
        OnPropertyChanged(nameof(WideLayoutIsDistinct));
    }

    /// <summary>
    /// Needs at least one control on the active surface. Otherwise, with only one breakpoint
    /// listed, the `All` over no other breakpoints would be vacuously true. Example: Compact counts
    /// as distinct only if every other listed breakpoint differs from it in at least one control's
    /// placement.
    /// </summary>
    private bool IsLayoutDistinct(WebBreakpoint breakpoint) =>
        ActiveSurface.Controls.Count != 0 && Breakpoints.Where(other => other != breakpoint)
                                                         .All(other => !BreakpointLayoutsMatch(breakpoint, other));

    /// <summary>
    /// Two breakpoints match when every control has the same row, column, spans and height mode in
    /// both. Other placement properties are not compared, and an empty surface matches trivially.
    /// </summary>
    private bool BreakpointLayoutsMatch(WebBreakpoint first, WebBreakpoint second) =>
        ActiveSurface.Controls.All(control =>
        {
            var firstPlacement = control.GetPlacement(first);
            var secondPlacement = control.GetPlacement(second);
            return firstPlacement.Row == secondPlacement.Row &&
                   firstPlacement.Column == secondPlacement.Column &&
                   firstPlacement.ColumnSpan == secondPlacement.ColumnSpan &&
                   firstPlacement.RowSpan == secondPlacement.RowSpan &&
                   firstPlacement.HeightMode == secondPlacement.HeightMode;
        });

    /// <summary>
    /// Returns ids present in the after layout but not the before one, in the after layout's
    /// pre-order. Nested controls are included because both sides walk the full tree.
    /// </summary>
    private static IReadOnlyCollection<Guid>? FindAddedControlIds(WebLayoutEdit edit, WebLayoutSnapshot after)
    {
        try
        {
            var beforeIds = WebLayoutSerializer.Deserialize(edit.Before.LayoutXml).ControlsPreOrder().Select(control => control.Id).ToHashSet();
            return WebLayoutSerializer.Deserialize(after.LayoutXml).ControlsPreOrder()
                .Where(control => !beforeIds.Contains(control.Id))
                .Select(control => control.Id)
                .ToList();
        }
        catch (WebLayoutFormatException)
        {
            // A malformed layout cannot be traced to newly inserted controls.
            return null;
        }
    }

    /// <summary>
    /// A selected component takes precedence over any selected controls. For controls, only the
    /// selection roots are serialised, but handler methods are gathered from their whole subtrees.
    /// Those methods are found through the components each model names for navigation handlers.
    /// </summary>
    public string? GetClipboardText()
    {
        if (SelectedComponent is { } selectedComponent)
        {
            return WebDesignerClipboardText.TrySerialise(Array.Empty<WebControlModel>(), new[] { selectedComponent.Model },
                WebHandlerSource.ExtractHandlerMethods(_page.Code, new[] { (selectedComponent.Name, selectedComponent.Type) }));
        }

        // Returns null when nothing is selected, so there is no clipboard text to offer.
        if (SelectedControls.Count == 0) return null;
        var selectionRoots = SelectionRoots();
        return WebDesignerClipboardText.TrySerialise(selectionRoots.Select(root => root.Model).ToList(), Array.Empty<WebComponentModel>(),
            WebHandlerSource.ExtractHandlerMethods(_page.Code, selectionRoots.SelectMany(root => SubtreeModels(root.Model)).SelectMany(WebLayoutModelEditor.NavigationHandlerComponents).ToList()));
    }

    /// <summary>
    /// If parsing fails, this returns false before touching `_clipboard`, so the previous payload
    /// and its bindings stay as they were. On success the parsed text replaces the payload, and the
    /// normal `Paste` path inserts it.
    /// </summary>
    public bool PasteFromClipboardText(string text)
    {
        if (!WebDesignerClipboardText.TryParse(text, out var controls, out var components, out var handlers))
            return false;
        _clipboard = new WebDesignerClipboardPayload { Controls = controls, Components = components, Handlers = handlers };
        OnPropertyChanged(nameof(HasClipboard));
        OnPropertyChanged(nameof(CanPaste));
        return Paste();
    }

    /// <summary>
    /// Refused while editing a navigation definition. The selection is deep-cloned so the pasted
    /// models do not share instances with the originals. Controls are pasted into the current
    /// breakpoint and the active surface slot, and handler methods are carried over the same way as
    /// on copy.
    /// </summary>
    public bool DuplicateSelection()
    {
        if (IsNavigationDefinition) return false;
        if (SelectedComponent is { } selectedComponent)
        {
            var clone = selectedComponent.Model.DeepClone();
            var edit = WebLayoutModelEditor.PasteComponents(_page.Code, CurrentLayoutXml, new[] { clone }, out var addedNames, out _,
                WebHandlerSource.ExtractHandlerMethods(_page.Code, new[] { (selectedComponent.Name, selectedComponent.Type) }));
            return CommitWithComponentNames(edit, addedNames);
        }

        if (SelectedControls.Count == 0) return false;
        // Using roots avoids duplicating a selected child twice, once by itself and once inside
        // its selected parent.
        var selectionRoots = SelectionRoots();
        var paste = selectionRoots.Select(item => item.Model.DeepClone()).ToList();
        var clipboardEdit = WebLayoutModelEditor.PasteControlsIntoSurface(_page.Code, CurrentLayoutXml, paste, CurrentBreakpoint, _activeSurfaceSlotId,
            out var addedControlNames, out _, WebHandlerSource.ExtractHandlerMethods(_page.Code, selectionRoots.SelectMany(root => SubtreeModels(root.Model)).SelectMany(WebLayoutModelEditor.NavigationHandlerComponents).ToList()));
        return CommitWithNames(clipboardEdit, addedControlNames);
    }

    /// <summary>
    /// Collects the id of every descendant of each selected control, then keeps only the selected
    /// items outside that set, in `SelectedControls` order. Example: selecting Panel P and its
    /// child Button B returns only P, and B travels inside P's subtree.
    /// </summary>
    private List<WebDesignerItemViewModel> SelectionRoots()
    {
        if (SelectedControls.Count == 0) return new List<WebDesignerItemViewModel>();
        var selectedIds = SelectedControls.Select(item => item.Id).ToHashSet();
        var nestedIds = new HashSet<Guid>();
        foreach (var control in _document.ControlsPreOrder())
        {
            if (!selectedIds.Contains(control.Id)) continue;
            foreach (var slot in control.Slots)
            foreach (var nested in slot.Controls)
            foreach (var model in SubtreeModels(nested))
                nestedIds.Add(model.Id);
        }
        return SelectedControls.Where(item => !nestedIds.Contains(item.Id)).ToList();
    }

    /// <summary>
    /// Lazily yields a pre-order walk: the root first, then each slot's controls in slot order,
    /// recursing into each before moving on.
    /// </summary>
    private static IEnumerable<WebControlModel> SubtreeModels(WebControlModel root)
    {
        yield return root;
        foreach (var slot in root.Slots)
        foreach (var nested in slot.Controls)
        foreach (var model in SubtreeModels(nested))
            yield return model;
    }

    /// <summary>
    /// Event names come from the control type's contract list. With no selection the list is empty
    /// and the flag is false.
    /// </summary>
    public bool SelectedControlHasEvents => SelectedControl is not null && WebControlContracts.Events(SelectedControl.Type).Count > 0;
    public IReadOnlyList<string> SelectedControlEvents => SelectedControl is null ? Array.Empty<string>() : (IReadOnlyList<string>)WebControlContracts.Events(SelectedControl.Type);

    public IReadOnlyList<string> SelectedAccessibilityDiagnostics => SelectedControl is null ? Array.Empty<string>() : AccessibilityDiagnostics(SelectedControl);

    /// <summary>
    /// Returns at most one message, from the first branch whose type and condition match. Type
    /// comparisons ignore case. `AccessibleName` is trimmed, so a whitespace-only name counts as
    /// missing.
    /// </summary>
    public IReadOnlyList<string> AccessibilityDiagnostics(WebDesignerItemViewModel control)
    {
        string accessibleName = control.GetString("AccessibleName").Trim();
        if (control.Type.Equals("TextField", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("TextArea", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("NumericTextField", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("SearchField", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("ListBox", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("Slider", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("DateTimePicker", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("TimePicker", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("ColourPicker", StringComparison.OrdinalIgnoreCase) ||
            control.Type.Equals("ProgressBar", StringComparison.OrdinalIgnoreCase))
        {
            // A field counts as labelled when any `Label` anywhere in the document has non-blank
            // `Text` and a `ForControl` reference to this control's id.
            bool hasLabel = _document.ControlsPreOrder().Any(candidate =>
                candidate.Type.Equals("Label", StringComparison.OrdinalIgnoreCase) &&
                candidate.GetControlReference("ForControl") == control.Id &&
                !string.IsNullOrWhiteSpace(candidate.GetString("Text")));
            if (!hasLabel && accessibleName.Length == 0) return new[] { "Add a Label whose ForControl targets this field, or set AccessibleName." };
        }
        else if (control.Type.Equals("PopupMenu", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the same label test as fields, with wording for a menu.
            bool hasLabel = _document.ControlsPreOrder().Any(candidate =>
                candidate.Type.Equals("Label", StringComparison.OrdinalIgnoreCase) &&
                candidate.GetControlReference("ForControl") == control.Id &&
                !string.IsNullOrWhiteSpace(candidate.GetString("Text")));
            if (!hasLabel && accessibleName.Length == 0) return new[] { "Add a Label whose ForControl targets this menu, or set AccessibleName." };
        }
        else if (control.Type.Equals("RadioButtonGroup", StringComparison.OrdinalIgnoreCase) && accessibleName.Length == 0)
        {
            // A named radio group fails this branch's condition and matches no later type, so it
            // reports nothing.
            return new[] { "Set AccessibleName to provide the radio group legend." };
        }
        else if ((control.Type.Equals("Button", StringComparison.OrdinalIgnoreCase) ||
                  control.Type.Equals("CheckBox", StringComparison.OrdinalIgnoreCase) ||
                  control.Type.Equals("RadioButton", StringComparison.OrdinalIgnoreCase)) &&
                 string.IsNullOrWhiteSpace(control.GetString("Text")) &&
                 accessibleName.Length == 0)
        {
            // Checkable and clickable controls may take their name from visible `Text`, so only
            // both being blank is reported.
            return new[] { "Set visible Text or AccessibleName so this control has an accessible name." };
        }
        else if (control.Type.Equals("Canvas", StringComparison.OrdinalIgnoreCase) && accessibleName.Length == 0)
        {
            return new[] { "Set AccessibleName so the Canvas has meaningful fallback text." };
        }
        else if (control.Type.Equals("Chart", StringComparison.OrdinalIgnoreCase) && accessibleName.Length == 0 &&
                 string.IsNullOrWhiteSpace(control.GetString("Title")))
        {
            return new[] { "Set AccessibleName or Title so the Chart has a meaningful name." };
        }
        else if (control.Type.Equals("ImageViewer", StringComparison.OrdinalIgnoreCase) &&
                 string.IsNullOrWhiteSpace(control.GetString("AlternativeText")))
        {
            // Images are judged on `AlternativeText` alone. An `AccessibleName` does not clear
            // this message.
            return new[] { "Set AlternativeText to describe this image." };
        }
        else if (control.Type.Equals("GroupBox", StringComparison.OrdinalIgnoreCase) &&
                 (!control.GetBoolean("ShowCaption") || string.IsNullOrWhiteSpace(control.GetString("Caption"))) &&
                 accessibleName.Length == 0)
        {
            // A caption that is set but hidden by `ShowCaption` counts as missing.
            return new[] { "Show a meaningful Caption or set AccessibleName so this group has an accessible name." };
        }
        else if (control.Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase) &&
                 control.Model.Slots.Any(slot => string.IsNullOrWhiteSpace(slot.Caption)))
        {
            // Any slot with a blank caption triggers this, whatever `AccessibleName` holds.
            return new[] { "Give every tab a meaningful caption so its tab button has an accessible name." };
        }
        return Array.Empty<string>();
    }

    /// Adds a same-file handler for a UI control event.
    public bool AddControlEventHandler(string controlName, string eventName) => AddControlEventHandlers(controlName, new[] { eventName }).Count > 0;

    /// <summary>
    /// Names that match no designer item are passed on to navigation action handling. For each
    /// event, the contract's own spelling builds the handler name `Control_Event`. Names already
    /// declared in the code, or already queued, are skipped. The signature comes from the event's
    /// API descriptor. All stubs go into one edit, and the returned event names and
    /// `ControlEventHandlerAdded` notifications come only after `Commit` succeeds.
    /// </summary>
    public IReadOnlyList<string> AddControlEventHandlers(string controlName, IEnumerable<string> eventNames)
    {
        if (string.IsNullOrWhiteSpace(controlName)) return Array.Empty<string>();
        var control = FindItemByName(controlName);
        if (control is null) return AddNavigationActionEventHandlers(controlName, eventNames);
        var declaredNames = WebHandlerSource.DeclaredMethodNames(_page.Code);
        var additions = new List<(string EventName, string HandlerName, string Parameters, string? ReturnType)>();
        var queuedHandlerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var eventName in eventNames)
        {
            if (string.IsNullOrWhiteSpace(eventName)) continue;
            // Example: a requested "click" resolves to the contract's "Click", giving the handler
            // "Button1_Click". Events outside the control's contract are skipped.
            var publicEventName = WebControlContracts.Events(control.Type).FirstOrDefault(name => name.Equals(eventName, StringComparison.OrdinalIgnoreCase));
            if (publicEventName is null) continue;
            string handlerName = $"{controlName}_{publicEventName}";
            // The queued set ignores case, so "Click" and "CLICK" in one request produce a single
            // handler.
            if (declaredNames.Contains(handlerName) || !queuedHandlerNames.Add(handlerName)) continue;

            // The descriptor is looked up on the type that owns the event, falling back to the
            // control type. Events without a descriptor are skipped rather than stubbed with a
            // guessed signature.
            var definition = Telsaren.StdLib.WebControlApiDescriptors.Find(
                Telsaren.StdLib.Web.Controls.WebControlDescriptors.EventOwner(control.Type, publicEventName) ?? control.Type);
            var eventDescriptor = definition?.Members.FirstOrDefault(member =>
                member.Kind == Telsaren.StdLib.WebApiMemberKind.Event && member.Name.Equals(publicEventName, StringComparison.OrdinalIgnoreCase));
            if (eventDescriptor is null) continue;

            // A void event type yields a `Sub`. Any other type yields a `Function` declared with
            // that return type.
            var returnType = ReferenceEquals(eventDescriptor.Type, Telsaren.Compiler.TypeSymbol.Void)
                ? null
                : eventDescriptor.Type.ToString();
            additions.Add((publicEventName, handlerName, FormatHandlerParameters(eventDescriptor), returnType));
        }
        if (additions.Count == 0) return Array.Empty<string>();

        // The before snapshot is captured from the unmodified code so the edit records the page as
        // it was.
        var beforeCode = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
        var code = _page.Code;
        foreach (var (_, handlerName, parameters, returnType) in additions)
            code = AppendHandlerToPageCode(code, handlerName, parameters, returnType);
        var afterCode = new WebLayoutSnapshot(code, CurrentLayoutXml);
        var edit = new WebLayoutEdit(beforeCode, afterCode);
        // If the commit fails, nothing is reported and the code view is not requested.
        if (!Commit(edit, new[] { control.Id })) return Array.Empty<string>();

        foreach (var (eventName, _, _, _) in additions)
            ControlEventHandlerAdded?.Invoke(control.Name, eventName);
        RequestCodeView();
        return additions.Select(addition => addition.EventName).ToList();
    }

    /// <summary>
    /// Formats each parameter as `name As Type`, with `()` after array names, and prefers the
    /// declared type name over the resolved type. Example: `value As Integer, items() As String`.
    /// </summary>
    private static string FormatHandlerParameters(Telsaren.StdLib.WebApiMemberDescriptor eventDescriptor) =>
        string.Join(", ", eventDescriptor.Parameters.Select(parameter =>
            parameter.Name + (parameter.IsArray ? "()" : "") + " As " +
            (string.IsNullOrWhiteSpace(parameter.DeclaredTypeName) ? parameter.Type.ToString() : parameter.DeclaredTypeName)));

    /// <summary>
    /// Only events the component model lists are accepted, and the stub always takes no parameters.
    /// This returns false when the handler already exists, so a second call adds no duplicate.
    /// </summary>
    public bool AddComponentEventHandler(string timerName, string eventName = "Tick")
    {
        var component = FindComponentByName(timerName);
        if (component is null) return false;
        if (!component.Model.Events.Contains(eventName)) return false;
        string handlerName = component.Name + "_" + eventName;
        if (WebHandlerSource.HasHandlerDeclaration(_page.Code, handlerName)) return false;
        var beforeCode = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
        var afterCode = new WebLayoutSnapshot(AppendHandlerToPageCode(_page.Code, handlerName, ""), CurrentLayoutXml);
        var edit = new WebLayoutEdit(beforeCode, afterCode);
        if (!Commit(edit, new[] { component.Id })) return false;
        ControlEventHandlerAdded?.Invoke(component.Name, eventName);
        RequestCodeView();
        return true;
    }

    /// <summary>
    /// Inserts the stub before the last line containing "End Class", matched case-insensitively
    /// anywhere in the line. With no such line, the stub goes at the end. Example: "Class P\r\nEnd
    /// Class" becomes "Class P\r\n  Sub B_Click()\r\n  End Sub\r\nEnd Class".
    /// </summary>
    private static string AppendHandlerToPageCode(string pageCode, string handlerName, string parameters, string? returnType = null)
    {
        string text = pageCode ?? "";
        // Any CRLF in the text makes CRLF the line ending for the whole result, because lines are
        // split after normalising to LF and then rejoined with this ending.
        string eol = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = text.ReplaceLineEndings("\n").Split('\n').ToList();
        int insertionIndex = lines.Count;
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            if (lines[i].Contains("End Class", StringComparison.OrdinalIgnoreCase)) { insertionIndex = i; break; }
        }
        string handlerText;
        if (returnType is null)
        {
            handlerText = $"  Sub {handlerName}({parameters}){eol}  End Sub";
        }
        else
        {
            // A `Boolean` function gets `Return False` as its body. Other return types get an
            // empty body.
            handlerText = $"  Function {handlerName}({parameters}) As {returnType}{eol}" +
                          (returnType == "Boolean" ? "    Return False" + eol : "") +
                          $"  End Function";
        }
        var listLines = lines.ToList();
        listLines.Insert(insertionIndex, handlerText);
        return string.Join(eol, listLines);
    }

    /// <summary>
    /// A page with no stored layout is edited as a freshly created empty layout for its name.
    /// </summary>
    private string CurrentLayoutXml => _page.Layout ?? WebPageLayoutFactory.CreateEmpty(_page.Name);

    /// <summary>
    /// Searches the navigation items of every control in document pre-order and returns the first
    /// whose id equals the inspected id.
    /// </summary>
    public WebNavigationBarItemModel? SelectedNavigationItem =>
        _document.ControlsPreOrder()
                 .SelectMany(bar => bar.NavigationItemsPreOrder())
                 .FirstOrDefault(item => item.Id == InspectedNavigationItemId);

    /// <summary>
    /// Clears any navigation item being inspected, then selects the first top-level control whose
    /// type is exactly "NavigationBar". Nested bars are not searched, and when none exists only the
    /// clearing happens.
    /// </summary>
    public void InspectNavigationBar()
    {
        InspectedNavigationItemId = null;
        var bar = _document.Controls.FirstOrDefault(control => control.Type == "NavigationBar");
        if (bar is not null) SelectHierarchyControl(bar.Id);
    }
}
