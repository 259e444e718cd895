using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    /// <summary>Removes the selected elements and everything they contain from the document, together with the handler code of
    /// each removed control, as one commit.</summary>
    public bool DeleteSelection()
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        var proposed = _document.DeepClone();
        var removeSelected = Session.SelectedControlIds.ToHashSet();
        var removedIds = removeSelected.ToHashSet();
        // The removed set expands to every SUBTREE — removing a group removes its contents too (children, grandchildren),
        // not just the group's own record. Hierarchy cycles cannot hang the loop: it only continues while NEW ids are added.
        var changed = true;
        // Repeats until a whole pass adds nothing. Only a newly added id sets changed, so the loop
        // ends after at most one pass per id.
        while (changed)
        {
            changed = false;
            foreach (var r in proposed.Rows.Values)
                foreach (var id in r.ChildIds)
                    if (removedIds.Contains(r.Id) && removedIds.Add(id))
                        changed = true;
            foreach (var c in proposed.Columns.Values)
                foreach (var id in c.ChildIds)
                    if (removedIds.Contains(c.Id) && removedIds.Add(id))
                        changed = true;
            foreach (var expander in proposed.Controls.Values.Where(control => control.IsExpander))
                foreach (var id in expander.ExpanderChildIds)
                    if (removedIds.Contains(expander.Id) && removedIds.Add(id))
                        changed = true;
        }
        var removedRows = proposed.Rows.Values.Where(row => removedIds.Contains(row.Id)).ToList();
        var removedColumns = proposed.Columns.Values.Where(column => removedIds.Contains(column.Id)).ToList();
        // Despite its name, this list holds the removed authored controls, ordered as
        // AuthoredControlsInOrder gives them, so handler code is removed in that order.
        var survivingControls = proposed.AuthoredControlsInOrder().Select(control => control.Id).Where(removedIds.Contains).ToList();
        foreach (var row in removedRows) proposed.Rows.Remove(row.Id);
        foreach (var column in removedColumns) proposed.Columns.Remove(column.Id);
        RemoveIds(proposed, [.. removedIds]);
        // These loops walk backwards so that RemoveAt does not shift entries that have not been
        // checked yet.
        foreach (var row in proposed.Rows.Values)
            for (var i = row.ChildIds.Count - 1; i >= 0; i--)
                if (removedIds.Contains(row.ChildIds[i]) || survivingControls.Contains(row.ChildIds[i])) row.ChildIds.RemoveAt(i);
        foreach (var column in proposed.Columns.Values)
            for (var i = column.ChildIds.Count - 1; i >= 0; i--)
                if (removedIds.Contains(column.ChildIds[i]) || survivingControls.Contains(column.ChildIds[i])) column.ChildIds.RemoveAt(i);
        foreach (var expander in proposed.Controls.Values.Where(control => control.IsExpander))
            for (var i = expander.ExpanderChildIds.Count - 1; i >= 0; i--)
                if (removedIds.Contains(expander.ExpanderChildIds[i]) || survivingControls.Contains(expander.ExpanderChildIds[i])) expander.ExpanderChildIds.RemoveAt(i);
        // Handler entries are collected before each control is dropped, because Name and Type can
        // no longer be read afterwards.
        var handlerCopies = new List<(string Name, string TypeName)>();
        foreach (var id in survivingControls)
        {
            var control = proposed.Controls[id];
            // Every removed control's handler code goes with it.
            handlerCopies.Add((control.Name, control.Type.ToString()));
            proposed.Controls.Remove(id);
        }
        // The trimmed code and the trimmed document go into one CommitDocument call, so the page
        // never holds handlers for controls that are gone.
        var proposedCode = WebHandlerSource.RemoveHandlerMethods(_page.Code, handlerCopies, MobileControlEvents);
        return CommitDocument(proposed, proposedCode);
    }

    /// <summary>Copies the selected elements — each selected container as the container it is (Row, Column, Section, or an
    /// Expander with its children), a selected CONTROL as itself. Only TOP-level selections are copied — a selected group brings its
    /// contents.</summary>
    public bool CopySelection()
    {
        var copied = CopiedSelectionItems();
        if (copied is null) return false;
        MobileDesignerClipboard.Set(copied, _page.Code);
        return true;
    }

    private List<MobileDesignerClipboardItem>? CopiedSelectionItems()
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return null;
        // The SelectableItemIds set carries every copyable kind — containers and authored controls.
        var selected = Session.SelectedControlIds.ToHashSet();
        var items = new List<MobileDesignerClipboardItem>();
        // Walking SelectableItemIds, not the selection, makes the clipboard order follow that
        // list. The order in which items were clicked does not matter.
        foreach (var id in SelectableItemIds)
        {
            if (InsideSelectedContainer(id, selected)) continue; // It travels with the topmost selected container above it.
            if (_document.Rows.TryGetValue(id, out var row))
            {
                // A selected Row copies as a Row — never as its enclosing Column.
                if (selected.Contains(id)) items.Add(new MobileDesignerClipboardItem(Control: null, Row: row.DeepClone(), Column: null, Children: ChildBlocks(row.ChildIds)));
            }
            else if (_document.Columns.TryGetValue(id, out var column))
            {
                if (selected.Contains(id)) items.Add(new MobileDesignerClipboardItem(Control: null, Row: null, Column: column.DeepClone(), Children: ChildBlocks(column.ChildIds)));
            }
            else if (selected.Contains(id))
            {
                var control = _document.Controls[id];
                if (control.IsExpander)
                {
                    var shell = control.DeepClone();
                    // The shell keeps no child ids. Its children travel as cloned blocks in
                    // Children, and Paste rebuilds the ids from those.
                    shell.ExpanderChildIds.Clear(); // Copy returns the Expander KIND; its structure comes from Children.
                    items.Add(new MobileDesignerClipboardItem(Control: shell, Row: null, Column: null, Children: ChildBlocks(control.ExpanderChildIds)));
                }
                else items.Add(new MobileDesignerClipboardItem(Control: control.DeepClone(), Row: null, Column: null, Children: []));
            }
        }
        // An empty result becomes null, so Copy and Cut both report false when nothing copyable
        // was selected.
        return items.Count > 0 ? items : null;
    }

    // Membership is TRANSITIVE: an element inside any selected ancestor container travels with that container.
    private bool InsideSelectedContainer(Guid id, HashSet<Guid> selected)
    {
        var cursor = id;
        while (true)
        {
            Guid parent;
            // Rows are tested first because a Row can sit in a Column or an Expander. Any id that
            // is neither Row nor Column is looked up as a hosted element, in the order Row,
            // Column, Expander.
            if (_document!.Rows.ContainsKey(cursor))
            {
                // A Row's parent is the Column or Expander that holds it.
                parent = _document.ColumnOf(cursor)?.Id ?? _document.ExpanderOf(cursor)?.Id ?? Guid.Empty;
            }
            else if (_document.Columns.ContainsKey(cursor)) parent = _document.RowOf(cursor)?.Id ?? Guid.Empty;
            else if (_document.RowOf(cursor) is { } hostingRow) parent = hostingRow.Id;
            else if (_document.ColumnOf(cursor) is { } hostingColumn) parent = hostingColumn.Id;
            else if (_document.ExpanderOf(cursor) is { } hostingExpander)
                // An element inside an Expander travels WITH the selected Expander.
                parent = hostingExpander.Id;
            else return false;
            // Guid.Empty marks "no parent": the walk reached group level without meeting a
            // selected ancestor.
            if (parent == Guid.Empty) return false;
            if (selected.Contains(parent)) return true;
            cursor = parent;
        }
    }

    /// <summary>A selected container copies as the container it is — its authored structure travels intact. A Row's and a
    /// COLUMN's children are DIRECT child blocks, exactly like an Expander's.</summary>
    private List<MobileDesignerClipboardItem> ChildBlocks(List<Guid> childIds)
        => childIds.Select(childId => ChildBlock(childId)).ToList();

    private MobileDesignerClipboardItem ChildBlock(Guid childId)
    {
        if (_document!.Columns.TryGetValue(childId, out var childColumn))
            return new MobileDesignerClipboardItem(Control: null, Row: null, Column: childColumn.DeepClone(), Children: ChildBlocks(childColumn.ChildIds));
        if (_document.Rows.TryGetValue(childId, out var childRow))
            return new MobileDesignerClipboardItem(Control: null, Row: childRow.DeepClone(), Column: null, Children: ChildBlocks(childRow.ChildIds));
        // Anything that is not a Column or a Row is read from Controls and cloned as a bare leaf
        // with no children.
        return new MobileDesignerClipboardItem(Control: _document.Controls[childId].DeepClone(), Row: null, Column: null, Children: []);
    }

    public bool CutSelection()
    {
        // The items are captured before the delete, and so is the page code, because
        // DeleteSelection strips the handlers. The clipboard then carries the handler source of
        // the cut controls.
        var copied = CopiedSelectionItems();
        if (copied is null) return false;
        var previousCode = _page.Code;
        if (!DeleteSelection()) return false;
        MobileDesignerClipboard.Set(copied, previousCode);
        return true;
    }

    /// <summary>Pastes the clipboard at the resolved destination. Blocks paste as new elements with fresh ids and names.</summary>
    public bool Paste()
    {
        IReadOnlyList<MobileDesignerClipboardItem>? contents = MobileDesignerClipboard.Contents;
        if (_document is null || contents is not { Count: > 0 }) return false;
        var proposed = _document.DeepClone();
        // Non-visual controls are pasted on their own below; the remaining items are the visual ones.
        var items = contents.Where(item => !(item.Control?.IsNonVisual ?? false)).ToArray();
        // When only non-visual controls are on the clipboard, no destination is resolved and the
        // primary group is used.
        var destination = items.Length > 0 ? ResolvePasteDestination() : new MobileDesignerInsertionTarget(MobileLayoutGroupSlot.Primary);
        // A section is pasted at group level.
        if (items.Any(item => item.Column is { IsSection: true })) destination = AtGroupLevel(destination);
        // Rows and columns are keyed by id.
        var row = destination.RowId is { } rowLookupId ? proposed.Rows[rowLookupId] : null;
        var fit = destination.ColumnId is { } columnLookupId ? proposed.Columns[columnLookupId] : null;
        // A destination id that is missing or not an Expander leaves expander null, and the
        // Expander rules below are then skipped.
        var expander = destination.ExpanderId is { } expLookupId && proposed.Controls.TryGetValue(expLookupId, out var expCandidate) && expCandidate.IsExpander ? expCandidate : null;
        // Every rule is checked before anything is copied, so a rejected paste adds nothing to the
        // document.
        if (row?.IsDesignerLocked == true || fit?.IsDesignerLocked == true || expander?.IsDesignerLocked == true) { Reject("Pasting is unavailable: the destination container is locked. Unlock it first."); return false; }
        if (row is not null && items.Any(item => item.IsRow))
        { Reject("A Row cannot be placed inside another row. Nothing was pasted."); return false; }
        if (fit is not null && items.Any(item => item.IsColumn))
        { Reject("A Column cannot be placed inside another Column. Nothing was pasted."); return false; }
        if (row is not null && proposed.ColumnOf(destination.RowId!.Value) is { IsSection: false } && items.Any(item => !item.IsLeaf))
        { Reject("Only controls can be placed inside a Row that is itself inside a Column. Nothing was pasted."); return false; }
        if (row is not null && proposed.ExpanderOf(destination.RowId!.Value) is not null && items.Any(item => !item.IsLeaf))
        { Reject("Only controls can be placed inside a Row that is itself inside an Expander. Nothing was pasted."); return false; }
        if (row is not null && items.Any(item => item.IsExpander))
        { Reject("An Expander sits directly in a group, not inside a Row. Nothing was pasted."); return false; }
        if (fit is not null && items.Any(item => item.IsExpander))
        { Reject("An Expander sits directly in a group, not inside a Column. Nothing was pasted."); return false; }
        if (expander is not null && items.Any(item => item.IsColumn))
        { Reject("An Expander's content is already a stack, so it cannot contain a Column. Nothing was pasted."); return false; }
        if (expander is not null && items.Any(item => item.IsExpander))
        { Reject("An Expander cannot be placed inside another Expander. Nothing was pasted."); return false; }
        if ((fit is { IsSection: false } || expander is not null) && items.Any(item => item.IsRow && item.Children.Any(child => !child.IsLeaf)))
        { Reject("Only controls can be placed inside a Row that is itself inside a Column or Expander. Nothing was pasted."); return false; }
        // Any leaf whose Type is not a defined enum value rejects the whole paste.
        if (items.Any(item => item.IsLeaf && !Enum.IsDefined(item.Control!.Type)))
        { Reject("The clipboard contains an unsupported Mobile control. Nothing was pasted."); return false; }
        var handlerCopies = new List<(string Name, string TypeName, string OriginalName, string Suffix)>();
        var pastedResults = new List<Guid>();
        // Non-visual controls (triggers, visual states) copy AS THEMSELVES, each with its handler.
        var copiedNonVisualIds = new List<Guid>();
        // Non-visual controls are read from contents, not items, since items excludes them.
        foreach (var leaf in contents.Where(item => item.Control?.IsNonVisual == true))
            copiedNonVisualIds.Add(CopyLeaf(proposed, leaf.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
        // Containers copy as containers with their structure intact; only a leaf is ever a bare copy. Blocks and leaves are
        // queued separately and placed back in clipboard order.
        var copiedBlockIds = new List<Guid>();
        var copiedLeafIds = new List<Guid>();
        foreach (var item in items)
        {
            // CopyBlock returns an id for Expanders, Rows and Columns. This split must match the
            // Dequeue rule below, item.IsLeaf && !item.IsExpander, or a queue runs dry.
            if (CopyBlock(proposed, item, handlerCopies, pastedResults) is { } blockId) copiedBlockIds.Add(blockId);
            else copiedLeafIds.Add(CopyLeaf(proposed, item.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
        }
        // pastedResults already holds the block ids in post-order, children before their
        // container. Top-level leaves are added after them.
        pastedResults.AddRange(copiedLeafIds);
        if (destination.ColumnId is { } columnControlId)
        {
            var children = proposed.Columns[columnControlId].ChildIds;
            // The index rises by one per item, so the pasted items keep clipboard order. For
            // example, children [A, B], index 1 and items X, Y give [A, X, Y, B].
            var index = Math.Min(InsertionIndex(children, destination.BeforeControlId, destination.AfterControlId), children.Count);
            var blockQueue = new Queue<Guid>(copiedBlockIds);
            var leafQueue = new Queue<Guid>(copiedLeafIds);
            foreach (var item in items) children.Insert(Math.Min(index++, children.Count), item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : blockQueue.Dequeue());
        }
        else if (destination.RowId is { } rowId)
        {
            var children = proposed.Rows[rowId].ChildIds;
            var index = Math.Min(InsertionIndex(children, destination.BeforeControlId, destination.AfterControlId), children.Count);
            // A pasted control placed Center or Right is reset to Left inside a Row.
            foreach (var leafId in copiedLeafIds)
            {
                var leaf = proposed.Controls[leafId];
                if (leaf.Sizing.HorizontalAlignment is MobileHorizontalAlignment.Center or MobileHorizontalAlignment.Right)
                    proposed.Controls[leafId].Sizing = leaf.Sizing with { HorizontalAlignment = MobileHorizontalAlignment.Left };
            }
            var blockQueue = new Queue<Guid>(copiedBlockIds);
            var leafQueue = new Queue<Guid>(copiedLeafIds);
            foreach (var item in items) children.Insert(Math.Min(index++, children.Count), item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : blockQueue.Dequeue());
        }
        else if (destination.ExpanderId is { } hostingExpanderId)
        {
            // Pasting INTO an Expander lands in its children.
            var children = proposed.Controls[hostingExpanderId].ExpanderChildIds;
            var index = Math.Min(InsertionIndex(children, destination.BeforeControlId, destination.AfterControlId), children.Count);
            var blockQueue = new Queue<Guid>(copiedBlockIds);
            var leafQueue = new Queue<Guid>(copiedLeafIds);
            foreach (var item in items) children.Insert(Math.Min(index++, children.Count), item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : blockQueue.Dequeue());
        }
        else
        {
            // At group level the whole list goes in with one InsertRange at the resolved index,
            // clamped to the list length.
            var groupChildIds = destination.Group == MobileLayoutGroupSlot.Primary ? proposed.PrimaryControlIds : proposed.SecondaryControlIds;
            var copies = new Queue<Guid>(copiedBlockIds);
            var leafQueue = new Queue<Guid>(copiedLeafIds);
            var inserted = items.Select(item => item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : copies.Dequeue()).ToList();
            groupChildIds.InsertRange(Math.Min(InsertionIndex(groupChildIds, destination.BeforeControlId, destination.AfterControlId), groupChildIds.Count), inserted);
        }
        // A failed handler append rejects the paste before commit, so neither the document nor the
        // code changes.
        if (!MobileDesignerHandlerCopy.TryAppend(_page.Code, handlerCopies, out var proposedCode, out var pasteCopyError))
        {
            Reject(pasteCopyError); return false;
        }
        if (!CommitDocument(proposed, proposedCode)) return false;
        // Non-visual copies are selected first, then blocks and leaves.
        SelectControls([..copiedNonVisualIds, ..pastedResults]);
        return true;
    }

    /// <summary>Copies a container block (Expander, Row or Column) with its children into the proposed document and returns its new
    /// id; a leaf returns null.</summary>
    private Guid? CopyBlock(MobileLayoutDocument proposed, MobileDesignerClipboardItem copied, List<(string Name, string TypeName, string OriginalName, string Suffix)> handlerCopies, List<Guid> results)
    {
        // IsExpander is tested before IsLeaf, so an Expander is always copied as a block, never as
        // a bare leaf.
        if (copied.IsExpander)
        {
            // The Expander KIND: a fresh Expander shell, then its structure via ExpanderChildIds.
            var shellId = CopyLeaf(proposed, copied.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name));
            var shell = proposed.Controls[shellId];
            foreach (var child in copied.Children)
                shell.ExpanderChildIds.Add(CopyBlock(proposed, child, handlerCopies, results) is { } childBlockId ? childBlockId : CopyLeaf(proposed, child.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
            // The shell id is added after its children's ids, giving the same post-order as Rows
            // and Columns.
            results.Add(shellId);
            return shellId;
        }
        if (copied.IsLeaf) return null;
        if (copied.IsRow)
        {
            var copiedRow = copied.Row!;
            var rowId = Guid.NewGuid();
            // A copy gets a new id and a unique name, but keeps the source's Sizing and lock
            // state.
            var row = new MobileLayoutRow { Id = rowId, Name = GenerateUniqueName(proposed, "Row"), Sizing = copiedRow.Sizing, IsDesignerLocked = copiedRow.IsDesignerLocked };
            foreach (var child in copied.Children)
                row.ChildIds.Add(CopyBlock(proposed, child, handlerCopies, results) is { } childBlockId ? childBlockId : CopyLeaf(proposed, child.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
            proposed.Rows.Add(rowId, row);
            results.Add(rowId);
            return rowId;
        }
        // Any item that is not an Expander, a leaf or a Row is treated as a Column.
        var copiedColumn = copied.Column!;
        var columnId = Guid.NewGuid();
        // Section is carried over, so a pasted section stays a section and takes the "Section"
        // name prefix.
        var column = new MobileLayoutColumn { Id = columnId, Name = GenerateUniqueName(proposed, copiedColumn.IsSection ? "Section" : "Column"), Sizing = copiedColumn.Sizing, IsDesignerLocked = copiedColumn.IsDesignerLocked, Section = copiedColumn.Section };
        foreach (var child in copied.Children)
            column.ChildIds.Add(CopyBlock(proposed, child, handlerCopies, results) is { } childId ? childId : CopyLeaf(proposed, child.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
        proposed.Columns.Add(columnId, column);
        results.Add(columnId);
        return columnId;
    }
}
