using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    // MARK: - Duplicate / Paste

    /// <summary>Copies one source control into a new id, recording its handler code for the pair pass.</summary>
    private Guid CopyLeaf(MobileLayoutDocument proposed, MobileLayoutControl source,
        List<(string SourceFieldName, string NewFieldName, string ControlType, string HandlerCode)> handlerCopies,
        Func<MobileLayoutControl, string> handlerCode)
    {
        // Only the last dot-separated segment seeds the name, so a class name "A.B.Slider" gives
        // the base "Slider".
        var sourceName = source.ClassName.Split('.').Last();
        var newId = Guid.NewGuid();
        // Non-visual sources get a timer name instead of one built from the class name.
        var name = source.IsNonVisual ? GenerateTimerName(proposed) : GenerateUniqueName(proposed, sourceName, null);
        // The property dictionary is copied rather than shared, so editing the copy never changes
        // the source. Keys compare ordinally.
        var clone = new MobileLayoutControl
        {
            Id = newId,
            Name = name,
            Type = source.Type,
            InstanceClass = source.InstanceClass,
            Scope = source.Scope,
            Sizing = source.Sizing,
            IsDesignerLocked = source.IsDesignerLocked,
            ExpanderSizing = source.ExpanderSizing,
            InitialProperties = new Dictionary<string, string>(source.InitialProperties, StringComparer.Ordinal)
        };
        proposed.Controls.Add(newId, clone);
        // Handler code is looked up by the source's name and recorded against the copy's new name.
        handlerCopies.Add((source.Name, name, source.Type.ToString(), handlerCode(source)));
        return newId;
    }

    /// <summary>
    /// Copies the selection into a proposed document and commits it. A duplicated row, column or
    /// expander brings its contents along with fresh ids, and a selected footer row is copied into
    /// the primary group.
    ///
    /// The copies of the selection's handlers are appended to the page code together with the
    /// source-to-copy control pairs; when that append is rejected, nothing is committed.
    /// </summary>
    public bool DuplicateSelection()
    {
        // With no document or no selection there is nothing to copy, and no rejection is reported.
        if (_document == null || this.Session.SelectedControlIds.Count == 0) return false;
        // All edits go to a deep clone, so a rejected handler append or a failed commit leaves the
        // current document untouched.
        var proposed = _document.DeepClone();
        var selected = this.Session.SelectedControlIds.ToHashSet();
        var created = new List<Guid>();
        var handlerCopies = new List<(string SourceFieldName, string NewFieldName, string ControlType, string HandlerCode)>();
        foreach (var slot in new[] { MobileLayoutGroupSlot.Primary, MobileLayoutGroupSlot.Secondary })
        {
            var arrangement = slot == MobileLayoutGroupSlot.Primary
                ? proposed.PrimaryControlIds : proposed.SecondaryControlIds;
            created.AddRange(CopyGroupContents(proposed, arrangement, source => CopyLeaf(proposed, source, handlerCopies, c => MobileDesignerHandlerCopy.Extract(_page.Code, c))));
        }
        if (proposed.FooterRowId is Guid footer && selected.Contains(footer))
            proposed.PrimaryControlIds.Add(CopyRow(proposed, footer, handlerCopies, created));
        // The rows are listed before copying, so rows added by the copy are not themselves
        // visited.
        foreach (var row in RowsInDocumentOrder(proposed).Where(r => selected.Contains(r.Id)).ToList())
            created.AddRange(CopyGroupContents(proposed, row.ChildIds, source => CopyLeaf(proposed, source, handlerCopies, c => MobileDesignerHandlerCopy.Extract(_page.Code, c))));
        foreach (var column in ColumnsInDocumentOrder(proposed).Where(c => selected.Contains(c.Id)).ToList())
            created.AddRange(CopyGroupContents(proposed, column.ChildIds, source => CopyLeaf(proposed, source, handlerCopies, c => MobileDesignerHandlerCopy.Extract(_page.Code, c))));
        foreach (var expander in ExpandersInDocumentOrder(proposed).Where(e => selected.Contains(e.Id)).ToList())
            created.AddRange(CopyGroupContents(proposed, expander.ExpanderChildIds, source => CopyLeaf(proposed, source, handlerCopies, c => MobileDesignerHandlerCopy.Extract(_page.Code, c))));
        // Components are read from the original document, so copies made earlier in this pass are
        // never visited.
        foreach (var component in _document.NonVisualComponents.Where(c => selected.Contains(c.Id)))
            created.Add(CopyLeaf(proposed, component, handlerCopies, c => MobileDesignerHandlerCopy.Extract(_page.Code, c)));
        // Handler code is appended before the commit. On rejection the reason is reported and the
        // proposed document is dropped.
        if (!MobileDesignerHandlerCopy.TryAppend(_page.Code, handlerCopies, out var proposedPageCode, out var rejectionReason))
        {
            Reject(rejectionReason);
            return false;
        }
        // An empty result commits nothing. The selection moves only after a successful commit.
        if (created.Count == 0 || !CommitDocument(proposed, proposedPageCode)) return false;
        SelectControls(created);
        return true;
    }

    /// <summary>Copies each selected item of one list (a group, or a row's, column's or
    /// expander's children) with fresh ids, placing each copy right after its source; returns the
    /// copies' ids.</summary>
    private List<Guid> CopyGroupContents(MobileLayoutDocument proposed, List<Guid> ids, Func<MobileLayoutControl, Guid> copyLeaf)
    {
        var copies = new List<Guid>();
        foreach (var id in ids.Where(Session.SelectedControlIds.Contains).ToList())
        {
            if (CopyItem(proposed, id, copyLeaf) is not Guid copy) continue;
            ids.Insert(ids.IndexOf(id) + 1, copy);
            copies.Add(copy);
        }
        return copies;
    }

    /// <summary>Copies a row (the footer row) with its contents under fresh ids.</summary>
    private Guid CopyRow(MobileLayoutDocument proposed, Guid rowId,
        List<(string SourceFieldName, string NewFieldName, string ControlType, string HandlerCode)> handlerCopies, List<Guid> created)
    {
        var copy = CopyItem(proposed, rowId, source => CopyLeaf(proposed, source, handlerCopies,
            c => MobileDesignerHandlerCopy.Extract(_page.Code, c)))!.Value;
        created.Add(copy);
        return copy;
    }

    // A row, column or expander is copied whole, its children included; a leaf through copyLeaf.
    private Guid? CopyItem(MobileLayoutDocument proposed, Guid id, Func<MobileLayoutControl, Guid> copyLeaf)
    {
        if (proposed.Rows.TryGetValue(id, out var row))
        {
            var rowCopy = new MobileLayoutRow { Id = Guid.NewGuid(), Name = GenerateUniqueName(proposed, "Row"), Sizing = row.Sizing, IsDesignerLocked = row.IsDesignerLocked };
            proposed.Rows.Add(rowCopy.Id, rowCopy);
            foreach (var child in row.ChildIds.ToList())
                if (CopyItem(proposed, child, copyLeaf) is Guid childCopy) rowCopy.ChildIds.Add(childCopy);
            return rowCopy.Id;
        }
        if (proposed.Columns.TryGetValue(id, out var column))
        {
            var columnCopy = new MobileLayoutColumn
            {
                Id = Guid.NewGuid(),
                Name = GenerateUniqueName(proposed, column.IsSection ? nameof(MobileLayoutControlType.Section) : "Column"),
                Sizing = column.Sizing,
                IsDesignerLocked = column.IsDesignerLocked,
                Section = column.Section,
            };
            proposed.Columns.Add(columnCopy.Id, columnCopy);
            foreach (var child in column.ChildIds.ToList())
                if (CopyItem(proposed, child, copyLeaf) is Guid childCopy) columnCopy.ChildIds.Add(childCopy);
            return columnCopy.Id;
        }
        if (!proposed.Controls.TryGetValue(id, out var control)) return null;
        var copy = copyLeaf(control);
        foreach (var child in control.ExpanderChildIds.ToList())
            if (CopyItem(proposed, child, copyLeaf) is Guid childCopy) proposed.Controls[copy].ExpanderChildIds.Add(childCopy);
        return copy;
    }

    /// <summary>Where pasted controls go: the current insertion point.</summary>
    private MobileDesignerInsertionTarget ResolvePasteDestination() => ResolveInsertionPoint();

    // MARK: - Insertion

    /// <summary>
    /// Inserts a new control from the palette at the current insertion point. Rows, columns and
    /// sections have their own insertion paths. A timer joins no arrangement; every other control
    /// goes into the insertion point's row, column or expander, otherwise into its group. The name
    /// is generated and unique, and the new control becomes the selection.
    /// </summary>
    public bool AddControl(string typeName)
    {
        if (_document == null) { Reject("The page layout could not be loaded, so no edit can be committed."); return false; }
        // Type names compare case-insensitively. Rows, columns and sections bypass the palette
        // lookup.
        if (typeName.Equals(nameof(MobileLayoutControlType.Row), StringComparison.OrdinalIgnoreCase)) return AddRow();
        if (typeName.Equals(nameof(MobileLayoutControlType.Column), StringComparison.OrdinalIgnoreCase)) return AddColumn();
        if (typeName.Equals(nameof(MobileLayoutControlType.Section), StringComparison.OrdinalIgnoreCase)) return AddSection();
        // Names the palette cannot resolve are rejected with a message and change nothing.
        if (!TryResolvePaletteControl(typeName, out var type, out var instanceClass))
        {
            Reject($"A Mobile page cannot contain a '{typeName}' control.");
            return false;
        }

        var proposed = _document.DeepClone();
        var id = Guid.NewGuid();
        // Other names use the last segment of the instance class, falling back to the type name,
        // so "A.B.Card" gives the base "Card".
        var name = type == MobileLayoutControlType.Timer
            ? GenerateTimerName(proposed)
            : GenerateUniqueName(proposed, (instanceClass ?? type.ToString()).Split('.').Last());
        // A Label and an Expander start with their generated name as text. Types not listed start
        // with no properties.
        var control = new MobileLayoutControl
        {
            Id = id,
            Name = name,
            Type = type,
            Sizing = MobileControlSizing.ForType(type),
            InstanceClass = instanceClass,
            InitialProperties = type switch
            {
                MobileLayoutControlType.Button => new Dictionary<string, string>(StringComparer.Ordinal) { ["Text"] = "Button" },
                MobileLayoutControlType.Label => new Dictionary<string, string>(StringComparer.Ordinal) { ["Text"] = name },
                MobileLayoutControlType.MarkdownView => new Dictionary<string, string>(StringComparer.Ordinal) { ["MarkdownText"] = "## Markdown\n\nWrite **formatted text** here." },
                MobileLayoutControlType.Slider => new Dictionary<string, string>(StringComparer.Ordinal) { ["Value"] = "50" },
                MobileLayoutControlType.Tree => new Dictionary<string, string>(StringComparer.Ordinal) { ["Nodes"] = "Item 1\n    Item 2\nItem 3" },
                MobileLayoutControlType.Expander => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Text"] = name,
                    ["Expanded"] = bool.TrueString
                },
                _ => new Dictionary<string, string>(StringComparer.Ordinal)
            }
        };
        proposed.Controls.Add(id, control);
        if (type == MobileLayoutControlType.Timer)
        {
            // A timer is not a member of any arrangement: committing the document keeps it on the
            // page, and the selection lets the author set it up straight away.
            if (!CommitDocument(proposed, null)) return false;
            SelectControl(id);
            return true;
        }
        // The insertion point's ids are valid in the proposed document, because it is a deep clone
        // of the current one.
        var target = ResolveInsertionPoint();
        if (type == MobileLayoutControlType.Expander) target = AtGroupLevel(target); // an Expander is a group's member, never a column's
        // Row, then column, then expander is checked; the first one set decides, and the group is
        // the fallback.
        if (target.RowId is Guid rowId)
        {
            InsertAtChildPosition(proposed.Rows[rowId].ChildIds, target, id);
            // A row child that is centred or end-aligned is placed at the origin corner rather than
            // left floating in the row with nothing to say where it sits.
            var sizing = proposed.Controls[id].Sizing;
            if (sizing.HorizontalAlignment is MobileHorizontalAlignment.Center or MobileHorizontalAlignment.End)
            {
                // The sizing is replaced by a copy in which only the horizontal alignment differs.
                proposed.Controls[id].Sizing = sizing with { HorizontalAlignment = MobileHorizontalAlignment.Start };
            }
        }
        else if (target.ColumnId is Guid columnId)
        {
            InsertAtChildPosition(proposed.Columns[columnId].ChildIds, target, id);
        }
        else if (target.ExpanderId is Guid expanderId)
        {
            InsertAtChildPosition(proposed.Controls[expanderId].ExpanderChildIds, target, id);
        }
        else
        {
            InsertAtChildPosition(target.Group == MobileLayoutGroupSlot.Primary ? proposed.PrimaryControlIds : proposed.SecondaryControlIds, target, id);
        }
        if (!CommitDocument(proposed, null)) return false;
        SelectControl(id);
        return true;
    }

    /// <summary>Inserts a control at the visual slot its point addresses; otherwise appends to the group.</summary>
    private static void InsertAtChildPosition(List<Guid> ids, MobileDesignerInsertionTarget target, Guid id)
    {
        // When both anchors are set, the before-anchor wins.
        if (target.BeforeControlId is Guid before)
        {
            var index = IndexOfControl(ids, before);
            // An anchor that is not in the list appends at the end instead of failing. With three
            // ids and the anchor at index 1, the new id goes to index 1.
            ids.Insert(index < 0 ? ids.Count : index, id);
        }
        else if (target.AfterControlId is Guid after)
        {
            var index = IndexOfControl(ids, after);
            // After an anchor at index 1 the new id goes to index 2. A missing anchor also
            // appends.
            ids.Insert(index < 0 ? ids.Count : index + 1, id);
        }
        else
        {
            ids.Add(id);
        }
    }

    // MARK: - Trees

    /// <summary>
    /// Inserts a row at the current insertion point: into the insertion point's column or expander,
    /// otherwise into the group, placed relative to the insertion point's row when there is one.
    /// </summary>
    public bool AddRow()
    {
        if (_document == null) { Reject("The page layout could not be loaded, so no edit can be committed."); return false; }
        var proposed = _document.DeepClone();
        var id = Guid.NewGuid();
        proposed.Rows.Add(id, new MobileLayoutRow { Id = id, Name = GenerateUniqueName(proposed, nameof(MobileLayoutControlType.Row)) });
        var target = ResolveInsertionPoint();
        if (target.ColumnId is Guid columnId)
        {
            InsertAtChildPosition(proposed.Columns[columnId].ChildIds, target, id);
            if (!CommitDocument(proposed, null)) return false;
            SelectControl(id);
            return true;
        }
        if (target.ExpanderId is Guid expanderId) // the row joins the expander's contents
        {
            InsertAtChildPosition(proposed.Controls[expanderId].ExpanderChildIds, target, id);
            if (!CommitDocument(proposed, null)) return false;
            SelectControl(id);
            return true;
        }
        // Inside a row, a new group-level target carrying that row's id is built, so the new row
        // is placed relative to that row in the group rather than nested inside it.
        var groupTarget = target.RowId is Guid rowId
            ? new MobileDesignerInsertionTarget(target.Group, null, RowId: rowId)
            : target;
        InsertAtChildPosition(groupTarget.Group == MobileLayoutGroupSlot.Primary ? proposed.PrimaryControlIds : proposed.SecondaryControlIds, groupTarget, id);
        if (!CommitDocument(proposed, null)) return false;
        SelectControl(id);
        return true;
    }

    /// <summary>
    /// Inserts a column: inside the insertion point's row when that row accepts columns, otherwise
    /// in a new row of its own at group level.
    /// </summary>
    public bool AddColumn()
    {
        if (_document == null) { Reject("The page layout could not be loaded, so no edit can be committed."); return false; }
        var proposed = _document.DeepClone();
        var id = Guid.NewGuid();
        proposed.Columns.Add(id, new MobileLayoutColumn { Id = id, Name = GenerateUniqueName(proposed, nameof(MobileLayoutControlType.Column)) });
        var target = ResolveInsertionPoint();
        // Acceptance is asked of the committed document; the new column exists only in the
        // proposed one.
        if (target.RowId is Guid rowId && this._document.RowAcceptsColumns(rowId))
        {
            InsertAtChildPosition(proposed.Rows[rowId].ChildIds, target, id);
            if (!CommitDocument(proposed, null)) return false;
            SelectControl(id);
            return true;
        }
        // With no row that accepts columns, the column is wrapped in a fresh row at group level.
        // The column, not the wrapper row, becomes the selection.
        var row = Guid.NewGuid();
        proposed.Rows.Add(row, new MobileLayoutRow { Id = row, Name = GenerateUniqueName(proposed, nameof(MobileLayoutControlType.Row)) });
        proposed.Rows[row].ChildIds.Add(id);
        var direct = AtGroupLevel(target);
        InsertAtChildPosition(direct.Group == MobileLayoutGroupSlot.Primary ? proposed.PrimaryControlIds : proposed.SecondaryControlIds, direct, row);
        if (!CommitDocument(proposed, null)) return false;
        SelectControl(id);
        return true;
    }

    /// <summary>
    /// Inserts a section: an empty column carrying an empty section header, placed at group level
    /// at the insertion point.
    /// </summary>
    private bool AddSection()
    {
        // Only AddControl calls this, and it has already rejected a null document.
        var proposed = _document!.DeepClone();
        var id = Guid.NewGuid();
        // The empty header texts are what make this column a section.
        proposed.Columns.Add(id, new MobileLayoutColumn
        {
            Id = id,
            Name = GenerateUniqueName(proposed, nameof(MobileLayoutControlType.Section)),
            Section = new MobileSectionText("", "")
        });
        var target = AtGroupLevel(ResolveInsertionPoint());
        InsertAtChildPosition(target.Group == MobileLayoutGroupSlot.Primary ? proposed.PrimaryControlIds : proposed.SecondaryControlIds, target, id);
        if (!CommitDocument(proposed, null)) return false;
        SelectControl(id);
        return true;
    }

    /// <summary>Whether a palette control could be dropped at this model point: the whole
    /// layout evaluates and the point sits in the padded rectangle, outside the local keyboard's rect.</summary>
    public bool CanInsertPaletteDrop(double x, double y)
    {
        // A null arrangement means the layout did not evaluate, so no drop is allowed.
        var arrangement = EvaluateEditingArrangement();
        return arrangement is not null
            && Contains(arrangement.Geometry.Padded, x, y)
            && !arrangement.Geometry.LocalKeyboard.Any(rectangle => Contains(rectangle, x, y));
    }

    /// <summary>The kind of element a dragged palette entry of this control type is.</summary>
    internal static MobileDraggedKind DraggedKindOf(string controlType)
    {
        // Matching ignores case, and every other name, unknown ones included, counts as a leaf.
        if (controlType.Equals(nameof(MobileLayoutControlType.Row), StringComparison.OrdinalIgnoreCase)) return MobileDraggedKind.Row;
        if (controlType.Equals(nameof(MobileLayoutControlType.Column), StringComparison.OrdinalIgnoreCase)) return MobileDraggedKind.Column;
        if (controlType.Equals(nameof(MobileLayoutControlType.Expander), StringComparison.OrdinalIgnoreCase)) return MobileDraggedKind.Expander;
        // A section counts as its own kind even though it is stored as a column.
        if (controlType.Equals(nameof(MobileLayoutControlType.Section), StringComparison.OrdinalIgnoreCase)) return MobileDraggedKind.Section;
        return MobileDraggedKind.Leaf;
    }
}
