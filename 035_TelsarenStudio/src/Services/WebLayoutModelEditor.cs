/*
 * Every public edit here follows one path: capture the incoming page code and layout XML as a
 * snapshot, parse the XML into a fresh mutable document, validate, mutate, serialize, and pair the
 * before and after snapshots in a WebLayoutEdit. Because each call parses its own private
 * document, an early return after a partial mutation leaves the caller's text untouched. Refusals
 * usually return null with an error message, while some invalid inputs throw. Serialize normalizes
 * overlaps and relaxes fit-content labels on every write. Edits that rename, delete or paste
 * controls, components or navigation items also rewrite handler methods through WebHandlerSource,
 * so code and layout change in one snapshot that Apply can undo or redo.
 */
using System.Globalization;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Services;

/// <summary>
/// Applies Web interface edits to immutable-layout-text snapshots and returns enough information for an editor command to undo and redo them.
/// </summary>
public static class WebLayoutModelEditor
{
    /// <summary>
    /// Null inputs become empty strings, so every snapshot built here carries non-null code and
    /// layout text.
    /// </summary>
    public static WebLayoutSnapshot Capture(string pageCode, string layoutXml) => new(pageCode ?? "", layoutXml ?? "");

    /// <summary>
    /// Shared by SetPlacement and SetPlacements whenever ValidFitContentEdit refuses a requested
    /// fit-content placement.
    /// </summary>
    const string FitContentEditError = "Fit content requires a single-row multiline Label inside a page-level GroupBox.";

    /// <summary>Designer lock flags are editor metadata and produce one undoable snapshot.</summary>
    public static WebLayoutEdit? SetDesignerLocks(string pageCode, string layoutXml, IReadOnlyCollection<Guid> controlIds, bool locked, bool mouseDragOnly)
    {
        // The before snapshot is taken from the untouched inputs; the after snapshot is rebuilt
        // from the serialized document, so unchanged flags produce equal text.
        var before = Capture(pageCode, layoutXml);
        var document = Parse(layoutXml);
        // Controls are matched by Id across every surface in pre-order, so locks can be set on
        // nested controls as well as root controls.
        var controls = document.ControlsPreOrder().Where(control => controlIds.Contains(control.Id)).ToArray();
        // The whole request is refused when any requested Id is missing. Duplicate Ids are
        // tolerated because the count is compared with the distinct Ids: {A, A, B} with A and B
        // present gives 2 controls against 2 distinct Ids and proceeds, while a missing B gives 1
        // against 2 and returns null.
        if (controls.Length == 0 || controls.Length != controlIds.Distinct().Count()) return null;
        foreach (var control in controls)
        {
            // Only one flag is written per call; mouseDragOnly picks IsMouseDragLocked and leaves
            // IsLocked as it was, and the reverse when it is false.
            if (mouseDragOnly) control.IsMouseDragLocked = locked;
            else control.IsLocked = locked;
        }
        var after = Capture(pageCode, Serialize(document));
        // Setting locks that are already in the requested state serializes to the same text, so no
        // undo entry is produced.
        return before == after ? null : new WebLayoutEdit(before, after);
    }

    /// <summary>Sets the TabIndex of several controls as one undoable layout edit.</summary>
    public static WebLayoutEdit? SetTabIndexes(
        string pageCode,
        string layoutXml,
        IReadOnlyDictionary<Guid, int> indexes)
    {
        var before = Capture(pageCode, layoutXml);
        var document = Parse(layoutXml);
        // Every control on the page, including nested ones, is indexed by Id so each requested
        // change can be looked up directly.
        var controls = document.ControlsPreOrder().ToDictionary(control => control.Id);
        // The batch is all-or-nothing: an empty request, any negative index or any unknown Id
        // refuses every change, so no partial tab order is ever applied.
        if (indexes.Count == 0 ||
            indexes.Any(pair => pair.Value < 0 || !controls.ContainsKey(pair.Key))) return null;
        foreach (var (controlID, index) in indexes)
            controls[controlID].SetProperty("TabIndex", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(index)));
        var after = Capture(pageCode, Serialize(document));
        return before == after ? null : new WebLayoutEdit(before, after);
    }

    /// <summary>Appends a uniquely named control below the existing controls of the root surface.</summary>
    public static WebLayoutEdit AddControl(string pageCode, string layoutXml, string type) =>
        AddControlToSurface(pageCode, layoutXml, type, null);

    /// <summary>Adds a control directly to the Layout root or to an indexed TabPanel/PagePanel slot.</summary>
    public static WebLayoutEdit AddControlToSurface(
        string pageCode,
        string layoutXml,
        string type,
        Guid? surfaceSlotId,
        string? instanceClass = null)
    {
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // A null slot Id selects the root surface, which is how AddControl reaches the root.
        var surface = document.FindSurface(surfaceSlotId) ??
            throw new ArgumentException("The target Web layout surface does not exist.", nameof(surfaceSlotId));
        // CanonicalType both validates the requested type and yields the stored spelling; an
        // unrecognized type throws instead of returning an error.
        var canonicalType = WebControlContracts.CanonicalType(type) ??
            throw new ArgumentException($"Unknown web control type '{type}'.", nameof(type));
        // An instance class names the control after its last dotted segment, so
        // "App.Widgets.Gauge" produces names such as "Gauge1", while a plain control uses its
        // canonical type.
        var namePrefix = instanceClass?.Split('.').Last() ?? canonicalType;
        var name = GenerateUniqueControlName(document, namePrefix);
        var control = new WebControlModel { Type = canonicalType, InstanceClass = instanceClass, Name = name };
        // Defaults are applied before slots and placements; a ContainerControl is left without
        // default slots.
        control.InitialiseDefaults();
        if (canonicalType != "ContainerControl") control.InitialiseDefaultSlots();
        // Each authored breakpoint gets its own placement at column 0, directly below the lowest
        // existing control of that surface at that breakpoint. For controls at row 0 span 2 and
        // row 3 span 1, the bottom is max(2, 4) = 4, so the new control starts at row 4.
        foreach (var breakpoint in document.AuthoredBreakpoints)
        {
            var bottom = surface.Controls.Count == 0
                ? 0 : surface.Controls.Max(c => { var p = c.GetPlacement(breakpoint); return p.Row + p.RowSpan; });
            // Column and row spans come from the descriptor's default placement for this type at
            // this breakpoint, not from any existing control.
            control.SetPlacement(new(
                breakpoint,
                bottom,
                0,
                WebControlDescriptors.Placement(canonicalType, breakpoint.ToString()).ColumnSpan,
                WebControlDescriptors.Placement(canonicalType, breakpoint.ToString()).RowSpan,
                WebHeightMode.Fixed));
        }
        // The control joins the surface only after its placements are computed, so it never counts
        // toward its own bottom row.
        surface.Controls.Add(control);
        // A successful add returns an edit without comparing snapshots, because a new control
        // always changes the layout text.
        return new WebLayoutEdit(before, Capture(pageCode, Serialize(document)));
    }

    /// <summary>Renames exactly one control, including its <c>Event_Name</c> handler methods.</summary>
    public static WebLayoutEdit? RenameControl(string pageCode, string layoutXml, string oldName, string newName, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        // Checks run from cheapest to costliest: blank names, an unchanged name, identifier rules,
        // then lookups in the parsed document.
        if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName)) { error = "A control name is required."; return null; }
        if (oldName.Equals(newName, StringComparison.Ordinal)) { error = "The new control name must differ from the old name."; return null; }
        if (!TelsarenIdentifierNameRules.IsValid(newName)) { error = $"'{newName}' is not a valid Telsaren identifier."; return null; }
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(oldName);
        if (control is null) { error = $"No control named '{oldName}' exists on this page."; return null; }
        // A case-only rename such as Button1 to button1 skips the collision check, which would
        // otherwise find the control itself; any other new name must be unused on the page.
        if (!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) && document.HasName(newName)) { error = $"A control named '{newName}' already exists."; return null; }
        control.Name = newName;
        var afterLayout = Serialize(document);
        // Handler methods named after the control are renamed in the page code using the control's
        // type, so code and layout change together in one snapshot.
        var afterCode = RenameHandlerMethods(before.PageCode, oldName, newName, control.Type);
        var after = Capture(afterCode, afterLayout);
        return new WebLayoutEdit(before, after);
    }

    /// <summary>Removes a control subtree, its handler methods and every reference pointing at a removed control.</summary>
    public static WebLayoutEdit? DeleteControl(string pageCode, string layoutXml, string name, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(name);
        if (control is null) { error = $"No control named '{name}' exists on this page."; return null; }
        // The subtree is collected before removal so its Ids and handler owners remain available
        // after the control leaves its surface.
        var deleted = control.SelfAndDescendants().ToList();
        // The control was found in this document, so its containing surface is assumed to exist.
        var surface = document.FindContainingSurface(control.Id)!;
        var deletedIds = deleted.Select(candidate => candidate.Id).ToHashSet();
        surface.Controls.Remove(control);
        // Any control-reference property on remaining controls that pointed into the deleted
        // subtree is reset to no reference.
        ClearReferencesTo(document, deletedIds);
        // Handler methods are removed for every deleted control and for each navigation item it
        // owns, identified by name and type.
        var afterCode = WebHandlerSource.RemoveHandlerMethods(
            before.PageCode,
            deleted.SelectMany(NavigationHandlerComponents).ToList());
        return new WebLayoutEdit(before, Capture(afterCode, Serialize(document)));
    }

    /// <summary>
    /// Shorthand for adding a Timer component with a generated name.
    /// </summary>
    public static WebLayoutEdit AddTimer(string pageCode, string layoutXml) =>
        AddComponent(pageCode, layoutXml, "Timer");

    /// <summary>
    /// Only Timer and AudioPlayer components are accepted; their names come from the same generator
    /// as control names, so a component never takes a control's name.
    /// </summary>
    public static WebLayoutEdit AddComponent(string pageCode, string layoutXml, string type)
    {
        if (type is not ("Timer" or "AudioPlayer")) throw new ArgumentException("Unknown component type.", nameof(type));
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var name = GenerateUniqueControlName(document, type);
        document.Components.Add(new WebComponentModel { Name = name, Type = type });
        return new WebLayoutEdit(before, Capture(pageCode, Serialize(document)));
    }

    /// <summary>
    /// Deleting a component also removes its handler methods, identified by the component's name
    /// and type.
    /// </summary>
    public static WebLayoutEdit? DeleteComponent(string pageCode, string layoutXml, string name, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var component = document.FindComponentByName(name);
        if (component is null) { error = $"No component named '{name}' exists on this page."; return null; }
        // The component is removed before serialization; handler removal works on the captured
        // page code.
        document.Components.Remove(component);
        var afterCode = WebHandlerSource.RemoveHandlerMethods(
            before.PageCode,
            [(component.Name, component.Type)]);
        return new WebLayoutEdit(before, Capture(afterCode, Serialize(document)));
    }

    /// <summary>Renames one component and its handler methods as one undoable Web edit.</summary>
    public static WebLayoutEdit? RenameComponent(
        string pageCode,
        string layoutXml,
        string oldName,
        string newName,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        // Validation mirrors RenameControl, with messages worded for timers although any component
        // type is accepted.
        if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
        {
            error = "A timer name is required.";
            return null;
        }
        if (oldName.Equals(newName, StringComparison.Ordinal))
        {
            error = "The new timer name must differ from the old name.";
            return null;
        }
        if (!TelsarenIdentifierNameRules.IsValid(newName))
        {
            error = $"'{newName}' is not a valid Telsaren identifier.";
            return null;
        }
        var document = Parse(before.LayoutXml);
        var timer = document.FindComponentByName(oldName);
        if (timer is null)
        {
            error = $"No component named '{oldName}' exists on this page.";
            return null;
        }
        // As with controls, a case-only rename skips the name collision check so the component
        // does not collide with itself.
        if (!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) && document.HasName(newName))
        {
            error = $"A control or timer named '{newName}' already exists.";
            return null;
        }
        timer.Name = newName;
        var afterLayout = Serialize(document);
        // Handler methods are renamed using the component's type, keeping the page code in step
        // with the new name.
        var afterCode = RenameHandlerMethods(before.PageCode, oldName, newName, timer.Type);
        return new WebLayoutEdit(before, Capture(afterCode, afterLayout));
    }

    /// <summary>Sets one editable Timer or AudioPlayer property as one undoable Web edit.</summary>
    public static WebLayoutEdit? SetComponentProperty(
        string pageCode,
        string layoutXml,
        string name,
        string propertyName,
        object? value,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var component = document.FindComponentByName(name);
        if (component is null)
        {
            error = $"No component named '{name}' exists on this page.";
            return null;
        }
        // AudioPlayer property names are matched case-sensitively, while the Timer branches below
        // accept any letter case.
        if (component.IsAudioPlayer)
        {
            if (propertyName == "Volume")
            {
                // The value is formatted with the invariant culture and parsed back, so inputs
                // such as 0.5 or "0.5" both work. NaN, infinities and values outside 0 to 1
                // inclusive are refused; "1.5" fails with the range message.
                var candidate = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!double.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out var volume) ||
                    !double.IsFinite(volume) || volume is < 0 or > 1)
                {
                    error = "Volume must be between zero and one.";
                    return null;
                }
                component.Volume = volume;
            }
            else if (propertyName == "Loop")
            {
                // Loop accepts booleans, parsable strings, null as false, or anything
                // Convert.ToBoolean can read.
                component.Loop = CoerceBoolean(value);
            }
            else if (propertyName == "ResourceName")
            {
                // A null value becomes an empty resource name. Names longer than 256 characters or
                // containing any control character are refused.
                var resourceName = Convert.ToString(value) ?? "";
                if (resourceName.Length > 256 || resourceName.Any(char.IsControl))
                {
                    error = "Invalid audio resource name.";
                    return null;
                }
                component.ResourceName = resourceName;
            }
            else
            {
                error = $"AudioPlayer has no editable property '{propertyName}'.";
                return null;
            }
        }
        else if (propertyName.Equals("Interval", StringComparison.OrdinalIgnoreCase))
        {
            var candidate = Convert.ToString(value, CultureInfo.InvariantCulture);
            // The interval must parse as a whole number; "1.5" or "abc" is refused.
            if (!long.TryParse(candidate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var interval))
            {
                error = "The Timer interval must be a whole number of milliseconds.";
                return null;
            }
            // Parsed values are clamped rather than refused: "0" and "-5" become 1, and
            // "3000000000" becomes 2147483647.
            component.IntervalMilliseconds = Math.Clamp(interval, 1, int.MaxValue);
        }
        else if (propertyName.Equals("StartsAutomatically", StringComparison.OrdinalIgnoreCase))
        {
            component.StartsAutomatically = CoerceBoolean(value);
        }
        else
        {
            error = $"Timer has no editable property '{propertyName}'.";
            return null;
        }
        // No before and after comparison is made here, so setting a property to its current value
        // still yields an edit.
        return new WebLayoutEdit(before, Capture(pageCode, Serialize(document)));
    }

    public static WebLayoutEdit? PasteComponents(
        string pageCode,
        string layoutXml,
        IReadOnlyList<WebComponentModel> clipboard,
        out List<string> addedNames,
        out string? error,
        IReadOnlyList<ExtractedHandlerBlock>? handlerBlocks = null)
    {
        error = null;
        addedNames = [];
        // A null or empty clipboard is refused before any parsing.
        if (clipboard is not { Count: > 0 }) { error = "The web designer clipboard is empty."; return null; }
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Names already in use include every control, every navigation item and every component,
        // compared case-insensitively, so no pasted name can collide with any of them.
        var usedNames = document.ControlsPreOrder()
            .SelectMany(NavigationHandlerComponents)
            .Select(item => item.Name)
            .Concat(document.Components.Select(component => component.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Declared method names are read only when handler blocks are supplied, because only then
        // do candidate names need to avoid existing Name_Event methods. The AudioPlayer limit is
        // checked against existing plus pasted players, so 10 existing and 7 pasted gives 17 and
        // refuses the paste.
        var declaredMemberNames = handlerBlocks is { Count: > 0 }
            ? WebHandlerSource.DeclaredMethodNames(before.PageCode)
            : NoDeclaredMemberNames;
        // A page supports a bounded number of AudioPlayers; enforce it here so that
        // no undo/redo snapshot can exceed the limit.
        if (document.Components.Count(component => component.IsAudioPlayer) +
            clipboard.Count(component => component.IsAudioPlayer) > 16)
        {
            // The limit is enforced before any clone is added, so no component is pasted when the
            // total would exceed 16.
            error = "A page supports at most 16 AudioPlayers.";
            return null;
        }
        var pastedComponents = new List<(string SourceName, string NewName)>();
        foreach (var source in clipboard)
        {
            // Each clone is deep-copied and given a fresh Id so it never shares identity with its
            // source.
            var clone = source.DeepClone();
            clone.Id = Guid.NewGuid();
            // The name avoids used names and, for each event the source has a handler block for,
            // any existing method named candidate_Event.
            clone.Name = GenerateUniquePastedName(
                usedNames,
                source.Name,
                declaredMemberNames,
                HandlerEventsFor(handlerBlocks, source.Name));
            // Each accepted name is reserved at once, so later clones in the same batch cannot
            // reuse it.
            usedNames.Add(clone.Name);
            document.Components.Add(clone);
            addedNames.Add(clone.Name);
            // Source-to-new name pairs let PasteHandlerMethods copy each handler block under the
            // clone's name.
            pastedComponents.Add((source.Name, clone.Name));
        }
        var afterCode = WebHandlerSource.PasteHandlerMethods(
            before.PageCode,
            pastedComponents,
            handlerBlocks ?? []);
        return new WebLayoutEdit(before, Capture(afterCode, Serialize(document)));
    }

    /// <summary>Changes one control's placement for the selected exact breakpoint.</summary>
    public static WebLayoutEdit? SetPlacement(
        string pageCode,
        string layoutXml,
        string controlName,
        WebBreakpoint breakpoint,
        WebControlPlacement requested,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Editing ExtraWide first marks that breakpoint as customised on the document, so the
        // placement is stored for that breakpoint.
        if (breakpoint == WebBreakpoint.ExtraWide) document.CustomiseExtraWide();
        var control = document.FindControlByName(controlName);
        if (control is null) { error = $"No control named '{controlName}' exists on this page."; return null; }
        // The column count of the edited breakpoint bounds the column and span checks below.
        var columns = WebBreakpointInfo.ColumnCount(breakpoint);
        // Only the full designer lock refuses a placement edit here; the mouse-drag lock is not
        // consulted.
        if (control.IsLocked)
        {
            error = $"Control '{controlName}' is locked in the designer.";
            return null;
        }
        if (requested.Column < 0 || requested.Row < 0) { error = "Row and column must be zero-based non-negative values."; return null; }
        if (requested.RowSpan < 1 || !Enum.IsDefined(requested.HeightMode)) { error = "Row span must be at least 1 and the height mode must be valid."; return null; }
        // The fit-content check sees the request already retargeted to the edited breakpoint, so
        // it compares against the control's current placement there.
        if (!ValidFitContentEdit(document, control, requested with { Breakpoint = breakpoint }))
        {
            error = FitContentEditError;
            return null;
        }
        // Span and start column must fit the grid. With 12 columns, column 8 with span 5 reaches
        // 13 and is refused, while column 8 with span 4 fits.
        if (requested.ColumnSpan < 1 || requested.ColumnSpan > columns || requested.Column + requested.ColumnSpan > columns) { error = $"Column span must be between 1 and {columns} and must not exceed the {breakpoint} grid width."; return null; }
        var targetSurface = document.FindContainingSurface(control.Id)!;
        // Obstacles are the placements of the other controls on the same surface only; controls in
        // other slots or on the root never block this move.
        var otherPlacements = targetSurface.Controls
            .Where(candidate => !ReferenceEquals(candidate, control))
            .SelectMany(candidate => candidate.Placements)
            .ToArray();
        // Rows inside a slot are bounded by the owner's current row capacity;
        // a root surface has no owner and remains unlimited.
        var rowCapacity = targetSurface.Owner is { } owner
            ? WebSlotGeometry.RowCapacity(owner.Type, owner.GetPlacement(breakpoint).RowSpan)
            : (int?)null;
        // Rather than refusing a collision, the resolver pushes the requested placement down to a
        // free row, limited by the slot's row capacity when the surface belongs to an owner.
        var movedPlacement = WebLayoutCollisionResolver.MoveToNextFreeRow(
            requested with { Breakpoint = breakpoint },
            otherPlacements,
            rowCapacity);
        control.SetPlacement(movedPlacement);
        // Placement edits never touch page code, so the after snapshot reuses the captured code.
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>Sets one layout property of the named control as one undoable edit; null when refused or unchanged.</summary>
    public static WebLayoutEdit? SetControlProperty(
        string pageCode,
        string layoutXml,
        string controlName,
        string propertyName,
        object? value,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(controlName);
        if (control is null)
        {
            error = "No control named '" + controlName + "' exists on this page.";
            return null;
        }
        // Only properties whose descriptor marks them as layout properties can be edited here;
        // unknown properties yield no descriptor and are refused with the same message.
        var descriptor = WebControlDescriptors.Property(control.Type, propertyName);
        if (descriptor is not { IsLayoutProperty: true })
        {
            error = "The control '" + controlName + "' has no editable property '" + propertyName + "'.";
            return null;
        }
        try
        {
            // Coercion and storage failures of the listed exception types become an error message;
            // other exceptions propagate to the caller.
            control.SetProperty(propertyName, CoercePropertyValue(value, descriptor));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidCastException or OverflowException)
        {
            error = exception.Message;
            return null;
        }
        var after = Serialize(document);
        // An edit that serializes to identical text, such as setting a value it already has,
        // returns null so no empty undo entry is recorded.
        return string.Equals(after, before.LayoutXml, StringComparison.Ordinal)
            ? null
            : new WebLayoutEdit(before, Capture(before.PageCode, after));
    }

    /// <summary>
    /// Removes the explicit value of an editable colour property from every target control.
    /// The removals share one undo snapshot.
    /// </summary>
    public static WebLayoutEdit? ResetControlColour(
        string pageCode,
        string layoutXml,
        IReadOnlyCollection<Guid> controlIds,
        string propertyName,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Duplicate Ids collapse first; each remaining Id is looked up by a scan of every control,
        // and a missing one yields null.
        var controls = controlIds
            .Distinct()
            .Select(id => document.ControlsPreOrder().FirstOrDefault(c => c.Id == id))
            .ToArray();
        // The batch is refused when the Id list is empty, when any target is missing, or when any
        // target's type lacks this property as an editable colour property.
        if (controls.Length == 0 || controls.Any(c =>
            c is null ||
            WebControlDescriptors.Property(c.Type, propertyName) is not
            { IsLayoutProperty: true, EditorKind: WebControlPropertyEditorKind.Colour }))
        {
            error = "Every target must exist and declare the editable colour property.";
            return null;
        }
        // When no target has an explicit value, resetting would change nothing, so null is
        // returned without an error.
        if (controls.All(c => !c!.HasExplicitProperty(propertyName))) return null;
        // Every target is reset, including ones without an explicit value, within the same
        // document and so the same snapshot.
        foreach (var control in controls) control!.ResetColourProperty(propertyName);
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Applies one complete archived-row edit and normalises <c>SelectedRowIndex</c>
    /// inside the same undo snapshot, preserving the editor's "no selection" sentinel.
    /// </summary>
    public static WebLayoutEdit? SetChoiceRows(
        string pageCode,
        string layoutXml,
        string controlName,
        IReadOnlyList<string> rows,
        long selectedRowIndex,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(controlName);
        if (control is null)
        {
            error = "No control named '" + controlName + "' exists on this page.";
            return null;
        }
        // Only RadioButtonGroup, PopupMenu, ListBox and ComboBox controls have editable rows.
        if (!IsEditableCollectionControl(control.Type))
        {
            error = "The control '" + controlName + "' does not have editable rows.";
            return null;
        }
        try
        {
            // ComboBox rows live in its Items property; the other choice controls use Rows.
            var collectionName = control.Type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase)
                ? "Items"
                : "Rows";
            // Each editable collection type is expected to declare this property, so its
            // descriptor is dereferenced without a null check.
            var collection = WebControlDescriptors.Property(control.Type, collectionName)!;
            // The large-collection allowance comes from the descriptor and is passed with the rows
            // so that size rules for this property are applied.
            control.SetProperty(
                collectionName,
                WebLayoutPropertyValue.FromRuntime(
                    WebPropertyValue.StringList(rows, collection.AllowsLargeCollection)));
            // An out-of-range selection becomes -1, the no-selection value. With 3 rows, index 2
            // stays 2 while 5 and -7 both become -1.
            var normalized = selectedRowIndex >= 0 && selectedRowIndex < rows.Count ? selectedRowIndex : -1;
            // ComboBox's inherited selected-row field is a live captured index, not the
            // durable source contract, so it is not persisted here.
            if (!control.Type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase))
                control.SetProperty(
                    "SelectedRowIndex",
                    WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(normalized)));
        }
        catch (ArgumentException exception)
        {
            // Rejected rows or a rejected index leave the caller's layout unchanged, because the
            // partly edited document is discarded.
            error = exception.Message;
            return null;
        }
        var after = Serialize(document);
        return string.Equals(after, before.LayoutXml, StringComparison.Ordinal)
            ? null
            : new WebLayoutEdit(before, Capture(before.PageCode, after));
    }

    /// <summary>
    /// Applies the ListBox column schema and its frozen-column count together as one undoable edit.
    /// </summary>
    public static WebLayoutEdit? SetListBoxColumns(
        string pageCode,
        string layoutXml,
        string controlName,
        long columnCount,
        long frozenColumnCount,
        string columnWidths,
        string initialColumns,
        string columnTextAlignments,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(controlName);
        // The local setter reads the control's descriptor for each property and coerces the value
        // through the shared coercion path; it runs only after the null and type checks below.
        void Set(string propertyName, object value)
        {
            var descriptor = WebControlDescriptors.Property(control!.Type, propertyName)!;
            control.SetProperty(propertyName, CoercePropertyValue(value, descriptor));
        }
        if (control is null)
        {
            error = "No control named '" + controlName + "' exists on this page.";
            return null;
        }
        // The column schema applies only to ListBox, matched case-insensitively.
        if (!control.Type.Equals("ListBox", StringComparison.OrdinalIgnoreCase))
        {
            error = "The control '" + controlName + "' does not have a ListBox column schema.";
            return null;
        }
        try
        {
            // Guard the runtime's array size limit before mutating the model.
            if (columnCount < 0 || columnCount > Array.MaxLength)
                throw new ArgumentOutOfRangeException(nameof(columnCount), "The ListBox column schema exceeds the runtime allocation range.");
            // The frozen prefix is clamped to the requested column count.
            var frozenColumns = Math.Clamp(frozenColumnCount, 0, columnCount);
            // ColumnCount is written before FrozenColumnCount, and the frozen value has already
            // been clamped to it: count 3 with frozen 5 stores 3, and frozen -1 stores 0.
            Set("ColumnCount", columnCount);
            Set("FrozenColumnCount", frozenColumns);
            // Width, initial column and alignment strings are passed unchanged to the string
            // coercion; any limits are applied by the property value itself.
            Set("ColumnWidths", columnWidths);
            Set("InitialColumns", initialColumns);
            Set("ColumnTextAlignments", columnTextAlignments);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
        {
            // A failure part way through the five writes returns only the message; the partly
            // changed document is never serialized.
            error = exception.Message;
            return null;
        }
        var after = Serialize(document);
        return string.Equals(after, before.LayoutXml, StringComparison.Ordinal)
            ? null
            : new WebLayoutEdit(before, Capture(before.PageCode, after));
    }

    /// <summary>
    /// Adds one tab slot at the end of a TabPanel, selects it, and reports the new slot's Id
    /// through addedSlotId.
    /// </summary>
    public static WebLayoutEdit? AddTab(
        string pageCode,
        string layoutXml,
        string controlName,
        out Guid? addedSlotId,
        out string? error)
    {
        addedSlotId = null;
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var owner = RequireTabPanel(document, controlName, out error);
        if (owner is null) return null;
        var descriptor = WebControlContracts.Descriptor(owner.Type);
        // The tab limit comes from the TabPanel's control descriptor rather than a constant here.
        if (owner.Slots.Count >= descriptor.MaximumSlotCount)
        {
            error = $"A TabPanel may contain at most {descriptor.MaximumSlotCount} tabs.";
            return null;
        }
        // The new slot's index equals the old count, so it is appended. Its caption uses that
        // zero-based index, so the third tab is captioned "Tab 2".
        var index = owner.Slots.Count;
        var slot = new WebControlSlotModel
        {
            Name = descriptor.DefaultSlotName(index),
            Caption = $"Tab {index}",
        };
        owner.Slots.Add(slot);
        // The new tab becomes the selected one, so the designer shows the surface just created.
        owner.SetProperty("SelectedTabIndex", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(index)));
        addedSlotId = slot.Id;
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Mirrors AddTab for PagePanel: appends one page slot, selects it and reports its Id, but
    /// leaves its caption empty.
    /// </summary>
    public static WebLayoutEdit? AddPage(
        string pageCode,
        string layoutXml,
        string controlName,
        out Guid? addedSlotId,
        out string? error)
    {
        addedSlotId = null;
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var owner = RequirePagePanel(document, controlName, out error);
        if (owner is null) return null;
        var descriptor = WebControlContracts.Descriptor(owner.Type);
        // The page limit comes from the PagePanel's control descriptor.
        if (owner.Slots.Count >= descriptor.MaximumSlotCount)
        {
            error = $"A PagePanel may contain at most {descriptor.MaximumSlotCount} pages.";
            return null;
        }
        var index = owner.Slots.Count;
        var slot = new WebControlSlotModel
        {
            Name = descriptor.DefaultSlotName(index),
            Caption = "",
        };
        owner.Slots.Add(slot);
        // The new page becomes the selected panel.
        owner.SetProperty("SelectedPanelIndex", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(index)));
        addedSlotId = slot.Id;
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Selects the container slots that contain the edited surface by adjusting each
    /// indexed owner's runtime-visible selection property, with one undoable web edit.
    /// </summary>
    public static WebLayoutEdit? SelectSlotsForSurface(
        string pageCode,
        string layoutXml,
        Guid? surfaceSlotId,
        out IReadOnlyList<Guid> changedOwnerIds,
        out string? error)
    {
        changedOwnerIds = [];
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // The path runs from the root surface to the target surface; an empty path means no
        // surface has that slot Id.
        var path = document.SurfacePath(surfaceSlotId);
        if (path.Count == 0)
        {
            error = "The target layout surface does not exist.";
            return null;
        }

        var changed = new List<Guid>();
        // The root has no owner, so only the nested surfaces along the path are examined.
        foreach (var surface in path.Skip(1))
        {
            var owner = surface.Owner!;
            // Only TabPanel and PagePanel owners have a selected index; other slot owners, such as
            // a GroupBox, are passed over.
            if (!IsIndexedSlotOwner(owner.Type)) continue;
            // The surface's slot position within its owner is the index that selects it.
            var slotIndex = owner.Slots.IndexOf(surface.Slot);
            var property = owner.Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase)
                ? "SelectedTabIndex"
                : "SelectedPanelIndex";
            // Only owners whose selection differs are written. For a target in tab 2 of panel A,
            // where A sits in page 1 of panel B, B is set to 1 and A to 2, and only the owners
            // actually changed are reported.
            if (slotIndex >= 0 && owner.GetInteger(property) != slotIndex)
            {
                owner.SetProperty(property, WebLayoutPropertyValue.FromRuntime(
                    WebPropertyValue.Integer(slotIndex)));
                changed.Add(owner.Id);
            }
        }
        changedOwnerIds = changed;
        // When every owner already shows the path, no edit is produced.
        return changed.Count == 0
            ? null
            : new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Changes the caption of one existing tab; the slot name and its controls are left as they
    /// are.
    /// </summary>
    public static WebLayoutEdit? RenameTab(
        string pageCode,
        string layoutXml,
        string controlName,
        int tabIndex,
        string? caption,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var owner = RequireTabPanel(document, controlName, out error);
        if (owner is null) return null;
        // The index must address an existing tab of this panel.
        if (tabIndex < 0 || tabIndex >= owner.Slots.Count)
        {
            error = "The tab index is outside the TabPanel.";
            return null;
        }
        // A null caption is treated as empty, and captions longer than 1024 characters are
        // refused.
        caption ??= "";
        if (caption.Length > 1024)
        {
            error = $"A tab caption may contain at most {1024} characters.";
            return null;
        }
        // Setting the current caption again produces no edit.
        if (owner.Slots[tabIndex].Caption.Equals(caption, StringComparison.Ordinal)) return null;
        owner.Slots[tabIndex].Caption = caption;
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Removes one tab and every descendant, then re-derives the remaining slot names
    /// from their positions.
    /// </summary>
    public static WebLayoutEdit? RemoveTab(
        string pageCode,
        string layoutXml,
        string controlName,
        int tabIndex,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var tabPanel = RequireTabPanel(document, controlName, out error);
        if (tabPanel is null) return null;
        var descriptor = WebControlContracts.Descriptor(tabPanel.Type);
        // The descriptor's minimum slot count sets how many tabs must remain.
        if (tabPanel.Slots.Count <= descriptor.MinimumSlotCount)
        {
            error = "A TabPanel must retain at least one tab.";
            return null;
        }
        if (tabIndex < 0 || tabIndex >= tabPanel.Slots.Count)
        {
            error = "The tab index is outside the TabPanel.";
            return null;
        }

        // The removed tab's controls and all their descendants are collected before the slot
        // disappears, so their Ids and handler owners are still available.
        var deleted = tabPanel.Slots[tabIndex].Controls.SelectMany(control => control.SelfAndDescendants()).ToList();
        var deletedIds = deleted.Select(candidate => candidate.Id).ToHashSet();
        tabPanel.Slots.RemoveAt(tabIndex);
        // Slot names are rebuilt from positions because removing a tab shifts the later ones down.
        CanonicaliseSlotNames(tabPanel);
        // The selection follows its tab. With 4 tabs and tab 1 removed, selection 3 becomes 2,
        // selection 1 stays 1 (now the tab that slid into that position), and removing tab 3 while
        // it is selected gives min(3, 2) = 2. The checked cast throws on a stored value outside
        // the int range.
        var selectedIndex = checked((int)tabPanel.GetInteger("SelectedTabIndex"));
        if (selectedIndex > tabIndex) selectedIndex--;
        else if (selectedIndex == tabIndex) selectedIndex = Math.Min(tabIndex, tabPanel.Slots.Count - 1);
        tabPanel.SetProperty("SelectedTabIndex", WebLayoutPropertyValue.FromRuntime(
            WebPropertyValue.Integer(selectedIndex)));
        // References from any remaining control into the removed subtree are reset to no
        // reference.
        ClearReferencesTo(document, deletedIds);
        // Remove only the handler methods of the deleted subtree.
        var afterCode = WebHandlerSource.RemoveHandlerMethods(
            before.PageCode,
            deleted.SelectMany(NavigationHandlerComponents).ToList());
        // Code and layout change together, so undo restores both the tab's controls and their
        // handler methods.
        return new WebLayoutEdit(before, Capture(afterCode, Serialize(document)));
    }

    /// <summary>
    /// Mirrors RemoveTab for PagePanel: removes one page and its subtree, renames remaining slots,
    /// keeps the selection on its page, clears references and removes handlers.
    /// </summary>
    public static WebLayoutEdit? RemovePage(
        string pageCode,
        string layoutXml,
        string controlName,
        int pageIndex,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var panel = RequirePagePanel(document, controlName, out error);
        if (panel is null) return null;
        var descriptor = WebControlContracts.Descriptor(panel.Type);
        // The descriptor's minimum slot count sets how many pages must remain.
        if (panel.Slots.Count <= descriptor.MinimumSlotCount)
        {
            error = "A PagePanel must retain at least one page.";
            return null;
        }
        if (pageIndex < 0 || pageIndex >= panel.Slots.Count)
        {
            error = "The page index is outside the PagePanel.";
            return null;
        }

        // The subtree is collected before removal so handler methods and references can still be
        // resolved.
        var deleted = panel.Slots[pageIndex].Controls.SelectMany(control => control.SelfAndDescendants()).ToList();
        var deletedIds = deleted.Select(candidate => candidate.Id).ToHashSet();
        panel.Slots.RemoveAt(pageIndex);
        CanonicaliseSlotNames(panel);
        // Selection adjusts as in RemoveTab: later pages shift down by one, and a removed selected
        // page passes selection to its successor, or to the new last page.
        var selectedIndex = checked((int)panel.GetInteger("SelectedPanelIndex"));
        if (selectedIndex > pageIndex) selectedIndex--;
        else if (selectedIndex == pageIndex) selectedIndex = Math.Min(pageIndex, panel.Slots.Count - 1);
        panel.SetProperty("SelectedPanelIndex", WebLayoutPropertyValue.FromRuntime(
            WebPropertyValue.Integer(selectedIndex)));
        ClearReferencesTo(document, deletedIds);
        var afterCode = WebHandlerSource.RemoveHandlerMethods(
            before.PageCode,
            deleted.SelectMany(NavigationHandlerComponents).ToList());
        return new WebLayoutEdit(before, Capture(afterCode, Serialize(document)));
    }

    /// <summary>
    /// Moves one tab to a new position while keeping the same tab selected.
    /// </summary>
    public static WebLayoutEdit? MoveTab(
        string pageCode,
        string layoutXml,
        string controlName,
        int tabIndex,
        int destinationIndex,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var owner = RequireTabPanel(document, controlName, out error);
        if (owner is null) return null;
        if (tabIndex < 0 || tabIndex >= owner.Slots.Count || destinationIndex < 0 || destinationIndex >= owner.Slots.Count)
        {
            error = "The tab index is outside the TabPanel.";
            return null;
        }
        // Moving a tab onto its own position is a no-op and yields no edit.
        if (tabIndex == destinationIndex) return null;

        // The selected slot is captured as an object before reordering, so the selection follows
        // that tab. For tabs [A, B, C] with B selected, moving 0 to 2 gives [B, C, A] and the
        // selection becomes 0.
        var selected = owner.Slots[checked((int)owner.GetInteger("SelectedTabIndex"))];
        var moved = owner.Slots[tabIndex];
        owner.Slots.RemoveAt(tabIndex);
        // The removal happens first, so destinationIndex is a position in the list without the
        // moved tab.
        owner.Slots.Insert(destinationIndex, moved);
        // Names are re-derived from the new order, so slot names stay tied to positions while
        // captions and controls travel with the slot.
        CanonicaliseSlotNames(owner);
        owner.SetProperty("SelectedTabIndex", WebLayoutPropertyValue.FromRuntime(
            WebPropertyValue.Integer(owner.Slots.IndexOf(selected))));
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Mirrors MoveTab for PagePanel, keeping the selected page selected after reordering.
    /// </summary>
    public static WebLayoutEdit? MovePage(
        string pageCode,
        string layoutXml,
        string controlName,
        int pageIndex,
        int destinationIndex,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var owner = RequirePagePanel(document, controlName, out error);
        if (owner is null) return null;
        if (pageIndex < 0 || pageIndex >= owner.Slots.Count || destinationIndex < 0 || destinationIndex >= owner.Slots.Count)
        {
            error = "The page index is outside the PagePanel.";
            return null;
        }
        if (pageIndex == destinationIndex) return null;

        // The selected page is captured as an object so its new index can be found after the move.
        var selected = owner.Slots[checked((int)owner.GetInteger("SelectedPanelIndex"))];
        var moved = owner.Slots[pageIndex];
        owner.Slots.RemoveAt(pageIndex);
        owner.Slots.Insert(destinationIndex, moved);
        CanonicaliseSlotNames(owner);
        owner.SetProperty("SelectedPanelIndex", WebLayoutPropertyValue.FromRuntime(
            WebPropertyValue.Integer(owner.Slots.IndexOf(selected))));
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Looks up the named control and requires it to be a TabPanel, reporting the reason through
    /// error.
    /// </summary>
    static WebControlModel? RequireTabPanel(WebPageLayoutDocument document, string controlName, out string? error) =>
        RequireControl(document, controlName, "TabPanel", out error);

    /// <summary>
    /// Looks up the named control and requires it to be a PagePanel, reporting the reason through
    /// error.
    /// </summary>
    static WebControlModel? RequirePagePanel(WebPageLayoutDocument document, string controlName, out string? error) =>
        RequireControl(document, controlName, "PagePanel", out error);

    /// <summary>
    /// Shared lookup for the slot editors: a missing control or a type mismatch (compared
    /// case-insensitively) gives null with a matching message.
    /// </summary>
    static WebControlModel? RequireControl(
        WebPageLayoutDocument document,
        string controlName,
        string expectedType,
        out string? error)
    {
        error = null;
        var control = document.FindControlByName(controlName);
        if (control is null)
        {
            error = $"No control named '{controlName}' exists on this page.";
            return null;
        }
        if (!control.Type.Equals(expectedType, StringComparison.OrdinalIgnoreCase))
        {
            error = $"The control '{controlName}' is not a {expectedType}.";
            return null;
        }
        return control;
    }

    /// <summary>
    /// TabPanel and PagePanel are the owners whose slots are selected by an index property.
    /// </summary>
    static bool IsIndexedSlotOwner(string typeName) =>
        typeName.Equals("TabPanel", StringComparison.OrdinalIgnoreCase) ||
        typeName.Equals("PagePanel", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Slot names are derived from their positions; re-derive them after every
    /// compacting deletion or move.
    /// </summary>
    static void CanonicaliseSlotNames(WebControlModel control)
    {
        // Names come from the descriptor's default slot name for each position, so slot 0 always
        // receives the descriptor's first name whatever slot used to be there.
        var descriptor = WebControlContracts.Descriptor(control.Type);
        for (var index = 0; index < control.Slots.Count; index++)
            control.Slots[index].Name = descriptor.DefaultSlotName(index);
    }

    /// <summary>
    /// Adds a new control at the requested placement of an exact breakpoint on the root surface.
    /// </summary>
    public static WebLayoutEdit? AddControlAt(
        string pageCode,
        string layoutXml,
        string type,
        WebBreakpoint breakpoint,
        WebControlPlacement requested,
        out List<string> addedNames,
        out string? error) => AddControlAtInSurface(pageCode, layoutXml, type, breakpoint, requested, null, out addedNames, out error);

    /// <summary>
    /// Places a new control at a requested cell of one breakpoint and derives placements for every
    /// other authored breakpoint from that request.
    /// </summary>
    public static WebLayoutEdit? AddControlAtInSurface(
        string pageCode,
        string layoutXml,
        string type,
        WebBreakpoint breakpoint,
        WebControlPlacement requested,
        Guid? surfaceSlotId,
        out List<string> addedNames,
        out string? error,
        string? instanceClass = null)
    {
        addedNames = null!;
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // A missing surface sets an error and returns an edit whose before and after snapshots are
        // the same captured values.
        var surface = document.FindSurface(surfaceSlotId);
        if (surface is null)
        {
            error = "The target Web layout surface does not exist.";
            return new(before, before);
        }
        var canonicalType = WebControlContracts.CanonicalType(type) ??
            throw new ArgumentException($"Unknown web control type '{type}'.", nameof(type));
        // Naming follows AddControlToSurface: the last segment of an instance class, or the
        // canonical type.
        var namePrefix = instanceClass?.Split('.').Last() ?? canonicalType;
        var name = GenerateUniqueControlName(document, namePrefix);
        var control = new WebControlModel { Type = canonicalType, InstanceClass = instanceClass, Name = name };
        control.InitialiseDefaults();
        if (canonicalType != "ContainerControl") control.InitialiseDefaultSlots();
        // Obstacles are all placements of the surface's existing controls, collected once before
        // the new control is placed.
        var existingPlacements = surface.Controls.SelectMany(candidate => candidate.Placements).ToArray();
        var placed = requested with { Breakpoint = breakpoint };
        foreach (var target in document.AuthoredBreakpoints)
        {
            // The request is fitted to each target breakpoint's grid and then pushed down past
            // collisions, so one drop yields a placement at every authored breakpoint.
            var requestedTarget = placed.FitToBreakpoint(target);
            var resolved = WebLayoutCollisionResolver.MoveToNextFreeRow(requestedTarget, existingPlacements);
            control.SetPlacement(resolved);
        }
        surface.Controls.Add(control);
        // After the control joins the surface, overlaps across the whole document are normalized
        // before serialization.
        WebLayoutCollisionResolver.NormalizeOverlaps(document);
        addedNames = [control.Name];
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Copies the placements of every unlocked control from one breakpoint to another.
    /// </summary>
    public static WebLayoutEdit? CopyBreakpointLayout(
        string pageCode,
        string layoutXml,
        WebBreakpoint sourceBreakpoint,
        WebBreakpoint targetBreakpoint,
        out string? error)
    {
        // A null control name list means every unlocked control on the page is copied.
        return CopyPlacementsToBreakpoints(
            pageCode,
            layoutXml,
            null,
            sourceBreakpoint,
            [targetBreakpoint],
            out error);
    }

    /// <summary>
    /// Copies the selected controls' placements from one exact breakpoint to one or more other
    /// exact breakpoints, moving them down where they would collide with other controls.
    /// </summary>
    public static WebLayoutEdit? CopyControlPlacementsToBreakpoints(
        string pageCode,
        string layoutXml,
        IReadOnlyCollection<string> controlNames,
        WebBreakpoint sourceBreakpoint,
        IReadOnlyCollection<WebBreakpoint> targetBreakpoints,
        out string? error)
    {
        // A null name list is refused with an error here, while an empty list passes through and
        // yields null without an error.
        if (controlNames is null)
        {
            error = "At least one control name is required.";
            return null;
        }

        return CopyPlacementsToBreakpoints(
            pageCode,
            layoutXml,
            controlNames,
            sourceBreakpoint,
            targetBreakpoints,
            out error);
    }

    static WebLayoutEdit? CopyPlacementsToBreakpoints(
        string pageCode,
        string layoutXml,
        IReadOnlyCollection<string>? controlNames,
        WebBreakpoint sourceBreakpoint,
        IReadOnlyCollection<WebBreakpoint> targetBreakpoints,
        out string? error)
    {
        error = null;
        // Undefined enum values, such as integers cast to WebBreakpoint, are refused for the
        // source and for every target.
        if (!Enum.IsDefined(sourceBreakpoint)) { error = "The source breakpoint is invalid."; return null; }
        if (targetBreakpoints is not { Count: > 0 } ||
            targetBreakpoints.Any(breakpoint => !Enum.IsDefined(breakpoint)))
        {
            error = "At least one valid target breakpoint is required.";
            return null;
        }

        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        HashSet<string>? requestedNames = null;
        if (controlNames is not null)
        {
            // Requested names compare case-insensitively, so duplicate names in different letter
            // case collapse to one entry.
            requestedNames = new(controlNames, StringComparer.OrdinalIgnoreCase);
            // An empty selection copies nothing and reports no error.
            if (requestedNames.Count == 0) return null;
            // The first blank or unknown name refuses the whole request.
            var missing = requestedNames.FirstOrDefault(
                name => string.IsNullOrWhiteSpace(name) || document.FindControlByName(name) is null);
            if (missing is not null)
            {
                error = "No control named '" + missing + "' exists on this page.";
                return null;
            }
        }
        // Locked controls are skipped silently, even when they were named explicitly.
        var copied = document.ControlsPreOrder()
            .Where(control => !control.IsLocked && (requestedNames is null || requestedNames.Contains(control.Name)))
            .ToList();
        if (copied.Count == 0) return null;
        // Copying into ExtraWide marks that breakpoint as customised so the copied placements are
        // stored.
        if (targetBreakpoints.Contains(WebBreakpoint.ExtraWide)) document.CustomiseExtraWide();
        var copiedNames = copied.Select(control => control.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each distinct target is processed once, and a target equal to the source is skipped
        // because copying onto itself would change nothing.
        foreach (var targetBreakpoint in targetBreakpoints.Distinct())
        {
            if (targetBreakpoint == sourceBreakpoint) continue;
            // Collisions are resolved per surface, because placements in different slots never
            // share a grid.
            foreach (var surface in document.SurfacesPreOrder())
            {
                var surfaceCopied = surface.Controls.Where(control => copiedNames.Contains(control.Name)).ToArray();
                if (surfaceCopied.Length == 0) continue;
                // Controls on this surface that are not being copied keep their target placements
                // and act as obstacles.
                var reserved = surface.Controls
                    .Where(control => !copiedNames.Contains(control.Name))
                    .Select(control => control.GetPlacement(targetBreakpoint))
                    .ToList();
                var accepted = new List<WebControlPlacement>();
                // Copied controls are placed in surface order, and each accepted placement becomes
                // an obstacle for those that follow, so earlier controls keep their fitted cells
                // and later ones move down when they collide.
                foreach (var control in surfaceCopied)
                {
                    var resolved = WebLayoutCollisionResolver.MoveToNextFreeRow(
                        control.GetPlacement(sourceBreakpoint).FitToBreakpoint(targetBreakpoint),
                        [.. reserved, .. accepted]);
                    control.SetPlacement(resolved);
                    accepted.Add(resolved);
                }
            }
        }
        var after = Serialize(document);
        // If every copied placement already matched, the text is unchanged and no edit is
        // produced.
        return string.Equals(after, before.LayoutXml, StringComparison.Ordinal)
            ? null : new(before, Capture(before.PageCode, after));
    }

    /// <summary>
    /// Drops copied components with their anchor control at the requested cell, preserving the
    /// copied internal layout and shifting the complete group down as far as needed.
    /// </summary>
    public static WebLayoutEdit? PasteControls(
        string pageCode,
        string layoutXml,
        IReadOnlyList<WebControlModel> clipboard,
        WebBreakpoint breakpoint,
        out List<string> addedNames,
        out string? error,
        IReadOnlyList<ExtractedHandlerBlock>? handlerBlocks = null) => PasteControlsIntoSurface(
            pageCode, layoutXml, clipboard, breakpoint, null, out addedNames, out error, handlerBlocks);

    /// <summary>
    /// Pastes top-level clipboard controls with their subtrees into one surface, giving every copy
    /// new Ids, unique names, remapped references and copied handler methods.
    /// </summary>
    public static WebLayoutEdit? PasteControlsIntoSurface(
        string pageCode,
        string layoutXml,
        IReadOnlyList<WebControlModel> clipboard,
        WebBreakpoint breakpoint,
        Guid? surfaceSlotId,
        out List<string> addedNames,
        out string? error,
        IReadOnlyList<ExtractedHandlerBlock>? handlerBlocks = null)
    {
        error = null;
        addedNames = [];
        if (clipboard is not { Count: > 0 })
        {
            error = "The web designer clipboard is empty.";
            return null;
        }

        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // A null slot Id targets the root surface.
        var targetSurface = document.FindSurface(surfaceSlotId);
        if (targetSurface is null)
        {
            error = "The target Web layout surface does not exist.";
            return null;
        }

        // One row offset per authored breakpoint moves the whole pasted group as a unit, so the
        // copied internal layout is preserved.
        var footprintByBreakpoint = new Dictionary<WebBreakpoint, int>();
        foreach (var candidateBreakpoint in document.AuthoredBreakpoints)
        {
            var existing = targetSurface.Controls
                .Select(candidate => candidate.GetPlacement(candidateBreakpoint))
                .ToArray();
            // Only top-level clipboard controls take part; descendants keep their rows inside
            // their own slots.
            var requestedTopLevelPlacements = clipboard
                .Select(source => source.GetPlacement(candidateBreakpoint).FitToBreakpoint(candidateBreakpoint))
                .ToArray();
            // The group's top row at this breakpoint is the smallest fitted row among the pasted
            // controls.
            var sourceTop = requestedTopLevelPlacements.Min(placement => placement.Row);
            var existingBottom = existing.Length == 0
                ? 0
                : existing.Max(placement => placement.Row + placement.RowSpan);
            // At the paste breakpoint the group starts just below the surface's existing controls;
            // elsewhere it starts at its copied rows. With an existing bottom of 6 and pasted rows
            // 2 and 4, the offset is 4 and the rows become 6 and 8.
            var offset = candidateBreakpoint == breakpoint ? existingBottom - sourceTop : 0;
            // The starting offset is then increased until no pasted placement overlaps an existing
            // one.
            footprintByBreakpoint[candidateBreakpoint] = FindFreeGroupRowOffset(
                requestedTopLevelPlacements,
                existing,
                offset);
        }

        // Every clipboard control and descendant is listed once so Ids, slots, names and
        // navigation items can be remapped in one pass.
        var allClones = clipboard.SelectMany(control => control.SelfAndDescendants()).ToArray();
        // Navigation items bring named page members of their own, which decides how strictly names
        // must avoid the page code below.
        var hasInteractiveContent = allClones.Any(control => control.NavigationItems.Count > 0);
        // Fresh Ids are generated up front for every pasted control and slot, so references
        // between pasted controls can be redirected to their copies.
        var controlIdMap = allClones.ToDictionary(source => source.Id, _ => Guid.NewGuid());
        var slotIdMap = allClones
            .SelectMany(source => source.Slots)
            .ToDictionary(slot => slot.Id, _ => Guid.NewGuid());
        // Existing control, navigation item and component names are reserved case-insensitively.
        var usedNames = document.ControlsPreOrder()
            .SelectMany(NavigationHandlerComponents)
            .Select(item => item.Name)
            .Concat(document.Components.Select(component => component.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        IReadOnlySet<string> declaredMemberNames;
        if (!hasInteractiveContent)
        {
            declaredMemberNames = handlerBlocks is { Count: > 0 }
                ? WebHandlerSource.DeclaredMethodNames(before.PageCode)
                : NoDeclaredMemberNames;
        }
        else
        {
            // With navigation content, every declared member of the page code counts, not only
            // methods; a page the parser cannot read contributes no names.
            var sourceFile = new SourceMemberParser().Parse(before.PageCode);
            declaredMemberNames = sourceFile is null
                ? new HashSet<string>()
                : sourceFile.Members.Select(member => member.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        // Adding those member names to the used set keeps a pasted control or navigation item from
        // taking the name of any existing member.
        if (hasInteractiveContent) usedNames.UnionWith(declaredMemberNames);
        var memberEventsByComponent = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Handler events are grouped per pasted owner name, and only owners with at least one
        // handler block get an entry.
        if (handlerBlocks is { Count: > 0 })
            foreach (var member in allClones.SelectMany(NavigationHandlerComponents))
            {
                var eventNames = HandlerEventsFor(handlerBlocks, member.Name);
                if (eventNames.Count > 0) memberEventsByComponent[member.Name] = eventNames;
            }
        var pastedComponents = new List<(string SourceName, string NewName)>();
        foreach (var source in clipboard)
        {
            // A clipboard type that is no longer recognized is pasted as a Button instead of
            // refusing the paste.
            var requestedType = WebControlContracts.CanonicalType(source.Type) ?? "Button";
            var clone = source.DeepClone();
            clone.Type = requestedType;
            // Extra Wide placements are kept only when the page customises that breakpoint.
            foreach (var descendant in clone.SelfAndDescendants())
            {
                // Setting the ExtraWide placement on each descendant keeps that breakpoint present
                // on the subtree when the page has customised it.
                if (document.ExtraWideCustomised) descendant.SetPlacement(descendant.GetPlacement(WebBreakpoint.ExtraWide));
                else descendant.RemoveExtraWidePlacement();
            }
            // Ids, names, references, navigation items and slots are remapped across the whole
            // subtree before the top-level placement is set.
            RemapSubtree(
                source,
                clone,
                controlIdMap,
                slotIdMap,
                usedNames,
                declaredMemberNames,
                memberEventsByComponent,
                pastedComponents);
            // Each top-level copy keeps its source placement fitted to the breakpoint, shifted
            // down by that breakpoint's group offset.
            foreach (var authoredBreakpoint in document.AuthoredBreakpoints)
            {
                var sourcePlacement = source.GetPlacement(authoredBreakpoint).FitToBreakpoint(authoredBreakpoint);
                var placement = sourcePlacement;
                placement.Row = sourcePlacement.Row + footprintByBreakpoint[authoredBreakpoint];
                clone.SetPlacement(placement);
            }
            targetSurface.Controls.Add(clone);
            // addedNames lists only top-level copies; renamed descendants and navigation items
            // appear in the handler pairs instead.
            addedNames.Add(clone.Name);
        }
        // Pasted placements may overlap on other breakpoints; normalise once over the complete model.
        WebLayoutCollisionResolver.NormalizeOverlaps(document);
        // Handler blocks are copied under each new name using the source-to-new pairs collected
        // during remapping.
        var afterCode = WebHandlerSource.PasteHandlerMethods(
            before.PageCode,
            pastedComponents,
            handlerBlocks ?? []);
        return new WebLayoutEdit(before, Capture(afterCode, Serialize(document)));
    }

    /// <summary>
    /// Recursively gives one clone the identity of a new control: new Id, unique name, remapped
    /// references, renamed navigation items and remapped slots, walking source and clone side by
    /// side.
    /// </summary>
    static void RemapSubtree(
        WebControlModel source,
        WebControlModel clone,
        IReadOnlyDictionary<Guid, Guid> controlIds,
        IReadOnlyDictionary<Guid, Guid> slotIds,
        ISet<string> usedNames,
        IReadOnlySet<string> declaredMemberNames,
        IReadOnlyDictionary<string, IReadOnlyList<string>> handlerEventsByComponent,
        List<(string SourceName, string NewName)> pastedComponents)
    {
        clone.Id = controlIds[source.Id];
        // Names avoid used names and, for each event the source has a handler block for, existing
        // Name_Event members.
        clone.Name = GenerateUniquePastedName(
            usedNames,
            source.Name,
            declaredMemberNames,
            handlerEventsByComponent.TryGetValue(source.Name, out var eventNames) ? eventNames : []);
        usedNames.Add(clone.Name);
        // Recording the rename lets PasteHandlerMethods move the source's handlers to the clone.
        pastedComponents.Add((source.Name, clone.Name));

        // A reference to a control inside the pasted set is redirected to that control's copy; any
        // other reference, including one to a control that stays on the page, becomes no
        // reference. A pasted Label pointing at a pasted TextField1 ends up pointing at its copy.
        foreach (var property in WebControlDescriptors.Properties(clone.Type, true, false)
                     .Where(property => property.ValueKind == WebControlValueKind.ControlReference))
        {
            var target = source.GetControlReference(property.Name);
            var mapped = controlIds.TryGetValue(target, out var copy) ? copy : Guid.Empty;
            clone.SetProperty(property.Name, WebLayoutPropertyValue.FromRuntime(
                mapped == Guid.Empty ? WebPropertyValue.NoControlReference() : WebPropertyValue.ControlReference(mapped)));
        }

        var navigationIdMap = new Dictionary<Guid, Guid>();
        var sourceNavigationNodes = source.NavigationItemsPreOrder().ToArray();
        var cloneNavigationNodes = clone.NavigationItemsPreOrder().ToArray();
        // Source and clone navigation nodes are paired by pre-order position, which relies on the
        // clone having the same shape as its source.
        for (var index = 0; index < sourceNavigationNodes.Length; index++)
        {
            var sourceNode = sourceNavigationNodes[index];
            var cloneNode = cloneNavigationNodes[index];
            cloneNode.Id = Guid.NewGuid();
            navigationIdMap.Add(sourceNode.Id, cloneNode.Id);
            // Action items own a Name_Pressed handler, so their new name must also leave that
            // handler name free.
            cloneNode.Name = GenerateUniquePastedName(
                usedNames,
                sourceNode.Name,
                declaredMemberNames,
                sourceNode.IsAction ? ["Pressed"] : []);
            usedNames.Add(cloneNode.Name);
            pastedComponents.Add((sourceNode.Name, cloneNode.Name));
        }
        // The selected navigation item moves to its copy; a selection that points at no source
        // node becomes null.
        clone.SelectedNavigationItemId = source.SelectedNavigationItemId is { } selectedId &&
            navigationIdMap.TryGetValue(selectedId, out var selectedCopy) ? selectedCopy : null;

        // Slots are paired by index; each clone slot takes its new Id from the map and its child
        // controls are remapped recursively.
        for (var index = 0; index < source.Slots.Count; index++)
        {
            var sourceSlot = source.Slots[index];
            var cloneSlot = clone.Slots[index];
            cloneSlot.Id = slotIds[sourceSlot.Id];
            for (var childIndex = 0; childIndex < sourceSlot.Controls.Count; childIndex++)
                RemapSubtree(
                    sourceSlot.Controls[childIndex],
                    cloneSlot.Controls[childIndex],
                    controlIds,
                    slotIds,
                    usedNames,
                    declaredMemberNames,
                    handlerEventsByComponent,
                    pastedComponents);
        }
    }

    /// <summary>
    /// Slides the pasted group downward until none of its placements overlaps a fixed placement.
    /// </summary>
    static int FindFreeGroupRowOffset(
        IReadOnlyList<WebControlPlacement> sourcePlacements,
        IReadOnlyList<WebControlPlacement> fixedPlacements,
        int startingOffset)
    {
        // The offset only increases one row at a time, so the first offset found is the smallest
        // at or above the starting value where no member of the group collides. A group
        // overlapping at offset 4 but free at 6 returns 6.
        var offset = startingOffset;
        while (sourcePlacements.Any(source =>
        {
            var candidate = source with { Row = source.Row + offset };
            return WebLayoutCollisionResolver.OverlapsAny(candidate, fixedPlacements);
        }))
            offset++;
        return offset;
    }

    /// <summary>Batch placement edit supporting single and multi-select moves/resizes.</summary>
    public static WebLayoutEdit? SetPlacements(
        string pageCode,
        string layoutXml,
        IReadOnlyList<(string ControlName, WebControlPlacement Placement)> changes,
        WebBreakpoint breakpoint,
        out string? error)
    {
        error = null;
        // An empty or null batch returns null without an error.
        if (changes is null || changes.Count <= 0) return null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Editing ExtraWide first marks that breakpoint as customised on the document.
        if (breakpoint == WebBreakpoint.ExtraWide) document.CustomiseExtraWide();
        var columns = WebBreakpointInfo.ColumnCount(breakpoint);
        var changedPlacements = new List<WebControlPlacement>();
        var changedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selectedControls = new List<WebControlModel>();
        // Every named control must exist and be unlocked; one failure refuses the whole batch.
        foreach (var (controlName, _) in changes)
        {
            var control = string.IsNullOrWhiteSpace(controlName) ? null : document.FindControlByName(controlName);
            if (control is null) { error = $"No control named '{controlName}' exists on this page."; return null; }
            // Locked controls are rejected here for keyboard, arrange and drag commands alike.
            if (control.IsLocked) { error = $"Control '{controlName}' is locked in the designer."; return null; }
            changedNames.Add(controlName);
            selectedControls.Add(control);
        }
        // The surfaces of the selected controls are collected by slot Id; more than one distinct
        // surface refuses the batch.
        var selectedSurfaces = selectedControls
            .Select(control => document.FindContainingSurface(control.Id)!)
            .DistinctBy(surface => surface.SlotId)
            .ToArray();
        // Batch placements are resolved against one surface's grid.
        if (selectedSurfaces.Length != 1)
        {
            error = "Controls can be moved or resized together only within the same layout surface.";
            return null;
        }
        var selectedSurface = selectedSurfaces[0];
        // Obstacles are all placements of the surface's controls that are not part of the batch,
        // so the moving controls never block one another's old cells.
        changedPlacements.AddRange(selectedSurface.Controls
            .Where(candidate => !changedNames.Contains(candidate.Name))
            .SelectMany(candidate => candidate.Placements));

        var normalized = new List<WebControlPlacement>();
        // selectedControls was filled in the same order as changes, so the index pairs each
        // request with its control.
        for (var index = 0; index < changes.Count; index++)
        {
            var requested = changes[index].Placement;
            var target = selectedControls[index];
            // Each request is checked individually; the first invalid one refuses the batch.
            if (requested.Row < 0 || requested.Column < 0) { error = "Row and column must be zero-based non-negative values."; return null; }
            if (requested.RowSpan < 1 || !Enum.IsDefined(requested.HeightMode)) { error = "Row span must be at least 1 and the height mode must be valid."; return null; }
            if (!ValidFitContentEdit(document, target, requested with { Breakpoint = breakpoint }))
            {
                error = FitContentEditError;
                return null;
            }
            // Spans are clamped to the breakpoint's column count.
            normalized.Add(WebLayoutCollisionResolver.ClampSpanToGrid(
                new WebControlPlacement(breakpoint, requested.Row, requested.Column, requested.ColumnSpan, requested.RowSpan, requested.HeightMode),
                columns));
        }
        // A slot surface limits rows by its owner's capacity at this breakpoint; the root surface
        // is unlimited.
        var rowCapacity = selectedSurface.Owner is { } owner
            ? WebSlotGeometry.RowCapacity(owner.Type, owner.GetPlacement(breakpoint).RowSpan)
            : (int?)null;
        // The resolver returns one placement per normalized request, in order, which is written
        // back to the matching control by index.
        var resolvedPlacements = WebLayoutCollisionResolver.ResolveBatchPlacements(
            normalized,
            changedPlacements,
            rowCapacity);
        for (var index = 0; index < resolvedPlacements.Count; index++)
            selectedControls[index].SetPlacement(resolvedPlacements[index]);
        var after = Serialize(document);
        // A batch that lands exactly where the controls already were serializes to the same text
        // and yields no edit.
        return string.Equals(after, before.LayoutXml, StringComparison.Ordinal) ? null : new WebLayoutEdit(before, Capture(before.PageCode, after));
    }

    /// <summary>
    /// Moves one control between the root and any indexed tab/page slot.
    /// </summary>
    public static WebLayoutEdit? MoveControlToSurface(
        string pageCode,
        string layoutXml,
        string controlName,
        Guid? targetSlotId,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(controlName);
        if (control is null) { error = $"No control named '{controlName}' exists on this page."; return null; }
        // Explicit designer locks cannot be bypassed by selecting a different destination.
        if (control.IsLocked) { error = $"Control '{controlName}' is locked in the designer."; return null; }
        // The control was found in this document, so its containing surface is assumed to exist.
        var source = document.FindContainingSurface(control.Id)!;
        var target = document.FindSurface(targetSlotId);
        if (target is null) { error = "The target Web layout surface does not exist."; return null; }
        // Moving to the surface the control is already on is a no-op without an error.
        if (source.SlotId == target.SlotId) return null;
        // Reference equality is used so the check compares these exact control objects rather than
        // any value equality the model might define.
        var descendants = control.SelfAndDescendants().ToHashSet(ReferenceEqualityComparer.Instance);
        // A target slot owned by the control or one of its descendants would create a cycle, so
        // that move is refused.
        if (target.Owner is not null && descendants.Contains(target.Owner))
        {
            error = $"Control '{control.Name}' cannot be moved into its own subtree.";
            return null;
        }
        // Reparenting removes the control from its source, recomputes placements against the
        // target and appends it.
        ReparentControl(document, source, target, control);
        try
        {
            // Serialization enforces the depth rules, so a drag command returns an error
            // instead of faulting.
            var afterLayout = Serialize(document);
            // Serialization happens inside the try because it is where an ArgumentException
            // signals a depth violation.
            return new WebLayoutEdit(before, Capture(before.PageCode, afterLayout));
        }
        catch (ArgumentException exception)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Resolves drop cells in one existing <c>GroupBox</c>, or returns null when the drop is not
    /// allowed, including a drop into a hidden surface.
    /// </summary>
    public static IReadOnlyList<WebControlPlacement>? ResolveGroupBoxDrop(
        WebPageLayoutDocument document,
        Guid targetSlotId,
        WebBreakpoint breakpoint,
        IReadOnlyList<(Guid ControlId, WebControlPlacement Placement)> dragged)
    {
        // An empty drag resolves to nothing.
        if (dragged.Count == 0) return null;
        // The last surface on the path is the drop target; a path of two surfaces means the
        // GroupBox sits directly on the root.
        var path = document.SurfacePath(targetSlotId);
        var target = path.LastOrDefault();
        // The source surface is taken from the first dragged control; dragged controls not found
        // on that surface refuse the drop below.
        var sourceSurface = document.FindContainingSurface(dragged[0].ControlId);
        var group = target?.Owner;
        // The drop is refused unless the target slot belongs to a GroupBox, the source is known
        // and differs from the target, and no owner along the path has Visible set to false.
        if (group?.Type != "GroupBox" || sourceSurface is null ||
            sourceSurface.SlotId == targetSlotId ||
            path.Any(surface => surface.Owner?.GetBoolean("Visible") == false)) return null;

        // Row capacity comes from the GroupBox's row span at the dropped breakpoint.
        var rowCapacity = WebSlotGeometry.RowCapacity(group.Type, group.GetPlacement(breakpoint).RowSpan);
        // Existing placements in the target act as obstacles and grow as each dragged control is
        // accepted.
        var existing = target!.Controls.Select(control => control.GetPlacement(breakpoint)).ToList();
        var seen = new HashSet<Guid>();
        var resolved = new List<WebControlPlacement>(dragged.Count);
        foreach (var drag in dragged)
        {
            var moved = sourceSurface.Controls.Find(candidate => candidate.Id == drag.ControlId);
            // One refusal covers a missing control, either designer lock, a control dragged twice,
            // a control containing the target GroupBox, or a subtree that would exceed the nesting
            // depth at the target.
            if (moved is null || moved.IsLocked || moved.IsMouseDragLocked || !seen.Add(drag.ControlId) ||
                moved.SelfAndDescendants().Any(descendant => descendant.Id == group.Id) ||
                !FitsControlDepth(moved, path.Count)) return null;
            // Spans and height mode come from the control's current placement; only the row and
            // column follow the drop.
            var requested = moved.GetPlacement(breakpoint);
            requested.Row = drag.Placement.Row;
            requested.Column = drag.Placement.Column;
            var fitted = requested.FitToBreakpoint(breakpoint);
            // Fit content is valid only inside a page-level GroupBox; elsewhere it falls back
            // to fixed height.
            if (path.Count != 2 && fitted.HeightMode == WebHeightMode.FitContent)
            {
                // The fitted placement keeps its cell but switches to fixed height.
                requested = fitted;
                requested.HeightMode = WebHeightMode.Fixed;
                fitted = requested;
            }
            // A colliding drop moves down within the GroupBox's capacity; if it still overlaps
            // after that, the whole drop is refused.
            fitted = WebLayoutCollisionResolver.MoveToNextFreeRow(fitted, existing, rowCapacity);
            if (WebLayoutCollisionResolver.OverlapsAny(fitted, existing)) return null;
            // Each accepted placement joins the obstacles so later dragged controls cannot land on
            // it.
            resolved.Add(fitted); existing.Add(fitted);
        }
        return resolved;
    }

    /// <summary>Moves the dragged controls into a GroupBox slot at their resolved placements.</summary>
    public static WebLayoutEdit? DropControlsInGroupBox(
        string pageCode, string layoutXml, Guid targetSlotId, WebBreakpoint breakpoint,
        IReadOnlyList<(Guid ControlId, WebControlPlacement Placement)> dragged)
    {
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Resolution runs against this fresh document before any mutation, so a refused drop
        // leaves nothing to discard.
        var resolved = ResolveGroupBoxDrop(document, targetSlotId, breakpoint, dragged);
        if (resolved is null) return null;
        // ExtraWide is customised only after the drop has been accepted.
        if (breakpoint == WebBreakpoint.ExtraWide) document.CustomiseExtraWide();
        var target = document.FindSurface(targetSlotId)!;
        var source = document.FindContainingSurface(dragged[0].ControlId)!;
        // resolved lists placements in the same order as dragged, so the index pairs each control
        // with its drop cell.
        for (var index = 0; index < dragged.Count; index++)
        {
            var id = dragged[index].ControlId;
            var moved = source.Controls.First(candidate => candidate.Id == id);
            // The resolved cell applies at the dropped breakpoint; other breakpoints are
            // recomputed by ReparentControl.
            ReparentControl(document, source, target, moved, resolved[index]);
        }
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// depth is the number of surfaces on the path to the control's surface. A control is allowed
    /// at depth 4 or less, and only a control below depth 4 may own slots, even empty ones;
    /// children are checked at depth + 1. A slot-owning control at depth 4 therefore fails.
    /// </summary>
    static bool FitsControlDepth(WebControlModel control, int depth) =>
        depth <= 4 && control.Slots.All(slot =>
            depth < 4 &&
            slot.Controls.All(child => FitsControlDepth(child, depth + 1)));

    /// <summary>
    /// Moves a control between surfaces and gives it a placement in the target for every authored
    /// breakpoint, optionally taking one breakpoint's placement from a resolved drop.
    /// </summary>
    static void ReparentControl(
        WebPageLayoutDocument document,
        WebLayoutSurface source,
        WebLayoutSurface target,
        WebControlModel control,
        WebControlPlacement? activeDrop = null)
    {
        // Removing first keeps the control's old cells out of any obstacle list.
        source.Controls.Remove(control);
        foreach (var breakpoint in document.AuthoredBreakpoints)
        {
            if (activeDrop is { } drop && drop.Breakpoint == breakpoint)
            {
                control.SetPlacement(drop);
                continue;
            }
            // Other breakpoints keep the control's own placement fitted to the grid and move it
            // down past the target's existing controls.
            var requested = control.GetPlacement(breakpoint).FitToBreakpoint(breakpoint);
            control.SetPlacement(WebLayoutCollisionResolver.MoveToNextFreeRow(
                requested,
                target.Controls.Select(candidate => candidate.GetPlacement(breakpoint))));
        }
        // The control is appended after its placements are set, so it never collides with itself.
        target.Controls.Add(control);
    }

    /// <summary>
    /// Undo restores the before snapshot and redo the after snapshot; the edit itself is never
    /// changed.
    /// </summary>
    public static WebLayoutSnapshot Apply(WebLayoutEdit edit, bool undo) => undo ? edit.Before : edit.After;

    /// <summary>Returns the explicitly selected startup page, or <see langword="null"/> when none exists.</summary>
    public static SourceFile? ResolveDefaultPage(TelsarenProject project)
    {
        // A null project throws; an unset default page name returns null.
        ArgumentNullException.ThrowIfNull(project);
        var name = project.BuildSettings.DefaultWebPage;
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The match is case-insensitive and limited to Web page sources; a stored name with no
        // matching page also gives null.
        return project.Sources.FirstOrDefault(source =>
            source.Kind == SourceKind.WebPage &&
            source.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Validates and stores a case-insensitive Web page name as the project default.</summary>
    public static bool TrySetDefaultPage(TelsarenProject project, string? pageName, out string? error)
    {
        ArgumentNullException.ThrowIfNull(project);
        error = null;
        if (string.IsNullOrWhiteSpace(pageName))
        {
            error = "A default page name is required.";
            return false;
        }

        // Only Web page sources qualify, matched case-insensitively.
        var page = project.Sources.FirstOrDefault(source =>
            source.Kind == SourceKind.WebPage &&
            source.Name.Equals(pageName, StringComparison.OrdinalIgnoreCase));
        if (page is null)
        {
            error = $"'{pageName}' is not a Web page in this project.";
            return false;
        }

        // The page's own spelling is stored, so "home" saved for a page named "Home" is kept as
        // "Home".
        project.BuildSettings.DefaultWebPage = page.Name;
        return true;
    }

    /// <summary>
    /// Public pass-through so callers outside this class rename handlers with the same rules that
    /// control and component renames use.
    /// </summary>
    public static string RenameHandlerMethods(string pageCode, string oldName, string newName, string controlType) =>
        WebHandlerSource.RenameHandlerMethods(pageCode, oldName, newName, controlType);

    /// <summary>
    /// Decides whether a requested placement may use fit-content height.
    /// </summary>
    static bool ValidFitContentEdit(
        WebPageLayoutDocument document,
        WebControlModel control,
        WebControlPlacement placement)
    {
        // Non-fit-content placements always pass. Fit content requires a single row; a control
        // already in fit-content mode at that breakpoint may keep it, and otherwise the document
        // decides whether the control may switch to it.
        if (placement.HeightMode != WebHeightMode.FitContent) return true;
        if (placement.RowSpan != 1) return false;
        return control.GetPlacement(placement.Breakpoint).HeightMode == WebHeightMode.FitContent ||
            document.CanFitContent(control, placement);
    }

    static WebPageLayoutDocument Parse(string layoutXml)
    {
        // A layout that fails to deserialize surfaces as an InvalidOperationException, so it
        // escapes the error-message paths that catch ArgumentException.
        try { return WebLayoutSerializer.Deserialize(layoutXml); }
        catch (WebLayoutFormatException exception)
        {
            throw new InvalidOperationException(
                "Cannot edit a page whose layout is invalid: " + exception.Message,
                exception);
        }
    }

    static string Serialize(WebPageLayoutDocument document)
    {
        // Overlaps are normalized on every serialization, so each after snapshot is produced from
        // a normalized document.
        WebLayoutCollisionResolver.NormalizeOverlaps(document);
        // Labels outside the fit-content scope fall back to fixed height.
        foreach (var label in document.LabelsOutsideFitContentScope().ToArray())
            foreach (var placement in label.Placements.Where(p => p.HeightMode == WebHeightMode.FitContent).ToArray())
            {
                // The placement is copied, switched to fixed height and written back; the lists
                // are materialized first because SetPlacement changes the collection being read.
                var relaxed = placement;
                relaxed.HeightMode = WebHeightMode.Fixed;
                label.SetPlacement(relaxed);
            }
        return WebLayoutSerializer.Serialize(document);
    }

    /// <summary>Generates the first free name of the form <c>TypeN</c>.</summary>
    static string GenerateUniqueControlName(WebPageLayoutDocument document, string type)
    {
        // Numbering starts at 1 and takes the first free number: with Button1 and Button2 taken,
        // the result is Button3.
        var index = 1;
        string candidate;
        // Each candidate is checked with the document's HasName, so the result is free on the page
        // it came from.
        do candidate = $"{type}{index++}";
        while (document.HasName(candidate));
        return candidate;
    }

    /// <summary>Generates a Web sibling name distinct from existing control and component names.</summary>
    static string GenerateUniquePastedName(WebPageLayoutDocument document, string sourceName) =>
        GenerateUniquePastedName(document
            .ControlsPreOrder()
            .Select(control => control.Name)
            .Concat(document.Components.Select(timer => timer.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase), sourceName);

    /// <summary>
    /// Generates a Web sibling name distinct from declared Page members. Control events use an
    /// <c>Event_Name</c> method prefix, so a lower-numbered clone such as LedDisplayButton1 must
    /// skip an inherited sibling event method such as LedDisplayButton1_Action.
    /// </summary>
    static string GenerateUniquePastedName(
        ISet<string> existingNames,
        string sourceName) =>
        GenerateUniquePastedName(existingNames, sourceName, NoDeclaredMemberNames, []);

    /// <summary>
    /// One shared empty set stands in when declared page members do not need checking.
    /// </summary>
    static readonly IReadOnlySet<string> NoDeclaredMemberNames = new HashSet<string>();

    static string GenerateUniquePastedName(
        ISet<string> existingNames,
        string sourceName,
        IReadOnlySet<string> declaredMemberNames,
        IReadOnlyList<string> handlerEventNames)
    {
        // A candidate is available when it is unused and, for each handler event, Candidate_Event
        // is neither a declared member nor a used name.
        bool IsAvailable(string candidate) =>
            !existingNames.Contains(candidate) &&
            !handlerEventNames.Any(eventName =>
                declaredMemberNames.Contains(candidate + "_" + eventName) ||
                existingNames.Contains(candidate + "_" + eventName));

        // A blank source name falls back to "Control"; otherwise surrounding whitespace is
        // trimmed.
        var trimmed = string.IsNullOrWhiteSpace(sourceName) ? "Control" : sourceName.Trim();
        // The original name is kept when it is already free, such as when pasting into a page that
        // lacks it.
        if (IsAvailable(trimmed)) return trimmed;
        var baseName = trimmed;
        // Trailing digits are stripped to get the base: "Button12" becomes "Button", while an
        // all-digit name such as "123" becomes "Control".
        var end = baseName.Length;
        while (end > 0 && char.IsDigit(baseName[end - 1])) end--;
        if (end == 0) baseName = "Control";
        else if (end < trimmed.Length) baseName = baseName[..end];
        var suffix = 2;
        while (!IsAvailable(baseName + suffix)) suffix++;
        // Suffixes start at 2, so "Header" with "Header" and "Header2" taken becomes "Header3",
        // and "Button1" with "Button2" taken also becomes "Button3".
        return baseName + suffix;
    }

    /// <summary>
    /// Lists event names of the handler blocks whose component name matches, case-insensitively.
    /// </summary>
    static IReadOnlyList<string> HandlerEventsFor(
        IReadOnlyList<ExtractedHandlerBlock>? handlerBlocks,
        string componentName)
    {
        List<string>? eventNames = null;
        foreach (var block in handlerBlocks ?? [])
            if (block.ComponentName.Equals(componentName, StringComparison.OrdinalIgnoreCase))
                (eventNames ??= []).Add(block.EventName);
        // The list is created only when a block matches; otherwise an empty list is returned.
        return eventNames ?? [];
    }

    /// <summary>
    /// Converts an editor value to the descriptor's value kind. String-like kinds treat null as
    /// empty, integer and double use the invariant culture, and list kinds require a matching
    /// sequence, otherwise an ArgumentException is thrown.
    /// </summary>
    static WebLayoutPropertyValue CoercePropertyValue(object? value, WebControlPropertyDescriptor descriptor)
    {
        WebPropertyValue typed = descriptor.ValueKind switch
        {
            WebControlValueKind.String => WebPropertyValue.String(value?.ToString() ?? "", descriptor.MaximumStringLength),
            WebControlValueKind.Boolean => WebPropertyValue.Boolean(CoerceBoolean(value)),
            WebControlValueKind.Integer => WebPropertyValue.Integer(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
            WebControlValueKind.Double => WebPropertyValue.Double(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
            WebControlValueKind.Colour => WebPropertyValue.Colour(value?.ToString() ?? ""),
            WebControlValueKind.Date => WebPropertyValue.Date(value?.ToString() ?? ""),
            WebControlValueKind.Time => WebPropertyValue.Time(value?.ToString() ?? ""),
            WebControlValueKind.Enum => WebPropertyValue.Enum(value?.ToString() ?? "", descriptor.AllowedEnumValues),
            WebControlValueKind.ControlReference => CoerceControlReference(value),
            // Collections are copied so that undo/redo snapshots keep their own arrays.
            WebControlValueKind.StringList when value is IEnumerable<string> rows => WebPropertyValue.StringList(rows.ToArray(), descriptor.AllowsLargeCollection),
            WebControlValueKind.IntegerList when value is IEnumerable<long> numbers => WebPropertyValue.IntegerList(numbers.ToArray()),
            WebControlValueKind.IntegerList when value is IEnumerable<int> numbers => WebPropertyValue.IntegerList(numbers.Select(static item => (long)item).ToArray()),
            _ => throw new ArgumentException($"A {descriptor.ValueKind} value is required for '{descriptor.Name}'.")
        };
        // The typed runtime value is wrapped as a layout property value for storage on the
        // control.
        return WebLayoutPropertyValue.FromRuntime(typed);
    }

    /// <summary>
    /// Booleans pass through, text is parsed case-insensitively, and null is false. Numbers go
    /// through Convert.ToBoolean, so 0 is false and any other number true, while unparsable text
    /// such as "yes" throws FormatException.
    /// </summary>
    static bool CoerceBoolean(object? value) => value switch
    {
        true => true,
        false => false,
        string text when bool.TryParse(text, out var parsed) => parsed,
        null => false,
        _ => Convert.ToBoolean(value, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Null, the empty Guid and blank text all mean no reference; a Guid or parsable Guid text
    /// becomes a reference, and anything else throws.
    /// </summary>
    static WebPropertyValue CoerceControlReference(object? value) =>
        value switch
        {
            null => WebPropertyValue.NoControlReference(),
            Guid guid when guid == Guid.Empty => WebPropertyValue.NoControlReference(),
            Guid guid => WebPropertyValue.ControlReference(guid),
            string text when string.IsNullOrWhiteSpace(text) => WebPropertyValue.NoControlReference(),
            string text when Guid.TryParse(text, out var guid) => WebPropertyValue.ControlReference(guid),
            _ => throw new ArgumentException("A valid control reference GUID is required.")
        };

    /// <summary>
    /// Matches TextField, TextArea and SearchField, ignoring case.
    /// </summary>
    static bool IsBoundedTextControl(string type) =>
        type.Equals("TextField", StringComparison.OrdinalIgnoreCase) ||
        type.Equals("TextArea", StringComparison.OrdinalIgnoreCase) ||
        type.Equals("SearchField", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches RadioButtonGroup, PopupMenu and ListBox, ignoring case.
    /// </summary>
    static bool IsChoiceControl(string type) =>
        type.Equals("RadioButtonGroup", StringComparison.OrdinalIgnoreCase) ||
        type.Equals("PopupMenu", StringComparison.OrdinalIgnoreCase) ||
        type.Equals("ListBox", StringComparison.OrdinalIgnoreCase);

    static bool IsEditableCollectionControl(string type) =>
        // ComboBox rows are stored in its inherited Items collection.
        IsChoiceControl(type) || type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps SelectedRowIndex inside the Rows list: with 2 rows, a stored 4 becomes -1. A valid
    /// index is left unwritten.
    /// </summary>
    static void NormaliseChoiceSelection(WebControlModel control)
    {
        var rowCount = control.GetStringList("Rows").Count;
        var selected = control.GetInteger("SelectedRowIndex");
        var normalized = selected >= 0 && selected < rowCount ? selected : -1;
        if (selected != normalized)
            control.SetProperty(
                "SelectedRowIndex",
                WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(normalized)));
    }

    /// <summary>
    /// The bound that was not edited gives way: setting Minimum to 10 while Maximum is 5 raises
    /// Maximum to 10, and lowering Maximum below Minimum lowers Minimum.
    /// </summary>
    static void NormaliseNumericTextField(WebControlModel control, string changedProperty)
    {
        var minimum = control.GetDouble("Minimum");
        var maximum = control.GetDouble("Maximum");
        if (changedProperty.Equals("Minimum", StringComparison.OrdinalIgnoreCase) && minimum > maximum)
        {
            maximum = minimum;
            control.SetProperty("Maximum", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(maximum)));
        }
        else if (changedProperty.Equals("Maximum", StringComparison.OrdinalIgnoreCase) && maximum < minimum)
        {
            minimum = maximum;
            control.SetProperty("Minimum", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(minimum)));
        }
        // Value is then clamped into the final range and written back even when it did not change.
        var value = WebNumericValueRules.Clamp(control.GetDouble("Value"), minimum, maximum);
        control.SetProperty("Value", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(value)));
    }

    /// <summary>
    /// The range rules receive a flag saying whether Maximum was the edited bound, so they know
    /// which side to keep.
    /// </summary>
    static void NormaliseRangeControl(WebControlModel control, string changedProperty)
    {
        var (value, minimum, maximum) = WebPickerValueRules.NormaliseRange(
            control.GetDouble("Value"),
            control.GetDouble("Minimum"),
            control.GetDouble("Maximum"),
            changedProperty.Equals("Maximum", StringComparison.OrdinalIgnoreCase));
        // Sliders additionally normalize the value against their Increment.
        if (control.Type.Equals("Slider", StringComparison.OrdinalIgnoreCase))
            value = WebPickerValueRules.NormaliseSliderValue(
                value, minimum, maximum, control.GetDouble("Increment"));
        // All three properties are rewritten so the stored range always matches the normalized
        // result.
        control.SetProperty("Minimum", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(minimum)));
        control.SetProperty("Maximum", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(maximum)));
        control.SetProperty("Value", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(value)));
    }

    /// <summary>
    /// The date rules receive whether DisplayDateEnd was the edited bound; selected date, start and
    /// end are then all written back.
    /// </summary>
    static void NormaliseDateTimePicker(WebControlModel control, string changedProperty)
    {
        var (selected, start, end) = WebPickerValueRules.NormaliseDateRange(
            control.GetString("SelectedDate"),
            control.GetString("DisplayDateStart"),
            control.GetString("DisplayDateEnd"),
            changedProperty.Equals("DisplayDateEnd", StringComparison.OrdinalIgnoreCase));
        control.SetProperty("SelectedDate", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Date(selected)));
        control.SetProperty("DisplayDateStart", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Date(start)));
        control.SetProperty("DisplayDateEnd", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Date(end)));
    }

    /// <summary>
    /// The selected time is normalized against the minute increment and seconds setting; the
    /// checked cast throws when the stored increment exceeds the int range.
    /// </summary>
    static void NormaliseTimePicker(WebControlModel control)
    {
        var time = WebPickerValueRules.NormaliseTime(
            control.GetString("SelectedTime"),
            checked((int)control.GetInteger("MinuteIncrement")),
            control.GetBoolean("UseSeconds"));
        control.SetProperty("SelectedTime", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Time(time)));
    }

    /// <summary>
    /// Every control on the page is scanned, so a reference from any surface into the deleted set
    /// is reset to no reference.
    /// </summary>
    static void ClearReferencesTo(WebPageLayoutDocument document, IReadOnlySet<Guid> deletedIds)
    {
        foreach (var control in document.ControlsPreOrder())
            foreach (var property in WebControlDescriptors.Properties(control.Type, true, false)
                         .Where(candidate => candidate.ValueKind == WebControlValueKind.ControlReference))
            {
                if (deletedIds.Contains(control.GetControlReference(property.Name)))
                    control.SetProperty(property.Name,
                        WebLayoutPropertyValue.FromRuntime(WebPropertyValue.NoControlReference()));
            }
    }

    /// <summary>Returns the control and each of its navigation items with their handler-owning names and types.</summary>
    public static IEnumerable<(string Name, string EventName)> NavigationHandlerComponents(WebControlModel control) =>
        new[] { (control.Name, control.Type) }.Concat(
            control.NavigationItemsPreOrder().Select(item => (item.Name, item.Type)));

    /// <summary>
    /// Shared wrapper for navigation edits: it finds the bar, lets the edit mutate the document and
    /// return the page code, then serializes both into one edit.
    /// </summary>
    public static WebLayoutEdit? EditNavigation(
        string code,
        string xml,
        Guid barId,
        Func<WebPageLayoutDocument, WebControlModel, string, string> edit)
    {
        var before = Capture(code, xml);
        var document = Parse(xml);
        // The bar must match both the Id and the exact type "NavigationBar"; otherwise an
        // ArgumentException is thrown.
        var bar = document.ControlsPreOrder().SingleOrDefault(control =>
            control.Id == barId && control.Type == "NavigationBar")
            ?? throw new ArgumentException("The NavigationBar no longer exists.");
        // Exceptions from the edit propagate, and the partly changed document is discarded with
        // them.
        var source = edit(document, bar, code);
        var layout = Serialize(document);
        // No comparison is made, so an edit is returned even when nothing changed.
        return new WebLayoutEdit(before, Capture(source, layout));
    }

    public static WebLayoutEdit? AddNavigationItem(
        string code,
        string xml,
        Guid barId,
        Guid? parentId,
        bool separator,
        bool action = false) =>
        EditNavigation(code, xml, barId, (document, bar, source) =>
    {
        // A null parent adds the item at the top level of the bar.
        var collection = NavigationChildren(bar, parentId);
        var prefix = separator
            ? "NavigationSeparator"
            : action ? "NavigationAction" : "NavigationItem";
        // The bare prefix is tried first, then prefix1, prefix2 and so on, so a second plain item
        // becomes "NavigationItem1".
        var name = prefix;
        // Actions also need Name_Pressed free in the page code, because they own a handler of that
        // name.
        var suffix = 1; while (!NavigationNameAvailable(document, source, name, null, action)) name = prefix + suffix++;
        // Separators get empty text; other items show their generated name.
        collection.Add(new WebNavigationBarItemModel
        {
            Name = name,
            Text = separator ? "" : name,
            IsSeparator = separator,
            IsAction = action
        });
        return source;
    });

    public static WebLayoutEdit? UpdateNavigationItem(
        string code,
        string xml,
        Guid barId,
        Guid id,
        Action<WebNavigationBarItemModel> change) =>
        EditNavigation(code, xml, barId, (document, bar, source) =>
    {
        // A missing item throws, which aborts the whole edit.
        var item = NavigationItem(bar, id);
        var oldName = item.Name;
        // The caller's change is applied first and validated afterward.
        change(item);
        if (item.Name != oldName)
        {
            // The old name is passed so an action's own existing Name_Pressed handler is not
            // counted as a conflict. A conflicting name throws and discards the edit.
            if (!NavigationNameAvailable(document, source, item.Name, item.Id, item.IsAction, oldName))
                throw new ArgumentException($"'{item.Name}' conflicts with an existing page member.");
            // Actions own a Name_Pressed handler, which is renamed with the action.
            if (item.IsAction)
                source = WebHandlerSource.RenameHandlerMethods(source, oldName, item.Name, item.Type);
        }
        // A selection is cleared when the item becomes an action, or a container with children but
        // no URL, since such items are not kept as the initial selection.
        if (bar.SelectedNavigationItemId == item.Id &&
            (item.IsAction || (item.URL.Length == 0 && item.Children.Count > 0)))
            bar.SelectedNavigationItemId = null;
        return source;
    });

    public static WebLayoutEdit? MoveNavigationItem(
        string code,
        string xml,
        Guid barId,
        Guid id,
        Guid? parentId,
        int index) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
    {
        var item = NavigationItem(bar, id);
        // An item cannot be moved into its own subtree, since that would detach it from the bar.
        if (parentId is { } parent &&
            item.SelfAndDescendants().Any(descendant => descendant.Id == parent))
            throw new ArgumentException("A navigation item cannot move beneath itself or its descendants.");
        // The source collection is found before removal, while the item is still in it.
        var previousCollection = NavigationParentCollection(bar, id);
        var destination = NavigationChildren(bar, parentId);
        // Removal happens before the index check, so the index is a position in the destination
        // without the moved item; moving within a list of 3 accepts indexes 0 through 2.
        previousCollection.Remove(item);
        if (index < 0 || index > destination.Count)
            throw new ArgumentException("Invalid navigation destination index.");
        // Items moved under a parent get Automatic placement; top-level moves keep their
        // placement.
        if (parentId is not null) item.Placement = WebNavigationBarItemPlacement.Automatic;
        destination.Insert(index, item);
        // After the move, a selected item that is now a container without a URL loses the
        // selection.
        if (bar.SelectedNavigationItemId is { } selected)
        {
            var selectedItem = NavigationItem(bar, selected);
            if (selectedItem.URL.Length == 0 && selectedItem.Children.Count > 0) bar.SelectedNavigationItemId = null;
        }
        return source;
    });

    public static WebLayoutEdit? DeleteNavigationItem(string code, string xml, Guid barId, Guid id) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
    {
        var item = NavigationItem(bar, id);
        // The subtree is collected before removal so every removed node's handlers can be found.
        var removed = item.SelfAndDescendants().ToArray();
        // The item is removed from whichever collection holds it, top level or a parent's
        // children.
        NavigationParentCollection(bar, id).Remove(item);
        // A selection pointing into the deleted subtree would leave an unloadable document.
        if (removed.Any(node => node.Id == bar.SelectedNavigationItemId))
            bar.SelectedNavigationItemId = null;
        // Remove every event method owned by the deleted navigation node(s).
        return WebHandlerSource.RemoveHandlerMethods(
            source,
            removed.Select(node => (node.Name, node.Type)).ToArray());
    });

    /// <summary>Changes only the preview/runtime initial selection.</summary>
    public static WebLayoutEdit? SelectNavigationItem(
        string code,
        string xml,
        Guid barId,
        Guid? id) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
        {
            // The Id is stored as given; null clears the initial selection.
            bar.SelectedNavigationItemId = id;
            return source;
        });

    /// <summary>Creates the exact Action Pressed method consumed by the Web VM.</summary>
    public static WebLayoutEdit? CreateNavigationActionHandler(
        string code,
        string xml,
        Guid barId,
        Guid id) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
        {
            var item = NavigationItem(bar, id);
            // Only action items own a Pressed handler; other items throw.
            if (!item.IsAction) throw new ArgumentException("Only navigation actions have a Pressed handler.");
            var method = item.Name + "_Pressed";
            // An existing handler is left as it is, and the unchanged code is returned.
            if (WebHandlerSource.DeclaredMethodNames(source).Contains(method)) return source;
            // An empty Sub block for the handler is pasted with the item mapped to its own name.
            return WebHandlerSource.PasteHandlerMethods(
                source,
                [(item.Name, item.Name)],
                [new ExtractedHandlerBlock(item.Name, "Pressed", method, 0, $"Sub {method}()\nEnd Sub")]);
        });

    /// <summary>
    /// Throws when any navigation item's name matches a member inherited by the page, walking the
    /// inheritance chain through page code and layouts.
    /// </summary>
    public static void ValidateNavigationInheritedMembers(
        string code,
        string xml,
        IEnumerable<SourceFile> sources)
    {
        var items = Parse(xml).ControlsPreOrder().SelectMany(control => control.NavigationItemsPreOrder()).ToArray();
        // A layout without navigation items needs no inheritance walk.
        if (items.Length == 0) return;
        var parser = new SourceMemberParser();
        var codeFiles = sources.ToArray();
        var inherited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var baseName = parser.Parse(code)?.InheritsClause;
        // The visited set stops a cyclic inheritance chain, and a base type found in the standard
        // Web catalog ends the walk.
        while (baseName is not null && visited.Add(baseName))
        {
            if (Telsaren.StdLib.StdLibMetadata.WebCatalog.ContainsType(baseName)) break;
            // A base is found by source name first, then by the type name its code declares.
            var file = codeFiles.FirstOrDefault(source => source.Name.Equals(baseName, StringComparison.OrdinalIgnoreCase))
                ?? codeFiles.FirstOrDefault(source => parser.Parse(source.Code)?.TypeName.Equals(baseName, StringComparison.OrdinalIgnoreCase) == true);
            var parsed = file is null ? null : parser.Parse(file.Code);
            // An unreadable or unknown base ends the walk with whatever members were collected.
            if (parsed is null) break;
            inherited.UnionWith(parsed.Members.Select(member => member.Name));
            // A base Web page also contributes the names of its controls and their navigation
            // items.
            if (file is { Kind: SourceKind.WebPage, Layout: { } inheritedXml })
                inherited.UnionWith(Parse(inheritedXml).ControlsPreOrder()
                    .SelectMany(NavigationHandlerComponents).Select(member => member.Name));
            baseName = parsed.InheritsClause;
        }
        // The first conflicting item throws; later items are not checked.
        foreach (var item in items)
            if (inherited.Contains(item.Name))
                throw new ArgumentException($"Navigation item '{item.Name}' conflicts with an inherited page member.");
    }

    /// <summary>
    /// Searches the bar's items in pre-order and throws when the Id is missing.
    /// </summary>
    static WebNavigationBarItemModel NavigationItem(WebControlModel bar, Guid id) =>
        bar.NavigationItemsPreOrder().SingleOrDefault(item => item.Id == id) ??
        throw new ArgumentException("The navigation item no longer exists.");

    /// <summary>
    /// A null Id means the bar's top-level list; otherwise the identified item's children.
    /// </summary>
    static List<WebNavigationBarItemModel> NavigationChildren(WebControlModel bar, Guid? id) =>
        id is { } itemId ? NavigationItem(bar, itemId).Children : bar.NavigationItems;

    /// <summary>
    /// Returns the top-level list when the item sits there, otherwise the children list of its
    /// parent; First throws when no parent holds it.
    /// </summary>
    static List<WebNavigationBarItemModel> NavigationParentCollection(WebControlModel bar, Guid id)
    {
        if (bar.NavigationItems.Any(item => item.Id == id)) return bar.NavigationItems;
        return bar.NavigationItemsPreOrder().First(item => item.Children.Any(child => child.Id == id)).Children;
    }

    /// <summary>
    /// A navigation name must pass the naming rules and be unused by controls, components, other
    /// navigation items (the excluded Id is ignored) and WebPage library members.
    /// </summary>
    static bool NavigationNameAvailable(
        WebPageLayoutDocument document,
        string code,
        string name,
        Guid? excluding,
        bool action = false,
        string? oldName = null)
    {
        if (!WebNavigationBarValidation.IsName(name, false)) return false;
        if (document.ControlsPreOrder().Any(control => control.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
            document.Components.Any(component => component.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
            document.ControlsPreOrder().SelectMany(control => control.NavigationItemsPreOrder())
                .Any(item => item.Id != excluding && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
            Telsaren.StdLib.StdLibMetadata.WebCatalog.GetMember("WebPage", name) is not null) return false;

        // Page code members also block a name; code the parser cannot read contributes no members.
        var file = new SourceMemberParser().Parse(code);
        var declared = file?.Members.Select(member => member.Name).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        // When renaming an action, its own old Name_Pressed handler is ignored. Renaming action
        // Save to Open then needs Open and Open_Pressed free, while Save_Pressed is not counted.
        if (action && oldName is not null) declared.Remove(oldName + "_Pressed");
        return !declared.Contains(name) && (!action || !declared.Contains(name + "_Pressed"));
    }
}
