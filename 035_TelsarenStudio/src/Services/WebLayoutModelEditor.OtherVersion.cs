using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Applies bounded, reversible edits to the visual Web layout model. Every
/// operation parses a complete snapshot first, so malformed XML cannot be half
/// modified or persisted by Studio.
/// </summary>
public static class WebLayoutModelEditor
{
    /// <summary>
    /// Shared empty set passed as the declared member names when nothing in the page code needs to
    /// be avoided, so a generated pasted name then only has to avoid existing layout names.
    /// </summary>
    private static readonly IReadOnlySet<string> NoDeclaredMemberNames = new HashSet<string>();

    /// <summary>
    /// A null page code or layout becomes an empty string, so every snapshot holds two non-null
    /// strings.
    /// </summary>
    public static WebLayoutSnapshot Capture(string pageCode, string layoutXml) =>
        new(pageCode ?? "", layoutXml ?? "");

    /// <summary>
    /// Locks or unlocks the given controls in the designer. Atomic: a control
    /// id that does not exist on the page fails the whole batch.
    /// </summary>
    public static WebLayoutEdit? SetDesignerLocks(string pageCode, string layoutXml, IReadOnlyCollection<Guid> controlIds, bool locked, bool mouseDragOnly)
    {
        // Before is taken from the caller's unmodified text, while After below comes from
        // re-serializing the parsed document.
        var before = Capture(pageCode, layoutXml);
        var document = Parse(layoutXml);
        // Only controls whose Id appears in controlIds are collected, in document pre-order.
        var targets = document.ControlsPreOrder().Where(control => controlIds.Contains(control.Id)).ToArray();
        // A missing id shows up as a count mismatch: with ids {A, B, B} the distinct count is 2,
        // so both A and B must be found; if only A exists, 1 differs from 2 and the whole batch is
        // refused before anything changes.
        if (targets.Length == 0 || targets.Length != controlIds.Distinct().Count())
        {
            return null;
        }

        foreach (var control in targets)
        {
            // mouseDragOnly selects which of the two lock flags is written; the other flag keeps
            // its stored value.
            if (mouseDragOnly)
            {
                control.IsMouseDragLocked = locked;
            }
            else
            {
                control.IsLocked = locked;
            }
        }

        // After passes through Serialize, which also normalises overlaps, so it is compared with
        // Before to decide whether any edit is returned.
        var after = Capture(pageCode, Serialize(document));
        return before == after ? null : new WebLayoutEdit(before, after);
    }

    /// <summary>
    /// Assigns explicit tab-order positions. Atomic: an unknown control id, or
    /// a negative index, fails the whole batch. Only the TabIndex field changes.
    /// </summary>
    public static WebLayoutEdit? SetTabIndexes(string pageCode, string layoutXml, IReadOnlyDictionary<Guid, int> indexes)
    {
        var before = Capture(pageCode, layoutXml);
        var document = Parse(layoutXml);
        // Controls are keyed by Id so each requested entry can be looked up directly.
        var controls = document.ControlsPreOrder().ToDictionary(control => control.Id);
        // Every entry is validated before any write: an empty map, any negative index or any
        // unknown id returns null, so {A: 0, B: -1} leaves A unchanged as well.
        if (indexes.Count == 0 || indexes.Any(pair => pair.Value < 0 || !controls.ContainsKey(pair.Key)))
        {
            return null;
        }

        foreach (var (id, index) in indexes)
        {
            // Each index is stored as the integer TabIndex property; no other property of the
            // control is written here.
            controls[id].SetProperty("TabIndex", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(index)));
        }

        var after = Capture(pageCode, Serialize(document));
        return before == after ? null : new WebLayoutEdit(before, after);
    }

    public static WebLayoutEdit AddControl(string pageCode, string layoutXml, string type) =>
        AddControlToSurface(pageCode, layoutXml, type, null);

    public static WebLayoutEdit AddControlToSurface(string pageCode, string layoutXml, string type, Guid? surfaceSlotId, string? instanceClass = null)
    {
        var before = Capture(pageCode, layoutXml);
        // Parses before.LayoutXml, the null-normalised text, rather than the raw argument.
        var document = Parse(before.LayoutXml);
        // AddControl passes null for the slot id; an unknown slot id throws ArgumentException here
        // rather than returning null as the AddControlAt paths do.
        var surface = document.FindSurface(surfaceSlotId)
            ?? throw new ArgumentException("The target Web layout surface does not exist.", nameof(surfaceSlotId));
        // The canonical type returned here, not the caller's spelling, is stored in Type, used for
        // the name fallback and compared with "ContainerControl"; a null result throws.
        var canonicalType = WebControlContracts.CanonicalType(type)
            ?? throw new ArgumentException($"Unknown web control type '{type}'.", nameof(type));
        // Name the instance after the class the developer picked, falling back
        // to the intrinsic type — e.g. adding a StarBar yields "StarBar1".
        var name = GenerateUniqueControlName(
            document,
            instanceClass?.Split('.')[^1] ?? canonicalType);
        // InstanceClass keeps the full, possibly dotted class name; only name generation uses its
        // last segment, so "Shop.Widgets.StarBar" gives the stem "StarBar".
        var control = new WebControlModel { Type = canonicalType, InstanceClass = instanceClass, Name = name };
        control.InitialiseDefaults();
        // A ContainerControl gets no default slots.
        if (canonicalType != "ContainerControl")
        {
            control.InitialiseDefaultSlots();
        }

        foreach (var breakpoint in document.AuthoredBreakpoints)
        {
            // The new control goes below everything already on the surface at this breakpoint: the
            // row is the largest Row + RowSpan among existing controls, so controls at row 0 span
            // 2 and row 3 span 1 give row 4, and an empty surface gives row 0. The new control is
            // not in surface.Controls yet, so it does not count itself.
            var row = surface.Controls.Count == 0 ? 0 : surface.Controls.Max(c => c.GetPlacement(breakpoint).Row + c.GetPlacement(breakpoint).RowSpan);
            // Column is 0 and both spans come from the descriptor's default placement for the
            // canonical type, looked up by the breakpoint's ToString name.
            control.SetPlacement(new WebControlPlacement(breakpoint, row, 0, WebControlDescriptors.Placement(canonicalType, breakpoint.ToString()).ColumnSpan, WebControlDescriptors.Placement(canonicalType, breakpoint.ToString()).RowSpan));
        }

        // The control joins the surface only after each authored breakpoint has a placement;
        // breakpoints outside AuthoredBreakpoints get none here.
        surface.Controls.Add(control);
        // No equality check is made, so an add returns an edit whenever it gets this far.
        return new WebLayoutEdit(before, Capture(pageCode, Serialize(document)));
    }

    public static WebLayoutEdit? RenameControl(string pageCode, string layoutXml, string oldName, string newName, out string? error)
    {
        // error is cleared first so every return path, success included, leaves it defined.
        error = null;
        var before = Capture(pageCode, layoutXml);
        // Checks run before parsing and in this order: blank names, an unchanged name, then
        // identifier syntax of newName; each failure returns null with its own message.
        if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
        {
            error = "A control name is required.";
            return null;
        }
        // Ordinal comparison, so a case-only change such as "okButton" to "OKButton" passes and is
        // treated as a real rename.
        if (oldName.Equals(newName, StringComparison.Ordinal))
        {
            error = "The new control name must differ from the old name.";
            return null;
        }
        if (!TelsarenIdentifierNameRules.IsValid(newName))
        {
            error = $"'{newName}' is not a valid Telsaren identifier.";
            return null;
        }

        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(oldName);
        if (control is null)
        {
            error = $"No control named '{oldName}' exists on this page.";
            return null;
        }
        // The clash check is skipped when the two names differ only in case; otherwise HasName
        // must report newName as unused in the document.
        if (!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) && document.HasName(newName))
        {
            error = $"A control named '{newName}' already exists.";
            return null;
        }

        control.Name = newName;
        // The layout is serialized before the code-behind is rewritten, and both results are
        // captured together so one undo restores both.
        var layout = Serialize(document);
        // Rename the matching code-behind handlers and their routes in the same
        // operation, so the page never points at a handler that no longer exists.
        var renamedCode = RenameHandlerMethods(before.PageCode, oldName, newName, control.Type);
        return new WebLayoutEdit(before, Capture(renamedCode, layout));
    }

    public static WebLayoutEdit? DeleteControl(string pageCode, string layoutXml, string name, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(name);
        if (control is null)
        {
            error = $"No control named '{name}' exists on this page.";
            return null;
        }

        // The subtree list is taken while the control is still attached; it holds the control
        // first, then every nested child reached through its slots.
        var deletedControls = SubtreeControls(control).ToList();
        // Only the top-level control is detached from its surface; its descendants stay attached
        // to it and leave the document with it.
        document.FindContainingSurface(control.Id).Controls.Remove(control);
        // Ids are read from the detached subtree, which still holds its children, so references
        // into any part of the removed tree are found.
        var deletedIds = SubtreeControls(control).Select(candidate => candidate.Id).ToHashSet();
        // Remaining controls whose ControlReference properties point at a deleted id are reset to
        // an unset reference, so no stored Guid names a control that is gone.
        ClearReferencesTo(document, deletedIds);

        // Remove every handler method bound to the deleted component, and drop
        // its routes with the methods, as one operation.
        var updatedCode = WebHandlerSource.RemoveHandlerMethods(
            before.PageCode,
            deletedControls.SelectMany(NavigationHandlerComponents).ToList());
        // Code and layout are captured together, so undoing the delete restores the removed
        // handlers along with the controls.
        return new WebLayoutEdit(before, Capture(updatedCode, Serialize(document)));
    }

    public static WebLayoutEdit AddTimer(string pageCode, string layoutXml) =>
        AddComponent(pageCode, layoutXml, "Timer");

    // One mutation for every non-control component (Timer and AudioPlayer).
    public static WebLayoutEdit AddComponent(string pageCode, string layoutXml, string type)
    {
        // Only these two exact, case-sensitive names are accepted; any other type throws instead
        // of returning null.
        if (type != "Timer" && type != "AudioPlayer")
        {
            throw new ArgumentException("Unknown component type.", nameof(type));
        }

        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Components share the control naming scheme, so the first Timer is "Timer1" unless
        // HasName reports that name as taken.
        document.Components.Add(new WebComponentModel { Name = GenerateUniqueControlName(document, type), Type = type });
        return new WebLayoutEdit(before, Capture(pageCode, Serialize(document)));
    }

    public static WebLayoutEdit? DeleteComponent(string pageCode, string layoutXml, string name, out string? error)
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

        document.Components.Remove(component);
        // Handlers are removed for the component's name and type as a one-item list, the same
        // shape DeleteControl builds for a control and its navigation items.
        var updatedCode = WebHandlerSource.RemoveHandlerMethods(before.PageCode, [(component.Name, component.Type)]);
        return new WebLayoutEdit(before, Capture(updatedCode, Serialize(document)));
    }

    public static WebLayoutEdit? RenameComponent(string pageCode, string layoutXml, string oldName, string newName, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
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
        var component = document.FindComponentByName(oldName);
        if (component is null)
        {
            error = $"No component named '{oldName}' exists on this page.";
            return null;
        }
        // As in RenameControl, a case-only rename skips the clash check.
        if (!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) && document.HasName(newName))
        {
            error = $"A control or timer named '{newName}' already exists.";
            return null;
        }

        // Mirrors RenameControl: the matching code-behind handlers and their
        // routes are renamed together with the component.
        component.Name = newName;
        var layout = Serialize(document);
        // The component's Type is passed so the handler rename works on the same terms as for a
        // control.
        var renamedCode = RenameHandlerMethods(before.PageCode, oldName, newName, component.Type);
        return new WebLayoutEdit(before, Capture(renamedCode, layout));
    }

    /// <summary>
    /// Sets one editable property on a non-control component — a Timer's
    /// Interval/StartsAutomatically, or an AudioPlayer's Volume/Loop/ResourceName.
    /// The type is checked before the name: a mismatched request fails with a
    /// message that names the component type.
    /// </summary>
    public static WebLayoutEdit? SetComponentProperty(string pageCode, string layoutXml, string name, string propertyName, object? value, out string? error)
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

        // AudioPlayer property names are matched case-sensitively, unlike the Timer names below,
        // which ignore case.
        if (component.IsAudioPlayer)
        {
            if (propertyName == "Volume")
            {
                // The value is turned into invariant text and parsed back, so a double 0.5, an int
                // 1 or the string "0.75" are accepted; "NaN", infinities and anything outside 0 to
                // 1, such as 1.5, are refused.
                if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var volume) || !double.IsFinite(volume) || volume < 0 || volume > 1)
                {
                    error = "Volume must be between zero and one.";
                    return null;
                }
                // No clamping: an out-of-range value is rejected above.
                component.Volume = volume;
            }
            else if (propertyName == "Loop")
            {
                // Loop goes through CoerceBoolean, so a string such as "yes" throws
                // FormatException rather than returning an error.
                component.Loop = CoerceBoolean(value);
            }
            else if (propertyName == "ResourceName")
            {
                // Convert.ToString on null gives an empty string, so a null value clears the
                // resource name.
                var resourceName = Convert.ToString(value) ?? "";
                // Names over 256 characters or holding any control character, such as a newline or
                // tab, are refused; an empty name is allowed.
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
            // Every component that is not an AudioPlayer is handled as a Timer. The interval must
            // parse as a whole number: "1500" passes, "1.5" and "abc" fail.
            if (!long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var requested))
            {
                error = "The Timer interval must be a whole number of milliseconds.";
                return null;
            }

            // Parsing into long first lets huge inputs be clamped instead of refused: 0 or -20
            // become 1, and 5000000000 becomes int.MaxValue (2147483647).
            component.IntervalMilliseconds = Math.Clamp(requested, 1L, int.MaxValue);
        }
        else if (propertyName.Equals("StartsAutomatically", StringComparison.OrdinalIgnoreCase))
        {
            // StartsAutomatically uses the same boolean coercion as Loop.
            component.StartsAutomatically = CoerceBoolean(value);
        }
        else
        {
            error = $"Timer has no editable property '{propertyName}'.";
            return null;
        }

        // Property edits never touch the page code; only the layout differs between Before and
        // After.
        return new WebLayoutEdit(before, Capture(pageCode, Serialize(document)));
    }

    // Pasting components is atomic: the whole clipboard group is inserted or
    // none of it is.
    public static WebLayoutEdit? PasteComponents(string pageCode, string layoutXml, IReadOnlyList<WebComponentModel> clipboard, out List<string> addedNames, out string? error, IReadOnlyList<ExtractedHandlerBlock>? handlerBlocks = null)
    {
        error = null;
        addedNames = [];
        // A null or empty clipboard is reported before anything is parsed.
        if (clipboard is null || clipboard.Count == 0)
        {
            error = "The web designer clipboard is empty.";
            return null;
        }

        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Names a pasted component must avoid: every control, every navigation item of every
        // control and every existing component, compared without regard to case.
        var usedNames = document.ControlsPreOrder()
            .SelectMany(control => NavigationHandlerComponents(control).Select(item => item.Name))
            .Concat(document.Components.Select(component => component.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Declared member names only matter when handlers come along with the
        // paste: a pasted name must leave its handler names free.
        IReadOnlySet<string> declaredMemberNames = handlerBlocks is { Count: > 0 }
            ? WebHandlerSource.DeclaredMethodNames(before.PageCode)
            : NoDeclaredMemberNames;
        // The limit counts players already on the page plus every player in the clipboard: 14
        // existing and 3 pasted give 17, and the whole paste is refused.
        var playerCount = document.Components.Count(component => component.IsAudioPlayer)
            + clipboard.Count(component => component.IsAudioPlayer);
        if (playerCount > 16)
        {
            error = "A page supports at most 16 AudioPlayers.";
            return null;
        }

        // Each source's handlers are brought along and re-pointed to the
        // pasted component's new name.
        var renames = new List<(string Source, string Target)>();
        foreach (var source in clipboard)
        {
            // The clone gets a new Id so it never shares a document Guid with its source.
            var clone = source.DeepClone();
            clone.Id = Guid.NewGuid();
            // handlerBlocks may be null here; HandlerEventsFor treats null as an empty list, so no
            // handler event names are reserved then.
            clone.Name = GenerateUniquePastedName(
                usedNames,
                source.Name,
                declaredMemberNames,
                HandlerEventsFor(handlerBlocks!, source.Name));
            // Each accepted name is added at once, so two clipboard entries both named "Timer1"
            // get different names, such as "Timer2" and "Timer3" when "Timer1" is taken.
            usedNames.Add(clone.Name);
            document.Components.Add(clone);
            addedNames.Add(clone.Name);
            // Source-to-target name pairs tell PasteHandlerMethods how to re-point the copied
            // handler blocks.
            renames.Add((source.Name, clone.Name));
        }

        // A null handlerBlocks becomes an empty list, so the page code passes through
        // PasteHandlerMethods in either case.
        var updatedCode = WebHandlerSource.PasteHandlerMethods(before.PageCode, renames, handlerBlocks ?? []);
        return new WebLayoutEdit(before, Capture(updatedCode, Serialize(document)));
    }

    public static WebLayoutEdit? SetPlacement(string pageCode, string layoutXml, string controlName, WebBreakpoint breakpoint, WebControlPlacement requested, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // ExtraWide is customised before validation; if a later check fails the parsed document is
        // dropped, so this has no lasting effect.
        if (breakpoint == WebBreakpoint.ExtraWide) document.CustomiseExtraWide();

        var control = document.FindControlByName(controlName);
        if (control is null)
        {
            error = $"No control named '{controlName}' exists on this page.";
            return null;
        }

        // The grid width for this breakpoint bounds the column and span checks below.
        int columns = WebBreakpointInfo.ColumnCount(breakpoint);
        // IsLocked blocks placement changes here; IsMouseDragLocked is not checked.
        if (control.IsLocked)
        {
            error = $"Control '{controlName}' is locked in the designer.";
            return null;
        }
        if (requested.Column < 0 || requested.Row < 0)
        {
            error = "Row and column must be zero-based non-negative values.";
            return null;
        }
        // Enum.IsDefined refuses HeightMode values cast from integers outside the declared
        // members.
        if (requested.RowSpan < 1 || !Enum.IsDefined(requested.HeightMode))
        {
            error = "Row span must be at least 1 and height mode must be Fixed or FillRemaining.";
            return null;
        }
        // The span must fit inside the grid from its start column: with 12 columns, Column 10 with
        // ColumnSpan 3 ends at 13 and is refused, while Column 9 with span 3 is accepted.
        if (requested.ColumnSpan < 1 || requested.ColumnSpan > columns || requested.Column + requested.ColumnSpan > columns)
        {
            error = $"Column span must be between 1 and {columns} and must not exceed the {breakpoint} grid width.";
            return null;
        }

        // The control was found by name, so its containing surface is expected to exist.
        var surface = document.FindContainingSurface(control.Id)!;
        // Placements of every other control on the same surface, at all breakpoints, are the
        // obstacles; the moved control's own placements are left out so it never collides with
        // itself.
        var fixedPlacements = surface.Controls
            .Where(candidate => !ReferenceEquals(candidate, control))
            .SelectMany(candidate => candidate.Placements).ToArray();
        // A surface without an owner passes no row limit; inside a slot, the owner's type and its
        // row span at this breakpoint give the row capacity handed to the resolver.
        int? expectedSpan = surface.Owner is null
            ? null
            : WebSlotGeometry.RowCapacity(surface.Owner.Type, surface.Owner.GetPlacement(breakpoint).RowSpan);
        // The requested placement is forced onto the edited breakpoint, then moved down to the
        // next free row if it would overlap.
        var resolved = WebLayoutCollisionResolver.MoveToNextFreeRow(
            requested with { Breakpoint = breakpoint }, fixedPlacements, expectedSpan);
        control.SetPlacement(resolved);
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>Clears explicit colour overrides from every targeted descriptor-declared
    /// colour property, allowing each control to reveal its runtime default.</summary>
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
        // Ids are deduplicated, then looked up one by one; an id that matches no control gives a
        // null entry, kept so the check below refuses the batch.
        var targets = controlIds.Distinct()
            .Select(id => document.ControlsPreOrder().FirstOrDefault(c => c.Id == id))
            .ToArray();
        // Every target must exist and declare propertyName as a layout property edited as a
        // colour; a single failure refuses all of them.
        if (targets.Length == 0 || targets.Any(c => c is null ||
            WebControlDescriptors.Property(c.Type, propertyName) is not { IsLayoutProperty: true, EditorKind: WebControlPropertyEditorKind.Colour }))
        {
            error = "Every target must exist and declare the editable colour property.";
            return null;
        }

        // When no target holds an explicit value there is nothing to clear, and null is returned
        // without an error.
        if (targets.All(c => !c!.HasExplicitProperty(propertyName)))
        {
            return null;
        }

        foreach (var control in targets)
        {
            // Targets that already lack an explicit value are still passed to ResetColourProperty.
            control!.ResetColourProperty(propertyName);
        }

        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    public static WebLayoutEdit? SetChoiceRows(string pageCode, string layoutXml, string controlName,
        IReadOnlyList<string> rows, long selectedRowIndex, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(controlName);
        if (control is null)
        {
            error = $"No control named '{controlName}' exists on this page.";
            return null;
        }
        if (!IsEditableCollectionControl(control.Type))
        {
            error = $"The control '{controlName}' does not have editable rows.";
            return null;
        }

        try
        {
            // ComboBox keeps its choices in "Items"; the other editable collection controls use
            // "Rows".
            var listName = control.Type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase)
                ? "Items"
                : "Rows";
            var descriptor = WebControlDescriptors.Property(control.Type, listName);
            // The descriptor's AllowsLargeCollection flag is passed to StringList; an
            // ArgumentException thrown while building or storing the list is reported through
            // error below.
            var value = WebLayoutPropertyValue.FromRuntime(WebPropertyValue.StringList(rows, descriptor.AllowsLargeCollection));
            // An out-of-range selection becomes -1: with 3 rows, 5 or -7 give -1, while 2 is kept.
            var selectedIndex = selectedRowIndex >= 0 && selectedRowIndex < rows.Count ? selectedRowIndex : -1;
            control.SetProperty(listName, value);
            // ComboBox gets no SelectedRowIndex, so selectedRowIndex is ignored for it.
            if (!control.Type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase))
            {
                control.SetProperty("SelectedRowIndex", WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(selectedIndex)));
            }
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return null;
        }

        var serialized = Serialize(document);
        // Compared as text with the caller's layout: when the re-serialized document equals the
        // input exactly, null is returned.
        return string.Equals(serialized, before.LayoutXml, StringComparison.Ordinal) ? null : new WebLayoutEdit(before, Capture(before.PageCode, serialized));
    }

    public static WebLayoutEdit? SetListBoxColumns(string pageCode, string layoutXml, string controlName,
        long columnCount, long frozenColumnCount, string columnWidths, string initialColumns,
        string columnTextAlignments, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(controlName);
        if (control is null)
        {
            error = $"No control named '{controlName}' exists on this page.";
            return null;
        }
        if (!control.Type.Equals("ListBox", StringComparison.OrdinalIgnoreCase))
        {
            error = $"The control '{controlName}' does not have a ListBox column schema.";
            return null;
        }

        try
        {
            // A negative count or one above Array.MaxLength is refused up front; the catch below
            // turns the exception into error.
            if (columnCount < 0 || columnCount > Array.MaxLength)
            {
                throw new ArgumentOutOfRangeException(nameof(columnCount), "The ListBox column schema exceeds the runtime allocation range.");
            }

            // Apply the schema as one validated document snapshot.
            var frozen = Math.Clamp(frozenColumnCount, 0, columnCount);
            // Frozen columns were clamped into 0 to columnCount: with 4 columns, 7 becomes 4 and
            // -1 becomes 0. Properties are written in this order; if a later Set throws, the
            // earlier writes live only in this parsed copy, which is dropped.
            Set("ColumnCount", columnCount);
            Set("FrozenColumnCount", frozen);
            Set("ColumnWidths", columnWidths);
            Set("InitialColumns", initialColumns);
            Set("ColumnTextAlignments", columnTextAlignments);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            // ArgumentOutOfRangeException derives from ArgumentException, so the range check lands
            // here along with conversion failures from CoercePropertyValue.
            error = ex.Message;
            return null;
        }

        var serialized = Serialize(document);
        return string.Equals(serialized, before.LayoutXml, StringComparison.Ordinal) ? null : new WebLayoutEdit(before, Capture(before.PageCode, serialized));

        void Set(string propertyName, object value)
        {
            // Each property is coerced by its own descriptor's value kind, so the same object
            // argument may become text, a number or a list depending on that descriptor.
            var descriptor = WebControlDescriptors.Property(control.Type, propertyName);
            control.SetProperty(propertyName, CoercePropertyValue(value, descriptor));
        }
    }

    public static WebLayoutEdit? AddTab(string pageCode, string layoutXml, string controlName,
        out Guid? addedSlotId, out string? error)
    {
        addedSlotId = null;
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // RequireTabPanel fills error when the control is missing or is not a TabPanel.
        var panel = RequireTabPanel(document, controlName, out error);
        if (panel is null)
        {
            return null;
        }

        var descriptor = WebControlContracts.Descriptor(panel.Type);
        // MaximumSlotCount comes from the panel's contract descriptor, and the count check runs
        // before anything is added.
        if (panel.Slots.Count >= descriptor.MaximumSlotCount)
        {
            error = $"A TabPanel may contain at most {descriptor.MaximumSlotCount} tabs.";
            return null;
        }

        // The new tab is appended, so its index is the old count: a panel with tabs 0 and 1 gets
        // index 2, the default slot name for 2 and the caption "Tab 2".
        int index = panel.Slots.Count;
        var slot = new WebControlSlotModel
        {
            Name = descriptor.DefaultSlotName(index),
            Caption = $"Tab {index}"
        };
        panel.Slots.Add(slot);
        // The new tab becomes the selected one.
        panel.SetProperty("SelectedTabIndex",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(index)));
        // slot.Id is read after the slot has joined the panel and reported to the caller.
        addedSlotId = slot.Id;
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>Appends a PagePanel page, mirroring <see cref="AddTab"/> for the
    /// panel whose pages are distinguished by index rather than caption text.</summary>
    public static WebLayoutEdit? AddPage(string pageCode, string layoutXml, string controlName,
        out Guid? addedSlotId, out string? error)
    {
        addedSlotId = null;
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var panel = RequirePagePanel(document, controlName, out error);
        if (panel is null)
        {
            return null;
        }

        var descriptor = WebControlContracts.Descriptor(panel.Type);
        if (panel.Slots.Count >= descriptor.MaximumSlotCount)
        {
            error = $"A PagePanel may contain at most {descriptor.MaximumSlotCount} pages.";
            return null;
        }

        // Pages use the same append rule as tabs but get an empty caption.
        int index = panel.Slots.Count;
        var slot = new WebControlSlotModel
        {
            Name = descriptor.DefaultSlotName(index),
            Caption = ""
        };
        panel.Slots.Add(slot);
        // The new page becomes the selected one.
        panel.SetProperty("SelectedPanelIndex",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(index)));
        addedSlotId = slot.Id;
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    public static WebLayoutEdit? SelectSlotsForSurface(string pageCode, string layoutXml, Guid? surfaceSlotId,
        out IReadOnlyList<Guid> changedOwnerIds, out string? error)
    {
        // Outputs are set first so early returns leave them defined as an empty list and null.
        changedOwnerIds = Array.Empty<Guid>();
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // An empty path means the slot id was not found in the document.
        var path = document.SurfacePath(surfaceSlotId);
        if (path.Count == 0)
        {
            error = "The target layout surface does not exist.";
            return null;
        }

        var changed = new List<Guid>();
        // The first path entry is skipped, and each remaining entry's Owner is used directly; only
        // TabPanel and PagePanel owners are adjusted, other owners are passed over.
        foreach (var ancestor in path.Skip(1))
        {
            var owner = ancestor.Owner;
            if (!IsIndexedSlotOwner(owner.Type))
            {
                continue;
            }

            // The slot's position within its owner becomes the selected index, so a surface in the
            // third tab sets SelectedTabIndex to 2.
            int index = owner.Slots.IndexOf(ancestor.Slot);
            string indexProperty = owner.Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase)
                ? "SelectedTabIndex"
                : "SelectedPanelIndex";
            // Owners already showing the right slot are left alone and not reported; an edit is
            // produced only if at least one owner changed.
            if (index >= 0 && owner.GetInteger(indexProperty) != index)
            {
                owner.SetProperty(indexProperty,
                    WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(index)));
                changed.Add(owner.Id);
            }
        }

        changedOwnerIds = changed;
        return changed.Count == 0
            ? null
            : new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    public static WebLayoutEdit? RenameTab(string pageCode, string layoutXml, string controlName,
        int tabIndex, string? caption, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var panel = RequireTabPanel(document, controlName, out error);
        if (panel is null)
        {
            return null;
        }
        // The index is checked before the caption is normalised.
        if (tabIndex < 0 || tabIndex >= panel.Slots.Count)
        {
            error = "The tab index is outside the TabPanel.";
            return null;
        }

        // A null caption becomes the empty string; captions may hold at most 1024 characters.
        caption ??= "";
        if (caption.Length > 1024)
        {
            error = "A tab caption may contain at most 1024 characters.";
            return null;
        }
        // Ordinal comparison, so a case-only caption change still produces an edit.
        if (panel.Slots[tabIndex].Caption.Equals(caption, StringComparison.Ordinal))
        {
            return null;
        }

        panel.Slots[tabIndex].Caption = caption;
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Removes one tab and its complete nested subtree, then retargets selection.
    /// A TabPanel always retains at least one tab.
    /// </summary>
    public static WebLayoutEdit? RemoveTab(string pageCode, string layoutXml, string controlName, int tabIndex,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var panel = RequireTabPanel(document, controlName, out error);
        if (panel is null)
        {
            return null;
        }
        // The minimum comes from the descriptor; with only that many tabs left, removal is refused
        // whatever the index.
        if (panel.Slots.Count <= WebControlContracts.Descriptor(panel.Type).MinimumSlotCount)
        {
            error = "A TabPanel must retain at least one tab.";
            return null;
        }
        if (tabIndex < 0 || tabIndex >= panel.Slots.Count)
        {
            error = "The tab index is outside the TabPanel.";
            return null;
        }

        // Every control under the removed tab, nested children included, is collected before
        // RemoveAt so handlers and references can be cleaned up afterwards.
        var deleted = panel.Slots[tabIndex].Controls.SelectMany(SubtreeControls).ToList();
        var deletedIds = deleted.Select(candidate => candidate.Id).ToHashSet();
        panel.Slots.RemoveAt(tabIndex);
        // Slots after the removed one shift down and are renamed to the default name for their new
        // position.
        CanonicaliseSlotNames(panel);

        // checked throws OverflowException when the stored value does not fit an int.
        int selected = checked((int)panel.GetInteger("SelectedTabIndex"));
        // Selection follows the same tab where it can: with four tabs and tab 3 selected, removing
        // tab 1 gives 2. If the selected tab itself goes, the tab now at that index is chosen, or
        // the new last one: removing selected tab 3 of four gives 2.
        if (selected > tabIndex)
        {
            selected--;
        }
        else if (selected == tabIndex)
        {
            selected = Math.Min(tabIndex, panel.Slots.Count - 1);
        }

        panel.SetProperty("SelectedTabIndex",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(selected)));
        // References into the removed tab are cleared and its handlers removed, the same cleanup
        // DeleteControl performs.
        ClearReferencesTo(document, deletedIds);
        var updatedCode = WebHandlerSource.RemoveHandlerMethods(
            before.PageCode,
            deleted.SelectMany(NavigationHandlerComponents).ToList());
        return new WebLayoutEdit(before, Capture(updatedCode, Serialize(document)));
    }

    /// <summary>Removes one PagePanel page and its complete nested subtree,
    /// retargeting <c>SelectedPanelIndex</c>. Mirrors <see cref="RemoveTab"/>;
    /// a PagePanel always retains at least one page.</summary>
    public static WebLayoutEdit? RemovePage(string pageCode, string layoutXml, string controlName, int pageIndex,
        out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var panel = RequirePagePanel(document, controlName, out error);
        if (panel is null)
        {
            return null;
        }
        if (panel.Slots.Count <= WebControlContracts.Descriptor(panel.Type).MinimumSlotCount)
        {
            error = "A PagePanel must retain at least one page.";
            return null;
        }
        if (pageIndex < 0 || pageIndex >= panel.Slots.Count)
        {
            error = "The page index is outside the PagePanel.";
            return null;
        }

        // Pages are removed with the same subtree cleanup and selection rule as tabs, using
        // SelectedPanelIndex.
        var deleted = panel.Slots[pageIndex].Controls.SelectMany(SubtreeControls).ToList();
        var deletedIds = deleted.Select(candidate => candidate.Id).ToHashSet();
        panel.Slots.RemoveAt(pageIndex);
        CanonicaliseSlotNames(panel);

        // checked throws OverflowException when the stored value does not fit an int.
        int selected = checked((int)panel.GetInteger("SelectedPanelIndex"));
        if (selected > pageIndex)
        {
            selected--;
        }
        else if (selected == pageIndex)
        {
            selected = Math.Min(pageIndex, panel.Slots.Count - 1);
        }

        panel.SetProperty("SelectedPanelIndex",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(selected)));
        ClearReferencesTo(document, deletedIds);
        var updatedCode = WebHandlerSource.RemoveHandlerMethods(
            before.PageCode,
            deleted.SelectMany(NavigationHandlerComponents).ToList());
        return new WebLayoutEdit(before, Capture(updatedCode, Serialize(document)));
    }

    /// <summary>Reorders one tab without changing the child bound to it; the
    /// selected index follows the moved selected child.</summary>
    public static WebLayoutEdit? MoveTab(string pageCode, string layoutXml, string controlName,
        int tabIndex, int destinationIndex, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var panel = RequireTabPanel(document, controlName, out error);
        if (panel is null)
        {
            return null;
        }
        // Both indexes must lie within the current slot list; destinationIndex is the position the
        // tab has after the move.
        if (tabIndex < 0 || tabIndex >= panel.Slots.Count || destinationIndex < 0 || destinationIndex >= panel.Slots.Count)
        {
            error = "The tab index is outside the TabPanel.";
            return null;
        }
        if (tabIndex == destinationIndex)
        {
            return null;
        }

        // The selected slot is remembered by object, not by index, so its new position can be
        // found after reordering.
        var selectedTab = panel.Slots[checked((int)panel.GetInteger("SelectedTabIndex"))];
        var moved = panel.Slots[tabIndex];
        panel.Slots.RemoveAt(tabIndex);
        // Remove then insert: moving tab 0 to 3 among four tabs gives the order 1, 2, 3, 0; if tab
        // 1 was selected it now sits at 0 and SelectedTabIndex becomes 0.
        panel.Slots.Insert(destinationIndex, moved);
        // Names are reassigned by position, so the moved slot takes the name for its new index
        // while its Id and children stay with it.
        CanonicaliseSlotNames(panel);
        panel.SetProperty("SelectedTabIndex",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(panel.Slots.IndexOf(selectedTab))));
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>Reorders one PagePanel page; the selected index follows the
    /// moved selected page. Mirrors <see cref="MoveTab"/>.</summary>
    public static WebLayoutEdit? MovePage(string pageCode, string layoutXml, string controlName,
        int pageIndex, int destinationIndex, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var panel = RequirePagePanel(document, controlName, out error);
        if (panel is null)
        {
            return null;
        }
        if (pageIndex < 0 || pageIndex >= panel.Slots.Count || destinationIndex < 0 || destinationIndex >= panel.Slots.Count)
        {
            error = "The page index is outside the PagePanel.";
            return null;
        }
        if (pageIndex == destinationIndex)
        {
            return null;
        }

        // The selected page is remembered by object so SelectedPanelIndex can follow it after the
        // reorder.
        var selectedPage = panel.Slots[checked((int)panel.GetInteger("SelectedPanelIndex"))];
        var moved = panel.Slots[pageIndex];
        panel.Slots.RemoveAt(pageIndex);
        panel.Slots.Insert(destinationIndex, moved);
        // Page names are reassigned by position, as for tabs.
        CanonicaliseSlotNames(panel);
        panel.SetProperty("SelectedPanelIndex",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(panel.Slots.IndexOf(selectedPage))));
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    private static WebControlModel? RequireTabPanel(WebPageLayoutDocument document, string controlName, out string? error) =>
        RequireControl(document, controlName, "TabPanel", out error);

    private static WebControlModel? RequirePagePanel(WebPageLayoutDocument document, string controlName, out string? error) =>
        RequireControl(document, controlName, "PagePanel", out error);

    /// <summary>
    /// Shared by RequireTabPanel and RequirePagePanel; the type match ignores case, and the message
    /// tells a missing control apart from one of another type.
    /// </summary>
    private static WebControlModel? RequireControl(WebPageLayoutDocument document, string controlName,
        string expectedType, out string? error)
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

    /// <summary>A TabPanel or PagePanel: the two controls whose child selection
    /// is a stored panel property.</summary>
    private static bool IsIndexedSlotOwner(string typeName) =>
        typeName.Equals("TabPanel", StringComparison.OrdinalIgnoreCase)
        || typeName.Equals("PagePanel", StringComparison.OrdinalIgnoreCase);

    private static void CanonicaliseSlotNames(WebControlModel control)
    {
        // Each slot gets the descriptor's default name for its index, so any custom slot names on
        // this control are replaced.
        var descriptor = WebControlContracts.Descriptor(control.Type);
        for (int i = 0; i < control.Slots.Count; i++)
        {
            control.Slots[i].Name = descriptor.DefaultSlotName(i);
        }
    }

    /// <summary>Adds one Studio-supplied control to a specific breakpoint grid,
    /// resolving its complete expansion downward so the new top-left preview is
    /// clear and no pre-existing geometry changes.</summary>
    public static WebLayoutEdit? AddControlAt(string pageCode, string layoutXml, string type, WebBreakpoint breakpoint,
        WebControlPlacement requested, out List<string>? addedNames, out string? error)
    {
        // Delegates with a null surfaceSlotId and no instance class.
        return AddControlAtInSurface(pageCode, layoutXml, type, breakpoint, requested, null, out addedNames, out error);
    }

    /// <summary>Adds one control into a nested slot (or the implicit root slot)
    /// while keeping placement collision scoped to that exact surface.</summary>
    public static WebLayoutEdit? AddControlAtInSurface(string pageCode, string layoutXml, string type,
        WebBreakpoint breakpoint, WebControlPlacement requested, Guid? surfaceSlotId,
        out List<string>? addedNames, out string? error, string? instanceClass = null)
    {
        addedNames = null;
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var surface = document.FindSurface(surfaceSlotId);
        if (surface is null)
        {
            error = "The target Web layout surface does not exist.";
            // A missing surface returns an edit whose Before and After are the same snapshot, with
            // error set, rather than null.
            return new WebLayoutEdit(before, before);
        }

        var canonicalType = WebControlContracts.CanonicalType(type)
            ?? throw new ArgumentException($"Unknown web control type '{type}'.", nameof(type));
        // Naming and default initialisation follow AddControlToSurface.
        var name = GenerateUniqueControlName(document, instanceClass?.Split('.')[^1] ?? canonicalType);
        var control = new WebControlModel { Type = canonicalType, InstanceClass = instanceClass, Name = name };
        control.InitialiseDefaults();
        if (canonicalType != "ContainerControl")
        {
            control.InitialiseDefaultSlots();
        }

        // Obstacles are all placements of the controls already on the target surface, captured
        // before the new control joins it.
        var fixedPlacements = surface.Controls.SelectMany(candidate => candidate.Placements).ToArray();
        // The requested placement is tagged with the active breakpoint, then adapted to each
        // authored breakpoint with FitToBreakpoint before moving down past obstacles.
        var placement = requested with { Breakpoint = breakpoint };
        foreach (var authoredBreakpoint in document.AuthoredBreakpoints)
        {
            var resolved = WebLayoutCollisionResolver.MoveToNextFreeRow(
                placement.FitToBreakpoint(authoredBreakpoint), fixedPlacements);
            control.SetPlacement(resolved);
        }
        surface.Controls.Add(control);
        // Overlaps are normalised across the whole document here and again inside Serialize.
        WebLayoutCollisionResolver.NormalizeOverlaps(document);
        // Only the new control's generated name is reported.
        addedNames = [control.Name];
        return new WebLayoutEdit(before, Capture(before.PageCode, Serialize(document)));
    }

    /// <summary>
    /// Null names mean every unlocked control on the page, copied to a single target.
    /// </summary>
    public static WebLayoutEdit? CopyBreakpointLayout(string pageCode, string layoutXml,
        WebBreakpoint sourceBreakpoint, WebBreakpoint targetBreakpoint, out string? error) =>
        CopyPlacementsToBreakpoints(pageCode, layoutXml, null, sourceBreakpoint, [targetBreakpoint], out error);

    public static WebLayoutEdit? CopyControlPlacementsToBreakpoints(string pageCode, string layoutXml,
        IReadOnlyCollection<string> controlNames, WebBreakpoint sourceBreakpoint,
        IReadOnlyCollection<WebBreakpoint> targetBreakpoints, out string? error)
    {
        // An explicit null list is refused here, so only CopyBreakpointLayout reaches the copy
        // with null names.
        if (controlNames is null)
        {
            error = "At least one control name is required.";
            return null;
        }

        return CopyPlacementsToBreakpoints(pageCode, layoutXml, controlNames, sourceBreakpoint, targetBreakpoints, out error);
    }

    private static WebLayoutEdit? CopyPlacementsToBreakpoints(string pageCode, string layoutXml,
        IReadOnlyCollection<string>? controlNames, WebBreakpoint sourceBreakpoint,
        IReadOnlyCollection<WebBreakpoint> targetBreakpoints, out string? error)
    {
        error = null;
        // Enum.IsDefined refuses integer casts outside the declared breakpoints, for the source
        // and for each target.
        if (!Enum.IsDefined(sourceBreakpoint))
        {
            error = "The source breakpoint is invalid.";
            return null;
        }
        if (targetBreakpoints is null || targetBreakpoints.Count == 0 || targetBreakpoints.Any(breakpoint => !Enum.IsDefined(breakpoint)))
        {
            error = "At least one valid target breakpoint is required.";
            return null;
        }

        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        HashSet<string>? requestedNames = null;
        List<WebControlModel> controls;
        if (controlNames is not null)
        {
            // Names are matched without regard to case, so entries differing only in case collapse
            // into one.
            requestedNames = new HashSet<string>(controlNames, StringComparer.OrdinalIgnoreCase);
            // An empty list returns null without an error.
            if (requestedNames.Count == 0)
            {
                return null;
            }

            // An incomplete selection is an error, not a harmless no-op: users
            // must know a requested control did not exist or was skipped.
            var missingName = requestedNames.FirstOrDefault(name => string.IsNullOrWhiteSpace(name) || document.FindControlByName(name) is null);
            // Blank names count as missing; the first missing one is named in the error.
            if (missingName is not null)
            {
                error = $"No control named '{missingName}' exists on this page.";
                return null;
            }
        }

        // Locked controls are left out of the copy; with null names every unlocked control in the
        // document is copied.
        controls = document.ControlsPreOrder()
            .Where(control => !control.IsLocked && (requestedNames is null || requestedNames.Contains(control.Name)))
            .ToList();
        // Nothing left to copy, for example when every requested control is locked, returns null
        // without an error.
        if (controls.Count == 0)
        {
            return null;
        }

        // ExtraWide is optional; copying to it customises that breakpoint.
        if (targetBreakpoints.Contains(WebBreakpoint.ExtraWide))
        {
            document.CustomiseExtraWide();
        }

        // Copied controls are recognised below by name, case-insensitively, rather than by
        // reference.
        var copiedNames = controls.Select(control => control.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Duplicate targets are handled once, and a target equal to the source is skipped so its
        // placements stay as they are.
        foreach (var targetBreakpoint in targetBreakpoints.Distinct())
        {
            if (targetBreakpoint == sourceBreakpoint)
            {
                continue;
            }

            // Copied controls become one fixed group for this target grid.
            // Their relative source positions are preserved, then pushed as a
            // unit below any pre-existing controls they would otherwise collide
            // with. Unrelated controls on the same surface remain fixed.
            foreach (var surface in document.SurfacesPreOrder())
            {
                // Each surface is handled on its own because placements only collide within one
                // surface.
                var copiedControls = surface.Controls.Where(control => copiedNames.Contains(control.Name)).ToArray();
                if (copiedControls.Length == 0)
                {
                    continue;
                }
                // Non-copied controls on the surface keep their target-breakpoint placement and
                // act as obstacles.
                var fixedPlacements = surface.Controls.Where(control => !copiedNames.Contains(control.Name))
                    .Select(control => control.GetPlacement(targetBreakpoint)).ToList();
                var resolvedGroup = new List<WebControlPlacement>();
                foreach (var control in copiedControls)
                {
                    // Each copied control takes its source placement adapted to the target grid
                    // and moves to the next free row against the obstacles and the copies already
                    // placed on this surface, in surface order, so earlier copies push later ones
                    // down.
                    var resolved = WebLayoutCollisionResolver.MoveToNextFreeRow(
                        control.GetPlacement(sourceBreakpoint).FitToBreakpoint(targetBreakpoint),
                        fixedPlacements.Concat(resolvedGroup));
                    control.SetPlacement(resolved);
                    resolvedGroup.Add(resolved);
                }
            }
        }

        var serialized = Serialize(document);
        // Null when the serialized result equals the caller's text exactly.
        return string.Equals(serialized, before.LayoutXml, StringComparison.Ordinal)
            ? null
            : new WebLayoutEdit(before, Capture(before.PageCode, serialized));
    }

    public static WebLayoutEdit? PasteControls(string pageCode, string layoutXml, IReadOnlyList<WebControlModel> clipboard,
        WebBreakpoint breakpoint, out List<string> addedNames, out string? error, IReadOnlyList<ExtractedHandlerBlock>? handlerBlocks = null) =>
        PasteControlsIntoSurface(pageCode, layoutXml, clipboard, breakpoint, null, out addedNames, out error, handlerBlocks);

    public static WebLayoutEdit? PasteControlsIntoSurface(string pageCode, string layoutXml, IReadOnlyList<WebControlModel> clipboard,
        WebBreakpoint breakpoint, Guid? surfaceSlotId, out List<string> addedNames, out string? error, IReadOnlyList<ExtractedHandlerBlock>? handlerBlocks = null)
    {
        error = null;
        addedNames = [];
        if (clipboard is null || clipboard.Count == 0)
        {
            error = "The web designer clipboard is empty.";
            return null;
        }

        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // Unlike AddControlToSurface, an unknown surface returns null with an error instead of
        // throwing.
        var surface = document.FindSurface(surfaceSlotId);
        if (surface is null)
        {
            error = "The target Web layout surface does not exist.";
            return null;
        }
        // Each target grid resolves its own pasted selection below its current
        // contents, guaranteeing the clone cannot overlap fixed controls.
        var candidatePlacements = new Dictionary<WebBreakpoint, int>();
        foreach (var candidateBreakpoint in document.AuthoredBreakpoints)
        {
            // Obstacles at each breakpoint are the existing controls' placements on the target
            // surface at that breakpoint.
            var fixedPlacements = surface.Controls.Select(candidate => candidate.GetPlacement(candidateBreakpoint)).ToArray();
            // Clipboard placements are adapted to the breakpoint's grid before the offset search;
            // the clipboard is non-empty here, so Min below has values.
            var normalized = clipboard.Select(source => source.GetPlacement(candidateBreakpoint).FitToBreakpoint(candidateBreakpoint)).ToArray();
            int sourceTop = normalized.Min(placement => placement.Row);
            int bottom = fixedPlacements.Length == 0 ? 0 : fixedPlacements.Max(placement => placement.Row + placement.RowSpan);
            // Only the edited breakpoint starts the group just below existing content: a bottom of
            // 6 (a control at row 4 span 2) and a clipboard top row of 2 give offset 4, putting
            // the group's top at row 6; an empty surface and a top row of 3 give -3, landing at
            // row 0. Other breakpoints start at 0 and keep source rows when free.
            int startingOffset = candidateBreakpoint == breakpoint ? bottom - sourceTop : 0;
            // One offset per breakpoint is shared by the whole group, so relative rows between
            // pasted controls are kept.
            candidatePlacements[candidateBreakpoint] = FindFreeGroupRowOffset(normalized, fixedPlacements, startingOffset);
        }

        // Preserve the copied tree's identity mapping: every pasted parent
        // must reference its clone rather than the source original.
        var subtrees = clipboard.SelectMany(SubtreeControls).ToArray();
        // A navigation bar in the copied trees, meaning a control with at least one navigation
        // item, widens the set of reserved names below.
        bool containsNavigation = subtrees.Any(control => control.NavigationItems.Count > 0);
        // Fresh Guids for every copied control and slot are made up front, so references can be
        // remapped even to controls cloned later in the walk.
        var controlIds = subtrees.ToDictionary(source => source.Id, _ => Guid.NewGuid());
        var slotIds = subtrees.SelectMany(source => source.Slots).ToDictionary(slot => slot.Id, _ => Guid.NewGuid());
        // Same name pool as in PasteComponents.
        var usedNames = document.ControlsPreOrder()
            .SelectMany(control => NavigationHandlerComponents(control).Select(item => item.Name))
            .Concat(document.Components.Select(component => component.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A navigation bar's items become page members, so every declared
        // member is reserved; otherwise only handler method names matter, and
        // only when handlers come along with the paste.
        IReadOnlySet<string> declaredMemberNames = containsNavigation
            ? new SourceMemberParser().Parse(before.PageCode)?.Members.Select(member => member.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>()
            : handlerBlocks is { Count: > 0 }
                ? WebHandlerSource.DeclaredMethodNames(before.PageCode)
                : NoDeclaredMemberNames;
        // With navigation present, declared members also go into usedNames, so no pasted control
        // or item can take the name of a page member.
        if (containsNavigation)
        {
            usedNames.UnionWith(declaredMemberNames);
        }

        // Case-insensitive map from a copied component's name to the handler events found for it
        // in handlerBlocks; components without handlers are left out.
        var handlerEventsByComponent = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        if (handlerBlocks is { Count: > 0 })
        {
            foreach (var item in subtrees.SelectMany(NavigationHandlerComponents))
            {
                var events = HandlerEventsFor(handlerBlocks, item.Name);
                if (events.Count > 0)
                {
                    handlerEventsByComponent[item.Name] = events;
                }
            }
        }

        // Code-behind handlers belong to their pasted component, so they are
        // brought along and re-pointed individually. The group is kept in
        // clipboard order so the methods come back in the order they were copied.
        var pastedComponents = new List<(string Source, string Target)>();
        foreach (var source in clipboard)
        {
            var clone = source.DeepClone();
            // An unknown source type falls back to "Button".
            var placementType = WebControlContracts.CanonicalType(source.Type) ?? "Button";
            clone.Type = placementType;
            foreach (var subtree in SubtreeControls(clone))
            {
                // For every control in the cloned subtree, the ExtraWide placement follows the
                // page: set from GetPlacement when the page customises ExtraWide, removed
                // otherwise.
                if (document.ExtraWideCustomised)
                {
                    subtree.SetPlacement(subtree.GetPlacement(WebBreakpoint.ExtraWide));
                }
                else
                {
                    subtree.RemoveExtraWidePlacement();
                }
            }
            // Ids, names, references and navigation items of the whole clone tree are remapped
            // before the root is placed.
            RemapSubtree(source, clone, controlIds, slotIds, usedNames, declaredMemberNames, handlerEventsByComponent, pastedComponents);
            foreach (var target in document.AuthoredBreakpoints)
            {
                // Only root clones get the group row offset; their children keep their rows inside
                // their own slot surfaces.
                var placement = source.GetPlacement(target).FitToBreakpoint(target);
                clone.SetPlacement(placement with { Row = placement.Row + candidatePlacements[target] });
            }
            // Roots are added and reported in clipboard order; nested clones and navigation items
            // are not listed in addedNames.
            surface.Controls.Add(clone);
            addedNames.Add(clone.Name);
        }
        WebLayoutCollisionResolver.NormalizeOverlaps(document);

        // pastedComponents holds every renamed control and navigation item in walk order, which
        // PasteHandlerMethods uses to re-point copied handlers.
        var updatedCode = WebHandlerSource.PasteHandlerMethods(before.PageCode, pastedComponents, handlerBlocks ?? []);
        return new WebLayoutEdit(before, Capture(updatedCode, Serialize(document)));
    }

    private static void RemapSubtree(
        WebControlModel source,
        WebControlModel clone,
        IReadOnlyDictionary<Guid, Guid> controlIds,
        IReadOnlyDictionary<Guid, Guid> slotIds,
        ISet<string> usedNames,
        IReadOnlySet<string> declaredMemberNames,
        IReadOnlyDictionary<string, IReadOnlyList<string>> handlerEventsByComponent,
        List<(string Source, string Target)> pastedComponents)
    {
        // The id comes from the precomputed map, so references resolved anywhere in the walk point
        // at clones.
        clone.Id = controlIds[source.Id];
        // The name reserves the handler events copied for this source name; with no entry, nothing
        // beyond the name itself is reserved.
        clone.Name = GenerateUniquePastedName(
            usedNames,
            source.Name,
            declaredMemberNames,
            handlerEventsByComponent.TryGetValue(source.Name, out var reservations) ? reservations : []);
        // Adding each name at once keeps later nodes in the same walk, including this control's
        // navigation items and slot children, from reusing it.
        usedNames.Add(clone.Name);
        pastedComponents.Add((source.Name, clone.Name));

        // A ControlReference value names a layout-local Guid, so a paste that
        // did not follow it would keep pointing at the original control. A
        // target absent from the copied set becomes an unset reference.
        foreach (var descriptor in WebControlDescriptors.Properties(clone.Type)
            .Where(property => property.ValueKind == WebControlValueKind.ControlReference))
        {
            var sourceTarget = source.GetControlReference(descriptor.Name);
            var pastedTarget = controlIds.TryGetValue(sourceTarget, out var mapped)
                ? mapped : Guid.Empty;
            clone.SetProperty(descriptor.Name, WebLayoutPropertyValue.FromRuntime(pastedTarget == Guid.Empty
                ? WebPropertyValue.NoControlReference()
                : WebPropertyValue.ControlReference(pastedTarget)));
        }

        // Source and cloned items are paired by position in pre-order, which relies on DeepClone
        // reproducing the item tree in the same shape.
        var navigationItemIds = new Dictionary<Guid, Guid>();
        var sourceNavigationItems = source.NavigationItemsPreOrder().ToArray();
        var clonedNavigationItems = clone.NavigationItemsPreOrder().ToArray();
        for (int i = 0; i < sourceNavigationItems.Length; i++)
        {
            var sourceItem = sourceNavigationItems[i];
            var clonedItem = clonedNavigationItems[i];
            // GUIDs are document identity, not component identity. Copying
            // the same component must not make its new name point at the
            // original hierarchy node.
            clonedItem.Id = Guid.NewGuid();
            // The old-to-new item map lets the bar's selected item be carried over below.
            navigationItemIds.Add(sourceItem.Id, clonedItem.Id);
            // Action items reserve `<Name>_Pressed` as their handler event.
            clonedItem.Name = GenerateUniquePastedName(
                usedNames,
                sourceItem.Name,
                declaredMemberNames,
                sourceItem.IsAction ? ["Pressed"] : []);
            usedNames.Add(clonedItem.Name);
            pastedComponents.Add((sourceItem.Name, clonedItem.Name));
        }

        // A selected item that was copied maps to its clone; any other selection is cleared.
        clone.SelectedNavigationItemId = source.SelectedNavigationItemId is { } selectedItem
            && navigationItemIds.TryGetValue(selectedItem, out var mappedSelectedItem)
                ? mappedSelectedItem
                : null;

        // Slots and their children are paired by index in the same way; each slot takes its
        // precomputed Id and each child is remapped recursively, so names are assigned depth-first
        // in document order.
        for (int slotIndex = 0; slotIndex < source.Slots.Count; slotIndex++)
        {
            var sourceSlot = source.Slots[slotIndex];
            var cloneSlot = clone.Slots[slotIndex];
            cloneSlot.Id = slotIds[sourceSlot.Id];
            for (int childIndex = 0; childIndex < sourceSlot.Controls.Count; childIndex++)
            {
                RemapSubtree(sourceSlot.Controls[childIndex], cloneSlot.Controls[childIndex], controlIds, slotIds,
                    usedNames, declaredMemberNames, handlerEventsByComponent, pastedComponents);
            }
        }
    }

    private static int FindFreeGroupRowOffset(IReadOnlyList<WebControlPlacement> sourcePlacements,
        IReadOnlyList<WebControlPlacement> fixedPlacements, int startingOffset)
    {
        // From startingOffset, the whole group moves down one row at a time until none of its
        // placements overlaps a fixed one: a group at row 0 against an obstacle at row 0 span 2 in
        // the same columns returns offset 2.
        int offset = startingOffset;
        while (sourcePlacements.Any(source => WebLayoutCollisionResolver.OverlapsAny(source with
        {
            Row = source.Row + offset
        }, fixedPlacements)))
        {
            // The offset only grows, so a negative startingOffset is returned unchanged when the
            // group already clears every obstacle.
            offset++;
        }

        return offset;
    }

    public static WebLayoutEdit? SetPlacements(string pageCode, string layoutXml,
        IReadOnlyList<(string ControlName, WebControlPlacement Requested)> changes, WebBreakpoint breakpoint, out string? error)
    {
        error = null;
        // A null or empty change list returns null without an error.
        if (changes is null || changes.Count == 0)
        {
            return null;
        }

        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        // ExtraWide is customised before validation, as in SetPlacement; a refused batch drops the
        // parsed document with it.
        if (breakpoint == WebBreakpoint.ExtraWide)
        {
            document.CustomiseExtraWide();
        }
        int columns = WebBreakpointInfo.ColumnCount(breakpoint);

        var fixedPlacements = new List<WebControlPlacement>();
        var changedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var controls = new List<WebControlModel>();

        // Every name is checked first: blank, unknown or locked names refuse the whole batch
        // before any placement is touched.
        foreach (var (name, _) in changes)
        {
            var c = string.IsNullOrWhiteSpace(name) ? null : document.FindControlByName(name);
            if (c is null)
            {
                error = $"No control named '{name}' exists on this page.";
                return null;
            }
            if (c.IsLocked)
            {
                error = $"Control '{name}' is locked in the designer.";
                return null;
            }
            changedNames.Add(name);
            controls.Add(c);
        }

        // All changed controls must share one surface, compared by SlotId; controls from two
        // different slots cannot be moved together.
        var surfaces = controls
            .Select(control => document.FindContainingSurface(control.Id))
            .DistinctBy(surface => surface.SlotId)
            .ToArray();
        if (surfaces.Length != 1)
        {
            error = "Controls can be moved or resized together only within the same layout surface.";
            return null;
        }
        var surface = surfaces[0];
        // Obstacles are all placements of the surface's unchanged controls, matched by name.
        fixedPlacements.AddRange(surface.Controls
            .Where(candidate => !changedNames.Contains(candidate.Name))
            .SelectMany(candidate => candidate.Placements));

        var validatedSources = new List<WebControlPlacement>();
        foreach (var (name, p) in changes)
        {
            // Negative rows or columns, a row span below 1 or an undeclared height mode refuse the
            // whole batch.
            if (p.Row < 0 || p.Column < 0)
            {
                error = "Row and column must be zero-based non-negative values.";
                return null;
            }
            // Column spans are clamped to the breakpoint's grid width.
            if (p.RowSpan < 1 || !Enum.IsDefined(p.HeightMode))
            {
                error = "Row span must be at least 1 and height mode must be Fixed or FillRemaining.";
                return null;
            }
            // Each placement is rebuilt for the active breakpoint, ignoring any Breakpoint the
            // caller set, and too-wide spans are clamped rather than refused, unlike SetPlacement.
            validatedSources.Add(WebLayoutCollisionResolver.ClampSpanToGrid(
                new WebControlPlacement(breakpoint, p.Row, p.Column, p.ColumnSpan, p.RowSpan, p.HeightMode), columns));
        }

        int? expectedSpan = surface.Owner is null
            ? null
            : WebSlotGeometry.RowCapacity(surface.Owner.Type, surface.Owner.GetPlacement(breakpoint).RowSpan);
        // The batch is resolved as a whole against the obstacles, with the owner slot's row
        // capacity when the surface has an owner.
        IReadOnlyList<WebControlPlacement> resolved = WebLayoutCollisionResolver.ResolveBatchPlacements(
            validatedSources, fixedPlacements, expectedSpan);
        // Results are applied by position, so resolved[i] belongs to the control of the i-th entry
        // in changes.
        for (int i = 0; i < resolved.Count; i++)
        {
            controls[i].SetPlacement(resolved[i]);
        }
        var serialized = Serialize(document);
        return string.Equals(serialized, before.LayoutXml, StringComparison.Ordinal) ? null : new WebLayoutEdit(before, Capture(before.PageCode, serialized));
    }

    public static WebLayoutEdit? MoveControlToSurface(string pageCode, string layoutXml, string controlName, Guid? targetSlotId, out string? error)
    {
        error = null;
        var before = Capture(pageCode, layoutXml);
        var document = Parse(before.LayoutXml);
        var control = document.FindControlByName(controlName);
        if (control is null)
        {
            error = $"No control named '{controlName}' exists on this page.";
            return null;
        }
        if (control.IsLocked)
        {
            error = $"Control '{controlName}' is locked in the designer.";
            return null;
        }
        var source = document.FindContainingSurface(control.Id);
        var target = document.FindSurface(targetSlotId);
        if (target is null)
        {
            error = "The target Web layout surface does not exist.";
            return null;
        }
        // Moving into the surface the control already occupies returns null without an error.
        if (Equals(source.SlotId, target.SlotId))
        {
            return null;
        }
        // Reference equality identifies the control and all its descendants; a target surface
        // owned by any of them would place the control inside itself.
        var subtree = SubtreeControls(control).ToHashSet(ReferenceEqualityComparer.Instance);
        if (target.Owner is not null && subtree.Contains(target.Owner))
        {
            error = $"Control '{control.Name}' cannot be moved into its own subtree.";
            return null;
        }

        // The control leaves its source first, so the target obstacles never include it.
        source.Controls.Remove(control);
        foreach (var breakpoint in document.AuthoredBreakpoints)
        {
            // For each authored breakpoint the existing placement is adapted to the grid and moved
            // to the next free row among the target surface's controls at that breakpoint.
            var requested = control.GetPlacement(breakpoint).FitToBreakpoint(breakpoint);
            control.SetPlacement(WebLayoutCollisionResolver.MoveToNextFreeRow(
                requested,
                target.Controls.Select(candidate => candidate.GetPlacement(breakpoint))));
        }
        target.Controls.Add(control);
        // An ArgumentException from serializing the moved layout is returned as error instead of
        // an edit.
        try
        {
            var serialized = Serialize(document);
            return new WebLayoutEdit(before, Capture(before.PageCode, serialized));
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Undo returns Before and redo returns After, so the caller restores the page code and layout
    /// as one pair.
    /// </summary>
    public static WebLayoutSnapshot Apply(WebLayoutEdit edit, bool undo) => undo ? edit.Before : edit.After;

    public static SourceFile? ResolveDefaultPage(TelsarenProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The stored page name is matched case-insensitively against web page sources; a blank
        // setting or no match gives null.
        var selected = project.BuildSettings.DefaultWebPage;
        return string.IsNullOrWhiteSpace(selected)
            ? null
            : project.Sources.FirstOrDefault(source => source.Kind == SourceKind.WebPage && source.Name.Equals(selected, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TrySetDefaultPage(TelsarenProject project, string? pageName, out string? error)
    {
        ArgumentNullException.ThrowIfNull(project);
        error = null;
        if (string.IsNullOrWhiteSpace(pageName))
        {
            error = "A default page name is required.";
            return false;
        }

        // Only sources of kind WebPage qualify, matched without regard to case.
        var page = project.Sources.FirstOrDefault(source => source.Kind == SourceKind.WebPage && source.Name.Equals(pageName, StringComparison.OrdinalIgnoreCase));
        if (page is null)
        {
            error = $"'{pageName}' is not a Web page in this project.";
            return false;
        }

        // The project's own spelling of the name is stored, so "home" stores "Home" when that is
        // the source's name.
        project.BuildSettings.DefaultWebPage = page.Name;
        return true;
    }

    /// <summary>
    /// Renames the handler methods bound to <paramref name="oldName"/> to the
    /// same name with <paramref name="newName"/>, and renames the matching
    /// layout-attribute routes with them.
    /// </summary>
    /// <param name="controlType">The renamed control's <see cref="WebControlModel.Type"/>.</param>
    public static string RenameHandlerMethods(string pageCode, string oldName, string newName, string? controlType) =>
        WebHandlerSource.RenameHandlerMethods(pageCode, oldName, newName, controlType);

    private static WebPageLayoutDocument Parse(string layoutXml)
    {
        // Format errors become InvalidOperationException, so an unparseable layout escapes the
        // null-and-error results of the edit methods.
        try { return WebLayoutSerializer.Deserialize(layoutXml); }
        catch (WebLayoutFormatException ex) { throw new InvalidOperationException("Cannot edit a page whose layout is invalid: " + ex.Message, ex); }
    }

    private static string Serialize(WebPageLayoutDocument document)
    {
        // Normalisation changes the document in place before it is written, so every serialized
        // After reflects it.
        WebLayoutCollisionResolver.NormalizeOverlaps(document);
        return WebLayoutSerializer.Serialize(document);
    }

    private static string GenerateUniqueControlName(WebPageLayoutDocument document, string type)
    {
        // Counting starts at 1 and stops at the first name HasName does not report: with "Button1"
        // and "Button2" in use, "Button3" is returned.
        int counter = 1;
        string name;
        do { name = $"{type}{counter++}"; } while (document.HasName(name));
        return name;
    }

    /// <summary>
    /// This overload collects control and component names but not navigation item names.
    /// </summary>
    private static string GenerateUniquePastedName(WebPageLayoutDocument document, string sourceName) =>
        GenerateUniquePastedName(
            document.ControlsPreOrder().Select(control => control.Name)
                .Concat(document.Components.Select(component => component.Name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
            sourceName);

    /// <summary>Generates a unique pasted name, avoiding existing names.</summary>
    private static string GenerateUniquePastedName(ISet<string> existingNames, string sourceName) =>
        GenerateUniquePastedName(existingNames, sourceName, NoDeclaredMemberNames, []);

    /// <param name="declaredMemberNames">Members the class source declares, so
    /// that an event handler a copy needs cannot collide with one of them.</param>
    private static string GenerateUniquePastedName(
        ISet<string> existingNames,
        string sourceName,
        IReadOnlySet<string> declaredMemberNames,
        IReadOnlyList<string> handlerEventNames)
    {
        // A candidate is usable only if the name is free and, for each handler event, Name_Event
        // is neither a declared member nor a used name: with event "Pressed" and a declared
        // "Ok_Pressed", "Ok" is refused.
        bool Available(string candidate) => !existingNames.Contains(candidate)
            && !handlerEventNames.Any(eventName =>
                declaredMemberNames.Contains(candidate + "_" + eventName)
                || existingNames.Contains(candidate + "_" + eventName));

        // Blank names fall back to "Control"; other names are trimmed.
        var baseName = string.IsNullOrWhiteSpace(sourceName) ? "Control" : sourceName.Trim();
        if (Available(baseName))
        {
            return baseName;
        }

        var stem = baseName;
        int index = stem.Length;
        // Trailing digits are stripped to find the stem: "Button12" gives "Button", "Label" stays
        // "Label", and an all-digit name such as "42" falls back to "Control".
        while (index > 0 && char.IsDigit(stem[index - 1]))
        {
            index--;
        }

        if (index == 0)
        {
            stem = "Control";
        }
        else if (index < baseName.Length)
        {
            stem = baseName[..index];
        }

        // Numbering starts at 2, so "Label" becomes "Label2", and a taken "Button12" tries
        // "Button2" first, not "Button13".
        int counter = 2;
        while (!Available($"{stem}{counter}"))
        {
            counter++;
        }

        return $"{stem}{counter}";
    }

    /// <summary>The code-behind event names a copied component took part in,
    /// which must all be free afterwards for the pasted handlers to run.</summary>
    private static IReadOnlyList<string> HandlerEventsFor(IReadOnlyList<ExtractedHandlerBlock> handlerBlocks, string componentName)
    {
        List<string>? events = null;
        foreach (var block in handlerBlocks ?? [])
        {
            // Component names match without regard to case; events come back in block order,
            // duplicates kept, and a null list gives an empty result.
            if (block.ComponentName.Equals(componentName, StringComparison.OrdinalIgnoreCase))
            {
                (events ??= []).Add(block.EventName);
            }
        }

        return events ?? (IReadOnlyList<string>)[];
    }

    private static WebLayoutPropertyValue CoercePropertyValue(object? value, WebControlPropertyDescriptor descriptor)
    {
        WebPropertyValue converted = descriptor.ValueKind switch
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
            WebControlValueKind.StringList => value is IEnumerable<string> rows
                ? WebPropertyValue.StringList(rows.ToArray(), descriptor.AllowsLargeCollection)
                : null!,
            WebControlValueKind.IntegerList => value switch
            {
                IEnumerable<long> rows => WebPropertyValue.IntegerList(rows.ToArray()),
                IEnumerable<int> rows => WebPropertyValue.IntegerList(rows.Select(item => (long)item).ToArray()),
                _ => null!
            },
            _ => null!
        } ?? throw new ArgumentException($"A {descriptor.ValueKind} value is required for '{descriptor.Name}'.");
        // The converted runtime value is wrapped in the layout representation that SetProperty
        // stores.
        return WebLayoutPropertyValue.FromRuntime(converted);
    }

    /// <summary>
    /// Booleans pass through, strings parse case-insensitively as "true" or "false", null is false,
    /// and other values go to Convert.ToBoolean, so 0 is false, any other number is true and a
    /// string such as "yes" throws FormatException.
    /// </summary>
    private static bool CoerceBoolean(object? value) => value switch
    {
        bool result => result,
        string text when bool.TryParse(text, out var result) => result,
        null => false,
        _ => Convert.ToBoolean(value, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Null, Guid.Empty and blank text all mean no reference; other text must parse as a Guid, and
    /// any other value or unparseable text throws ArgumentException.
    /// </summary>
    private static WebPropertyValue CoerceControlReference(object? value) => value switch
    {
        null => WebPropertyValue.NoControlReference(),
        Guid id when id == Guid.Empty => WebPropertyValue.NoControlReference(),
        Guid id => WebPropertyValue.ControlReference(id),
        string text when string.IsNullOrWhiteSpace(text) => WebPropertyValue.NoControlReference(),
        string text when Guid.TryParse(text, out var id) => WebPropertyValue.ControlReference(id),
        _ => throw new ArgumentException("A valid control reference GUID is required.")
    };

    /// <summary>
    /// Type names are matched without regard to case.
    /// </summary>
    private static bool IsBoundedTextControl(string type) =>
        type.Equals("TextField", StringComparison.OrdinalIgnoreCase)
        || type.Equals("TextArea", StringComparison.OrdinalIgnoreCase)
        || type.Equals("SearchField", StringComparison.OrdinalIgnoreCase);

    private static bool IsChoiceControl(string type) =>
        type.Equals("RadioButtonGroup", StringComparison.OrdinalIgnoreCase)
        || type.Equals("PopupMenu", StringComparison.OrdinalIgnoreCase)
        || type.Equals("ListBox", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Choice controls plus ComboBox; this is the gate SetChoiceRows uses.
    /// </summary>
    private static bool IsEditableCollectionControl(string type) =>
        IsChoiceControl(type) || type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase);

    private static void NormaliseChoiceSelection(WebControlModel control)
    {
        // Same rule as in SetChoiceRows: a selection outside 0 to rowCount - 1 becomes -1, and the
        // property is rewritten only when it changes.
        int rowCount = control.GetStringList("Rows").Count;
        long selected = control.GetInteger("SelectedRowIndex");
        long normalized = selected >= 0 && selected < rowCount ? selected : -1;
        if (selected != normalized)
        {
            control.SetProperty("SelectedRowIndex",
                WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Integer(normalized)));
        }
    }

    private static void NormaliseNumericTextField(WebControlModel control, string changedProperty)
    {
        var minimum = control.GetDouble("Minimum");
        var maximum = control.GetDouble("Maximum");
        // Whichever bound was just edited wins: setting Minimum to 10 with Maximum 5 raises
        // Maximum to 10, and setting Maximum to 3 with Minimum 5 lowers Minimum to 3.
        if (changedProperty.Equals("Minimum", StringComparison.OrdinalIgnoreCase)
            && minimum > maximum)
        {
            maximum = minimum;
            control.SetProperty("Maximum",
                WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(maximum)));
        }
        else if (changedProperty.Equals("Maximum", StringComparison.OrdinalIgnoreCase)
            && maximum < minimum)
        {
            minimum = maximum;
            control.SetProperty("Minimum",
                WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(minimum)));
        }

        // Value is then clamped into the final bounds and written back every time.
        var clampedValue = WebNumericValueRules.Clamp(control.GetDouble("Value"), minimum, maximum);
        control.SetProperty("Value",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(clampedValue)));
    }

    private static void NormaliseRangeControl(WebControlModel control, string changedProperty)
    {
        // The flag tells the shared rule whether Maximum was the bound just edited.
        var (rangeValue, minimum, maximum) = WebPickerValueRules.NormaliseRange(
            control.GetDouble("Value"),
            control.GetDouble("Minimum"),
            control.GetDouble("Maximum"),
            changedProperty.Equals("Maximum", StringComparison.OrdinalIgnoreCase));
        // Sliders get a further adjustment using Increment; other range controls keep the range
        // result.
        var value = control.Type.Equals("Slider", StringComparison.OrdinalIgnoreCase)
            ? WebPickerValueRules.NormaliseSliderValue(rangeValue, minimum, maximum, control.GetDouble("Increment"))
            : rangeValue;

        // All three values are written back even when unchanged.
        control.SetProperty("Minimum",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(minimum)));
        control.SetProperty("Maximum",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(maximum)));
        control.SetProperty("Value",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(value)));
    }

    private static void NormaliseDateTimePicker(WebControlModel control, string changedProperty)
    {
        // The flag tells the shared rule whether DisplayDateEnd was the bound just edited.
        var (selectedDate, displayDateStart, displayDateEnd) = WebPickerValueRules.NormaliseDateRange(
            control.GetString("SelectedDate"),
            control.GetString("DisplayDateStart"),
            control.GetString("DisplayDateEnd"),
            changedProperty.Equals("DisplayDateEnd", StringComparison.OrdinalIgnoreCase));

        control.SetProperty("SelectedDate",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Date(selectedDate)));
        control.SetProperty("DisplayDateStart",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Date(displayDateStart)));
        control.SetProperty("DisplayDateEnd",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Date(displayDateEnd)));
    }

    private static void NormaliseTimePicker(WebControlModel control)
    {
        // The checked cast throws OverflowException for a MinuteIncrement that does not fit an
        // int.
        var normalized = WebPickerValueRules.NormaliseTime(
            control.GetString("SelectedTime"),
            checked((int)control.GetInteger("MinuteIncrement")),
            control.GetBoolean("UseSeconds"));
        control.SetProperty("SelectedTime",
            WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Time(normalized)));
    }

    /// <summary>
    /// Yields the root first, then each slot's children depth-first, lazily; DeleteControl takes a
    /// list before changing the tree.
    /// </summary>
    private static IEnumerable<WebControlModel> SubtreeControls(WebControlModel root)
    {
        yield return root;
        foreach (var slot in root.Slots)
        {
            foreach (var child in slot.Controls)
            {
                foreach (var descendant in SubtreeControls(child))
                {
                    yield return descendant;
                }
            }
        }
    }

    /// <summary>
    /// Every control in the document is visited, and only the properties its descriptor marks as
    /// ControlReference are checked.
    /// </summary>
    private static void ClearReferencesTo(WebPageLayoutDocument document, IReadOnlySet<Guid> deletedIds)
    {
        foreach (var candidate in document.ControlsPreOrder())
        {
            foreach (var descriptor in WebControlDescriptors.Properties(candidate.Type)
                .Where(property => property.ValueKind == WebControlValueKind.ControlReference))
            {
                if (deletedIds.Contains(candidate.GetControlReference(descriptor.Name)))
                {
                    candidate.SetProperty(descriptor.Name, WebLayoutPropertyValue.FromRuntime(WebPropertyValue.NoControlReference()));
                }
            }
        }
    }

    // The control and all authored items that contribute generated
    // naming-convention members to a page class.
    public static IEnumerable<(string Name, string Type)> NavigationHandlerComponents(WebControlModel control) =>
        [(control.Name, control.Type), .. control.NavigationItemsPreOrder().Select(item => (item.Name, item.Type))];

    /// <summary>
    /// The bar must match both the Id and the exact, case-sensitive type "NavigationBar"; no match
    /// throws ArgumentException. The layout is serialized only after the delegate returns, so a
    /// delegate that throws leaves no edit behind.
    /// </summary>
    public static WebLayoutEdit EditNavigation(string code, string xml, Guid barId,
        Func<WebPageLayoutDocument, WebControlModel, string, string?> edit)
    {
        var before = Capture(code, xml);
        var document = Parse(xml);
        var bar = document.ControlsPreOrder().SingleOrDefault(control => control.Id == barId && control.Type == "NavigationBar")
            ?? throw new ArgumentException("The NavigationBar no longer exists.");
        // The delegate changes the parsed document in place and returns the page code to store.
        var pageCode = edit(document, bar, code);
        var serializedLayout = Serialize(document);
        return new WebLayoutEdit(before, Capture(pageCode!, serializedLayout));
    }

    public static WebLayoutEdit AddNavigationItem(string code, string xml, Guid barId, Guid? parentId, bool separator, bool action = false) =>
        EditNavigation(code, xml, barId, (document, bar, source) =>
        {
            // A null parentId targets the bar's top-level list.
            var children = NavigationChildren(bar, parentId);
            // The first candidate carries no number, then numbering starts at 1: "NavigationItem",
            // "NavigationItem1", "NavigationItem2".
            var prefix = separator ? "NavigationSeparator" : action ? "NavigationAction" : "NavigationItem";
            string candidate = prefix;
            int suffix = 1;
            // No item is excluded since the new one does not exist yet; for an action,
            // Name_Pressed must also be free.
            while (!NavigationNameAvailable(document, source, candidate, null, action))
            {
                candidate = prefix + suffix++;
            }
            // Separators get empty text; other items show their own name.
            children.Add(new WebNavigationBarItemModel
            { Name = candidate, Text = separator ? "" : candidate, IsSeparator = separator, IsAction = action });
            return source;
        });

    public static WebLayoutEdit UpdateNavigationItem(string code, string xml, Guid barId, Guid id,
        Action<WebNavigationBarItemModel> change) =>
        EditNavigation(code, xml, barId, (document, bar, source) =>
        {
            // change runs on the live item in the parsed document, so its edits are already
            // applied when the checks below run, and a throw drops them with the document.
            var item = NavigationItem(bar, id);
            var oldName = item.Name;
            change(item);
            // Ordinal comparison, so case-only renames are checked too.
            if (item.Name != oldName)
            {
                // The item's own old Name_Pressed is exempt, so an action can be renamed while its
                // handler exists.
                if (!NavigationNameAvailable(document, source, item.Name, item.Id, item.IsAction, exemptOldName: oldName))
                {
                    throw new ArgumentException($"'{item.Name}' conflicts with an existing page member.");
                }
                // Keep an action's handler attached to the renamed item rather
                // than leaving the page with an unconnected user method.
                if (item.IsAction)
                {
                    source = WebHandlerSource.RenameHandlerMethods(source, oldName, item.Name, item.Type);
                }
            }
            // An action, or an item without a URL that has children, cannot stay selected.
            if (bar.SelectedNavigationItemId == item.Id && (item.IsAction || (item.URL.Length == 0 && item.Children.Count > 0)))
            {
                bar.SelectedNavigationItemId = null;
            }

            return source;
        });

    public static WebLayoutEdit MoveNavigationItem(string code, string xml, Guid barId, Guid id, Guid? parentId, int index) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
        {
            var item = NavigationItem(bar, id);
            // A parent equal to the item or any of its descendants would make a cycle and is
            // refused.
            if (parentId is { } parent && item.SelfAndDescendants().Any(descendant => descendant.Id == parent))
            {
                throw new ArgumentException("A navigation item cannot move beneath itself or its descendants.");
            }
            // The old parent list is found before the item is removed from it.
            var old = NavigationParentCollection(bar, id);
            var destination = NavigationChildren(bar, parentId);
            // The index is checked after removal, so it is relative to the destination without the
            // item: moving the first of three top-level items to index 2 places it last.
            old.Remove(item);
            if (index < 0 || index > destination.Count)
            {
                throw new ArgumentException("Invalid navigation destination index.");
            }

            destination.Insert(index, item);
            // NavigationBar owns this persisted property, not NavigationItem.
            if (bar.SelectedNavigationItemId is { } selectedId)
            {
                // A move can give the selected item children, so a selected item that now has
                // children and no URL loses the selection.
                var selected = NavigationItem(bar, selectedId);
                if (selected.URL.Length == 0 && selected.Children.Count > 0)
                {
                    bar.SelectedNavigationItemId = null;
                }
            }

            return source;
        });

    public static WebLayoutEdit DeleteNavigationItem(string code, string xml, Guid barId, Guid id) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
        {
            var item = NavigationItem(bar, id);
            // Computed before removal while the tree is intact, for the
            // generated-code cleanup below.
            var removed = item.SelfAndDescendants().ToArray();
            // Only the item is detached from its parent list; its descendants go with it.
            NavigationParentCollection(bar, id).Remove(item);
            // Removing a subtree can leave the bar's selection pointing at a
            // deleted item.
            if (removed.Any(node => node.Id == bar.SelectedNavigationItemId))
            {
                bar.SelectedNavigationItemId = null;
            }

            // Every handler of the removed items goes with them.
            return WebHandlerSource.RemoveHandlerMethods(source, [.. removed.Select(node => (node.Name, node.Type))]);
        });

    public static WebLayoutEdit SelectNavigationItem(string code, string xml, Guid barId, Guid? id) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
        {
            // The given id is stored as is; null clears the selection.
            bar.SelectedNavigationItemId = id;
            return source;
        });

    /// <summary>Creates one action item's code-behind <c>Name_Pressed</c> handler
    /// as an empty method, unless the page already declares it.
    /// </summary>
    public static WebLayoutEdit CreateNavigationActionHandler(string code, string xml, Guid barId, Guid id) =>
        EditNavigation(code, xml, barId, (_, bar, source) =>
        {
            var item = NavigationItem(bar, id);
            if (!item.IsAction)
            {
                throw new ArgumentException("Only navigation actions have a Pressed handler.");
            }

            // The handler name is the item name followed by "_Pressed".
            var methodName = item.Name + "_Pressed";
            // An existing method of that name leaves the code unchanged, though the layout is
            // still re-serialized into a new edit; otherwise one block is pasted with the item
            // name mapped to itself, so no renaming takes place.
            return WebHandlerSource.DeclaredMethodNames(source).Contains(methodName)
                ? source
                : WebHandlerSource.PasteHandlerMethods(source,
                    [(item.Name, item.Name)],
                    [new ExtractedHandlerBlock(item.Name, "Pressed", methodName, 0,
                        $"Sub {methodName}()" + "\nEnd Sub")]);
        });

    /// <summary>Prevents a page or any code-behind base class contributing the
    /// same non-control name that the navigation runtime adds as a member.</summary>
    public static void ValidateNavigationInheritedMembers(string code, string xml, IEnumerable<SourceFile> sources)
    {
        // Navigation items of every control on the page are collected; without any there is
        // nothing to check.
        var items = Parse(xml).ControlsPreOrder()
            .SelectMany(control => control.NavigationItemsPreOrder()).ToArray();
        if (items.Length == 0)
        {
            return;
        }

        var parser = new SourceMemberParser();
        var projectSources = sources.ToArray();
        var inherited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The inherits chain is walked from the page; parsed.Add returns false on a repeated base
        // name, so a cycle ends the walk.
        var baseName = parser.Parse(code)?.InheritsClause;
        while (baseName is not null && parsed.Add(baseName))
        {
            // A base type known to the StdLib web catalog ends the walk, and its members are not
            // collected here.
            if (Telsaren.StdLib.StdLibMetadata.WebCatalog.ContainsType(baseName))
            {
                break;
            }
            // A base is found by source name first, then by parsing each project source and
            // comparing its type name.
            var sourceFile = projectSources.FirstOrDefault(source => source.Name.Equals(baseName, StringComparison.OrdinalIgnoreCase))
                ?? projectSources.FirstOrDefault(source => parser.Parse(source.Code)?.TypeName.Equals(baseName, StringComparison.OrdinalIgnoreCase) == true);
            var parsedSource = sourceFile is null ? null : parser.Parse(sourceFile.Code);
            // A base that cannot be found or parsed ends the walk without error.
            if (parsedSource is null)
            {
                break;
            }
            inherited.UnionWith(parsedSource.Members.Select(member => member.Name));
            // A base that is itself a Web page with a layout also contributes its control and
            // navigation item names.
            if (sourceFile!.Kind == SourceKind.WebPage && sourceFile.Layout is not null)
            {
                inherited.UnionWith(Parse(sourceFile.Layout).ControlsPreOrder()
                    .SelectMany(NavigationHandlerComponents).Select(member => member.Name));
            }
            baseName = parsedSource.InheritsClause;
        }

        // The first item whose name is among the inherited names throws; success returns nothing.
        foreach (var item in items)
        {
            if (inherited.Contains(item.Name))
            {
                throw new ArgumentException($"Navigation item '{item.Name}' conflicts with an inherited page member.");
            }
        }
    }

    /// <summary>
    /// An id that matches no item in the bar throws ArgumentException.
    /// </summary>
    private static WebNavigationBarItemModel NavigationItem(WebControlModel bar, Guid id) =>
        bar.NavigationItemsPreOrder().SingleOrDefault(item => item.Id == id) ?? throw new ArgumentException("The navigation item no longer exists.");

    /// <summary>
    /// null means the bar's top-level list; otherwise the children of the found item, which throws
    /// if it is gone.
    /// </summary>
    private static List<WebNavigationBarItemModel> NavigationChildren(WebControlModel bar, Guid? id) =>
        id is null ? bar.NavigationItems : NavigationItem(bar, id.Value).Children;

    /// <summary>
    /// Top-level items are found directly, nested ones by finding the node whose children hold the
    /// id; First throws InvalidOperationException if none does.
    /// </summary>
    private static List<WebNavigationBarItemModel> NavigationParentCollection(WebControlModel bar, Guid id)
    {
        if (bar.NavigationItems.Any(item => item.Id == id))
        {
            return bar.NavigationItems;
        }
        // Search the tree rather than storing serializable parent back-links.
        return bar.NavigationItemsPreOrder().First(item => item.Children.Any(child => child.Id == id)).Children;
    }

    private static bool NavigationNameAvailable(
        WebPageLayoutDocument document,
        string code,
        string name,
        Guid? excluding,
        bool action = false,
        string? exemptOldName = null)
    {
        // The name must pass the navigation name rules and match no control, no component, no
        // other navigation item (the excluded id is the item itself) and no WebPage library
        // member, all compared without regard to case.
        if (!WebNavigationBarValidation.IsName(name, false)
            || document.ControlsPreOrder().Any(control => control.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            || document.Components.Any(component => component.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            || document.ControlsPreOrder().SelectMany(control => control.NavigationItemsPreOrder())
                .Any(item => item.Id != excluding && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            || Telsaren.StdLib.StdLibMetadata.WebCatalog.GetMember("WebPage", name) is not null)
        {
            return false;
        }

        // Only this page's code is parsed; unparseable code contributes no names.
        var parsed = new SourceMemberParser().Parse(code);
        var inherited = parsed is null
            ? new HashSet<string>()
            : new HashSet<string>(parsed.Members.Select(member => member.Name), StringComparer.OrdinalIgnoreCase);
        // An action cannot take a name whose `Name_Pressed` handler would
        // collide with an existing member. A rename's own old `_Pressed` is
        // exempted.
        if (action && exemptOldName is not null)
        {
            inherited.Remove(exemptOldName + "_Pressed");
        }
        // The name itself may not be a member, and for an action neither may Name_Pressed.
        return !inherited.Contains(name) && (!action || !inherited.Contains(name + "_Pressed"));
    }
}
