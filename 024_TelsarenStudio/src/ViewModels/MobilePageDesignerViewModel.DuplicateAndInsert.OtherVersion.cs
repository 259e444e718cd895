using System.Collections.Immutable;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The visual organisation pipeline (§3.4.31): Select → Copy → Paste / Duplicate
/// (within reach) and Cut → Paste (a move).
/// </summary>
public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    // ---------- duplicate (§3.4.31.3) ----------

    /// <summary>
    /// Clones the selection — a contiguous sibling run containing no root row — as one
    /// whole-structure set and inserts it immediately after the source run, duplicating any
    /// TelsaRen handler bodies under fresh clone names. The clone is selected afterwards.
    /// </summary>
    public bool DuplicateSelection()
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;

        // All edits go to a deep copy, so the live document is left untouched when any later step
        // rejects or the commit fails.
        var proposed = _document.DeepClone();
        // A set gives constant-time membership tests while each container's children are scanned
        // for selected runs.
        var selected = Session.SelectedControlIds.ToHashSet();
        var created = new List<Guid>();
        var handlerCopies = new List<(string Handler, string EventAmend, string SetAmend, string CloneName)>();

        // Runs can sit at either group root, inside rows, inside columns or inside expander
        // bodies, so each kind of container is visited in turn.
        foreach (var group in new[] { MobileLayoutGroupSlot.Primary, MobileLayoutGroupSlot.Secondary })
        {
            var ids = group == MobileLayoutGroupSlot.Primary
                ? proposed.PrimaryControlIds : proposed.SecondaryControlIds;
            DuplicateRun(proposed, ids, ids, selected, created, handlerCopies);
        }
        // The container lists are materialised with ToList before duplication, so inserting clones
        // does not change the sequence being enumerated.
        foreach (var row in RowsInDocumentOrder(proposed).Where(r => r.ChildIds.Count > 0).ToList())
            DuplicateRun(proposed, row.ChildIds, row.ChildIds, selected, created, handlerCopies);
        foreach (var column in ColumnsInDocumentOrder(proposed).Where(c => c.ChildIds.Count > 0).ToList())
            DuplicateRun(proposed, column.ChildIds, column.ChildIds, selected, created, handlerCopies);
        foreach (var expander in ExpandersInDocumentOrder(proposed)
                     .Where(e => e.ExpanderChildIds.Count > 0).ToList())
            DuplicateRun(proposed, expander.ExpanderChildIds, expander.ExpanderChildIds,
                selected, created, handlerCopies);

        // Handler copies are appended to the page code before the document is committed, so a
        // rejected code amendment leaves both the layout and the code unchanged.
        if (!MobileDesignerHandlerCopy.TryAppend(_page.Code, handlerCopies, out var code, out var message))
        {
            Reject(message!);
            return false;
        }
        // An empty selection match creates nothing; that returns false without committing, even
        // though the code step succeeded.
        if (created.Count == 0 || !CommitDocument(proposed, code)) return false;

        // Selection moves to the clones only after a successful commit, so a failed commit keeps
        // the original selection.
        SelectControls(created);
        return true;
    }

    // ---------- paste destinations (§INSERTION-R10) ----------

    /// <summary>
    /// Where a Paste inserts into the designer's editing tree.
    /// </summary>
    private MobileDesignerInsertionTarget ResolvePasteDestination() => ResolveInsertionPoint();

    // ---------- palette insertion (§3.4.31 PALETTE-INSERT) ----------

    /// <summary>
    /// Inserts a new control of the named palette kind. <c>Row</c> and <c>Column</c> are
    /// containers; everything else is a leaf bound to its palette class. The new control is
    /// named after its type name, made unique within the document. It lands at the resolved
    /// insertion point and is selected.
    /// </summary>
    public bool AddControl(string typeName)
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }
        // Row and Column are matched case-insensitively and never reach the palette class lookup,
        // because they are containers rather than leaves.
        if (typeName.Equals("Row", StringComparison.OrdinalIgnoreCase)) return AddRow();
        if (typeName.Equals("Column", StringComparison.OrdinalIgnoreCase)) return AddColumn();

        if (!TryResolvePaletteControl(typeName, out var leafType, out var instanceClass))
        {
            Reject($"A Mobile page cannot contain a '{typeName}' control.");
            return false;
        }

        // The new control takes the last segment of its class (or type) name, made unique.
        var proposed = _document.DeepClone();
        var id = Guid.NewGuid();
        // A dotted class name contributes only its last segment, so a class such as "A.B.Gauge"
        // yields a base name of "Gauge" before uniquing.
        var name = GenerateUniqueName(
            proposed, (instanceClass ?? leafType.ToString()).Split('.').Last());
        var control = new MobileLayoutControl
        {
            Id = id,
            Name = name,
            Type = leafType,
            Sizing = MobileControlSizing.ForType(leafType),
            InstanceClass = instanceClass,
            // A fresh button gets legible text, a fresh label its own name.
            InitialProperties = leafType switch
            {
                MobileLayoutControlType.Button => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Text"] = "Button",
                },
                MobileLayoutControlType.Label => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Text"] = name,
                },
                // A fresh slider carries a mid-range position.
                MobileLayoutControlType.Slider => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Value"] = "50",
                },
                // A fresh list or tree carries visible sample rows or nodes.
                MobileLayoutControlType.List => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Rows"] = "Item 1\nItem 2\nItem 3",
                },
                MobileLayoutControlType.Tree => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Nodes"] = "Item 1\n    Item 2\nItem 3",
                },
                // A fresh expander starts expanded with its own name as text.
                MobileLayoutControlType.Expander => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Text"] = name,
                    ["Expanded"] = "True",
                },
                _ => new Dictionary<string, string>(StringComparer.Ordinal),
            },
        };
        // The control is registered in the control table before placement; the insertion steps
        // below only add its id to a child list.
        proposed.Controls.Add(id, control);

        // An expander never goes into a row, column or expander: the branches below rebuild the
        // target with only its group and an after-anchor id, so it joins the group.
        var target = ResolveInsertionPoint();
        // An expander drops the resolved position and is placed after the anchoring row.
        if (leafType == MobileLayoutControlType.Expander && target.RowId is { } expanderRowId)
        {
            // The anchor id is passed in the third position, AfterControlId, so the group branch
            // places the expander after that row (appending it when the row is not a group member).
            target = new MobileDesignerInsertionTarget(
                target.Group, null, expanderRowId, null, null, null);
        }
        else if (leafType == MobileLayoutControlType.Expander
            && target.ColumnId is { } expanderColumnId)
        {
            // Within a column, the column's owning row is the anchor.
            target = new MobileDesignerInsertionTarget(
                target.Group, null, OwnerIdOfColumn(expanderColumnId),
                null, null, null);
        }
        else if (leafType == MobileLayoutControlType.Expander && target.ExpanderId is { } nestedExpanderId)
        {
            // An expander anchored on another expander is placed after that expander, its id
            // passed as AfterControlId.
            target = new MobileDesignerInsertionTarget(
                target.Group, null, nestedExpanderId, null, null, null);
        }
        // Branch order matters: a row anchor wins over a column or expander anchor, and the group
        // roots are the fallback only when no container is resolved.
        if (target.RowId is { } rowId)
        {
            InsertAtChildPosition(proposed.Rows[rowId].ChildIds, target, id);
            // Horizontal Stretch means "fill my column": a lone control added to a row owns a
            // whole column that then hides later siblings, so a fresh control in a row starts
            // Start-aligned. Column additions keep Stretch - filling the column is apt there.
            var once = proposed.Controls[id].Sizing;
            // Fill is treated the same as Stretch, so both are reset to Start in a row.
            if (once.HorizontalAlignment is MobileHorizontalAlignment.Stretch or MobileHorizontalAlignment.Fill)
            {
                proposed.Controls[id].Sizing = once with
                {
                    HorizontalAlignment = MobileHorizontalAlignment.Start,
                };
            }
        }
        else if (target.ColumnId is { } columnId)
        {
            InsertAtChildPosition(proposed.Columns[columnId].ChildIds, target, id);
        }
        else if (target.ExpanderId is { } expanderId)
        {
            InsertAtChildPosition(proposed.Controls[expanderId].ExpanderChildIds, target, id);
        }
        else if (target.Group == MobileLayoutGroupSlot.Primary)
        {
            InsertAtChildPosition(proposed.PrimaryControlIds, target, id);
        }
        else
        {
            InsertAtChildPosition(proposed.SecondaryControlIds, target, id);
        }
        // A failed commit leaves the selection untouched and reports false.
        if (!CommitDocument(proposed)) return false;
        SelectControl(id);
        return true;
    }

    /// <summary>
    /// Inserts <paramref name="id"/> at the resolved insertion target's position: before or
    /// after the anchoring control, else appended.
    /// </summary>
    private static void InsertAtChildPosition(
        List<Guid> ids, MobileDesignerInsertionTarget target, Guid id)
    {
        if (target.BeforeControlId is { } before)
        {
            // An anchor that is no longer in the list gives -1, and the id is then appended at the
            // end instead of throwing.
            var anchor = IndexOfControl(ids, before);
            ids.Insert(anchor < 0 ? ids.Count : anchor, id);
        }
        else if (target.AfterControlId is { } after)
        {
            var anchor = IndexOfControl(ids, after);
            // Inserting after the anchor means index + 1; with three ids and the anchor at index
            // 1, the new id lands at index 2.
            ids.Insert(anchor < 0 ? ids.Count : anchor + 1, id);
        }
        else
        {
            ids.Add(id);
        }
    }

    /// <summary>
    /// Inserts an empty Row container at the resolved insertion point and selects it: into
    /// the selected column or expander body, else into the group root.
    /// PALETTE-INSERT / ROW-COLUMN-MODEL §5.1.
    /// </summary>
    public bool AddRow()
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }
        var proposed = _document.DeepClone();
        var row = new MobileLayoutRow { Id = Guid.NewGuid() };
        row.Name = GenerateUniqueName(proposed, "Row");
        proposed.Rows.Add(row.Id, row);

        // A row is placed inside a column or expander body when one is resolved; a row anchor only
        // picks the group, since rows are not nested directly in rows here.
        var target = ResolveInsertionPoint();
        if (target.ColumnId is { } columnId)
        {
            // Into this column.
            InsertAtChildPosition(proposed.Columns[columnId].ChildIds, target, row.Id);
        }
        else if (target.ExpanderId is { } expanderId)
        {
            // Into the expander's body.
            InsertAtChildPosition(proposed.Controls[expanderId].ExpanderChildIds, target, row.Id);
        }
        else if (target.RowId is { } anchoredRowId)
        {
            // Anchored on a row: the new row is appended to the group root.
            var nestedTarget = new MobileDesignerInsertionTarget(
                target.Group, null, anchoredRowId, null, null, null);
            InsertAtChildPosition(
                nestedTarget.Group == MobileLayoutGroupSlot.Primary
                    ? proposed.PrimaryControlIds : proposed.SecondaryControlIds,
                nestedTarget, row.Id);
        }
        else
        {
            // Group root (nothing selected): append after its root children.
            InsertAtChildPosition(
                (target.Group == MobileLayoutGroupSlot.Primary
                    ? proposed.PrimaryControlIds : proposed.SecondaryControlIds),
                target, row.Id);
        }
        if (!CommitDocument(proposed)) return false;
        // Fresh empty rows are selectable.
        SelectControl(row.Id);
        return true;
    }

    /// <summary>
    /// Inserts a Column container and selects it: into the selected row when that row is
    /// not inside a column, else into a fresh row placed in the group root.
    /// PALETTE-INSERT / ROW-COLUMN-MODEL §6.1.
    /// </summary>
    public bool AddColumn()
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }
        var proposed = _document.DeepClone();
        var column = new MobileLayoutColumn { Id = Guid.NewGuid() };
        column.Name = GenerateUniqueName(proposed, "Column");
        proposed.Columns.Add(column.Id, column);
        var target = ResolveInsertionPoint();
        // The column-membership check reads the committed document, not the proposed copy; the two
        // agree here because only a new column has been added so far.
        if (target.RowId is { } rowId
            && _document.ColumnOf(rowId) is null)
        {
            // Into the row: a column appended (or inserted) within it.
            InsertAtChildPosition(proposed.Rows[rowId].ChildIds, target, column.Id);
        }
        else
        {
            // Otherwise the column gets a fresh pane row in the group root.
            var paneRowId = Guid.NewGuid();
            // A column cannot sit at a group root, so it is wrapped in a fresh row, and that row
            // is what goes into the root.
            proposed.Rows.Add(paneRowId, new MobileLayoutRow
            {
                Id = paneRowId,
                Name = GenerateUniqueName(proposed, "Row"),
            });
            // The pane row is named after the column was registered, so the two names are made
            // unique against the same proposed document.
            proposed.Rows[paneRowId].ChildIds.Add(column.Id);
            Guid? anchoredRowId = null;
            // A row anchor, or the owning row of a column anchor, only decides the group; the
            // rebuilt target has no before or after, so the pane row is appended.
            if (target.RowId is { } proxyRowId) anchoredRowId = proxyRowId;
            else if (target.ColumnId is { } columnId) anchoredRowId = OwnerIdOfColumn(columnId);
            var paneTarget = anchoredRowId is { } anchorId
                ? new MobileDesignerInsertionTarget(
                    target.Group, null, anchorId, null, null, null)
                : target;
            InsertAtChildPosition(
                paneTarget.Group == MobileLayoutGroupSlot.Primary
                    ? proposed.PrimaryControlIds : proposed.SecondaryControlIds,
                paneTarget, paneRowId);
        }
        if (!CommitDocument(proposed)) return false;
        // Fresh empty columns are selectable.
        SelectControl(column.Id);
        return true;
    }

    // ---------- drop landing (§3.4.31 PALETTE-INSERT) ----------

    /// <summary>
    /// Whether a palette drop at the given arrangement coordinates inserts a control:
    /// inside the editing arrangement's padded region and outside any keyboard rectangle.
    /// PALETTE-INSERT.
    /// </summary>
    public bool CanInsertPaletteDrop(double x, double y)
    {
        var arrangement = EvaluateEditingArrangement();
        // An arrangement that cannot be evaluated rejects every drop; a point inside the padded
        // region is still rejected when any keyboard rectangle contains it.
        return arrangement is not null
            && Contains(arrangement.Geometry.Padded, x, y)
            && !arrangement.Geometry.LocalKeyboard.Any(
                rectangle => Contains(rectangle, x, y));
    }

    // ---------- drag classification ----------

    /// <summary>
    /// Classifies a dragged palette control type name as a row, column, expander or leaf.
    /// </summary>
    internal static MobileDraggedKind DraggedKindOf(string controlType)
    {
        if (controlType.Equals("Row", StringComparison.OrdinalIgnoreCase))
            return MobileDraggedKind.Row;
        if (controlType.Equals("Column", StringComparison.OrdinalIgnoreCase))
            return MobileDraggedKind.Column;
        if (controlType.Equals("Expander", StringComparison.OrdinalIgnoreCase))
            return MobileDraggedKind.Expander;
        // Any name other than Row, Column or Expander, including an unknown one, is classed as a
        // leaf, so this never rejects a type name.
        return MobileDraggedKind.Leaf;
    }
}
