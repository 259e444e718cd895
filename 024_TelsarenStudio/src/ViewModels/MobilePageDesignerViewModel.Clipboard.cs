/*
 * Implements delete, copy, cut and paste for the mobile page designer's selection. Delete and
 * paste edit a deep clone of the layout document and pass it, with the rewritten page code, to
 * CommitDocument, so the live document changes only when that commit succeeds. Copy turns the ids
 * from SelectionOrderIds into a tree of clipboard items, skipping any id whose ancestor is also
 * selected so that a subtree is copied once. Cut builds those items and reads the page code before
 * it deletes, so the clipboard keeps the handler methods the delete strips out. Paste checks
 * nesting rules against the resolved destination, rebuilds the tree with new ids, splices it into
 * the target list and appends the copied handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels {

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
	/// <summary>
	/// Removes every selected row, stack, and control, together with its
	/// whole container subtree and the handler methods of the removed
	/// controls.
	/// </summary>
	public bool DeleteSelection()
	{
		// With no document or an empty selection nothing is touched and false is returned.
		if (_document is null || Session.SelectedControlIds.Count == 0)
			return false;
		// Every change below goes to this clone; the live document only changes if CommitDocument
		// accepts it.
		MobileLayoutDocument proposed = _document.DeepClone();
		HashSet<Guid> selected = [.. Session.SelectedControlIds];
		// Starts as the selection and grows to include every descendant of a selected row, column
		// or expander.
		HashSet<Guid> removedIds = [.. selected];
		// Repeats until a pass adds nothing, which covers nesting of any depth. Example: a
		// selected column holding a row holding a button; rows are scanned before columns, so pass
		// 1 adds the row, pass 2 adds the button, and pass 3 adds nothing and stops.
		bool changed = true;
		while (changed)
		{
			changed = false;
			foreach (MobileLayoutRow row in proposed.Rows.Values)
				foreach (Guid childId in row.ChildIds)
					if (removedIds.Contains(row.Id))
						changed |= removedIds.Add(childId);
			foreach (MobileLayoutColumn column in proposed.Columns.Values)
				foreach (Guid childId in column.ChildIds)
					if (removedIds.Contains(column.Id))
						changed |= removedIds.Add(childId);
			foreach (MobileLayoutControl control in proposed.Controls.Values.Where(control => control.IsExpander))
				foreach (Guid childId in control.ExpanderChildIds)
					if (removedIds.Contains(control.Id))
						changed |= removedIds.Add(childId);
		}
		// The removal lists are taken before anything is removed, because removal changes the
		// collections being queried.
		List<MobileLayoutRow> rows = [.. proposed.Rows.Values.Where(row => removedIds.Contains(row.Id))];
		List<MobileLayoutColumn> columns = [.. proposed.Columns.Values.Where(column => removedIds.Contains(column.Id))];
		List<Guid> controlIds = [.. proposed.LeafControlIdsInOrder().Where(removedIds.Contains)];
		foreach (MobileLayoutRow row in rows)
		{
			// A row can sit directly in a group, so its id is dropped from both group lists as
			// well as from Rows.
			proposed.Rows.Remove(row.Id);
			proposed.PrimaryControlIds.Remove(row.Id);
			proposed.SecondaryControlIds.Remove(row.Id);
		}
		foreach (MobileLayoutColumn column in columns)
			proposed.Columns.Remove(column.Id);
		RemoveIds(proposed, controlIds);
		// Surviving containers drop references to removed ids; walking backwards keeps RemoveAt
		// from shifting entries not yet checked.
		foreach (MobileLayoutRow row in proposed.Rows.Values)
			for (int index = row.ChildIds.Count - 1; index >= 0; index--)
				if (removedIds.Contains(row.ChildIds[index]) || controlIds.Contains(row.ChildIds[index]))
					row.ChildIds.RemoveAt(index);
		foreach (MobileLayoutColumn column in proposed.Columns.Values)
			for (int index = column.ChildIds.Count - 1; index >= 0; index--)
				if (removedIds.Contains(column.ChildIds[index]) || controlIds.Contains(column.ChildIds[index]))
					column.ChildIds.RemoveAt(index);
		foreach (MobileLayoutControl expander in proposed.Controls.Values.Where(control => control.IsExpander))
			for (int index = expander.ExpanderChildIds.Count - 1; index >= 0; index--)
				if (removedIds.Contains(expander.ExpanderChildIds[index]) || controlIds.Contains(expander.ExpanderChildIds[index]))
					expander.ExpanderChildIds.RemoveAt(index);
		// Each removed control's name and type are read before the control leaves Controls,
		// because the lookup below needs it to still be present.
		var handlers = new List<(string ControlName, string ControlType)>();
		foreach (Guid controlId in controlIds)
		{
			MobileLayoutControl control = proposed.Controls[controlId];
			handlers.Add((control.Name, control.Type.ToString()));
			proposed.Controls.Remove(controlId);
		}
		// The handler methods are removed from the page code, and the new code is committed
		// together with the document, so both change as a single edit.
		string newSource = WebHandlerSource.RemoveHandlerMethods(_page.Code, handlers, MobileControlEvents);
		return CommitDocument(proposed, newSource);
	}

	/// <summary>
	/// Copies the current selection — the selected rows, stacks, and
	/// controls together with their handler methods — to the app-wide
	/// clipboard. The project is never touched. Returns false when nothing
	/// is selected.
	/// </summary>
	public bool CopySelection()
	{
		// Null means there is no document or nothing selected that can be copied.
		List<MobileDesignerClipboardItem>? items = CopiedSelectionItems();
		if (items is null) return false;
		// The current page code is stored with the items; Paste later reads handler bodies through
		// MobileDesignerClipboard.HandlerSource by control name.
		MobileDesignerClipboard.Set(items, _page.Code);
		return true;
	}

	/// <summary>
	/// Builds the top-level clipboard items in SelectionOrderIds order, each carrying a deep copy
	/// of its subtree as Children.
	/// </summary>
	private List<MobileDesignerClipboardItem>? CopiedSelectionItems()
	{
		if (_document is null || Session.SelectedControlIds.Count == 0)
			return null;
		HashSet<Guid> selected = [.. Session.SelectedControlIds];
		var copiedItems = new List<MobileDesignerClipboardItem>();
		foreach (Guid id in SelectionOrderIds(_document))
		{
			// An id inside a selected container is already copied as part of that container's
			// children. Example: a row and its button are both selected, so the row item holds the
			// button and the button is skipped here.
			if (InsideSelectedContainer(id, selected)) continue;
			// Containers that are not selected are skipped with continue, so they never reach the
			// Controls lookup below.
			if (_document.Rows.TryGetValue(id, out MobileLayoutRow? row))
			{
				if (selected.Contains(id)) copiedItems.Add(new MobileDesignerClipboardItem(null, row.DeepClone(), null, ChildBlocks(row.ChildIds)));
				continue;
			}
			if (_document.Columns.TryGetValue(id, out MobileLayoutColumn? column))
			{
				if (selected.Contains(id)) copiedItems.Add(new MobileDesignerClipboardItem(null, null, column.DeepClone(), ChildBlocks(column.ChildIds)));
				continue;
			}
			if (!selected.Contains(id)) continue;
			MobileLayoutControl control = _document.Controls[id];
			if (control.IsExpander)
			{
				// The shell loses its child ids because the children travel as Children items, and
				// Paste rebuilds ExpanderChildIds from the newly created ids.
				MobileLayoutControl shell = control.DeepClone();
				shell.ExpanderChildIds.Clear();
				copiedItems.Add(new MobileDesignerClipboardItem(shell, null, null, ChildBlocks(control.ExpanderChildIds)));
			}
			else copiedItems.Add(new MobileDesignerClipboardItem(control.DeepClone(), null, null, Array.Empty<MobileDesignerClipboardItem>()));
		}
		// An empty result is returned as null so callers treat it like an empty selection.
		return copiedItems.Count <= 0 ? null : copiedItems;
	}

	/// <summary>
	/// Climbs the parent chain: a row's parent is a column or expander, a column's parent is a row,
	/// and a control's parent is a row, column or expander. Returns true at the first selected
	/// ancestor and false once the top is reached.
	/// </summary>
	private bool InsideSelectedContainer(Guid id, HashSet<Guid> selected)
	{
		Guid parentId = id;
		while (true)
		{
			Guid candidate;
			if (_document!.Rows.ContainsKey(parentId))
				candidate = _document.ColumnOf(parentId)?.Id ?? _document.ExpanderOf(parentId)?.Id ?? Guid.Empty;
			else if (_document.Columns.ContainsKey(parentId))
				candidate = _document.RowOf(parentId)?.Id ?? Guid.Empty;
			else
			{
				var row = _document.RowOf(parentId);
				if (row is not null)
					candidate = row.Id;
				else
				{
					var column = _document.ColumnOf(parentId);
					if (column is not null)
						candidate = column.Id;
					else
					{
						var expander = _document.ExpanderOf(parentId);
						if (expander is not null)
							candidate = expander.Id;
						else
							return false;
					}
				}
			}
			// Guid.Empty stands for no parent, which ends the climb without a match.
			if (candidate == Guid.Empty) return false;
			if (selected.Contains(candidate)) return true;
			parentId = candidate;
		}
	}

	/// <summary>
	/// Recursively copies each child in order, so the clipboard keeps the layout order inside the
	/// container.
	/// </summary>
	private List<MobileDesignerClipboardItem> ChildBlocks(List<Guid> childIds) => childIds.Select(childId => ChildBlock(childId)).ToList();

	/// <summary>
	/// Columns are checked first, then rows; any other id is treated as a control and looked up
	/// directly in Controls.
	/// </summary>
	private MobileDesignerClipboardItem ChildBlock(Guid childId)
	{
		if (_document!.Columns.TryGetValue(childId, out MobileLayoutColumn? column))
			return new MobileDesignerClipboardItem(null, null, column.DeepClone(), ChildBlocks(column.ChildIds));
		if (_document.Rows.TryGetValue(childId, out MobileLayoutRow? row))
			return new MobileDesignerClipboardItem(null, row.DeepClone(), null, ChildBlocks(row.ChildIds));
		return new MobileDesignerClipboardItem(_document.Controls[childId].DeepClone(), null, null, Array.Empty<MobileDesignerClipboardItem>());
	}

	/// <summary>
	/// Copies the selection to the app-wide clipboard, then deletes it, as
	/// a single change to the file (so one undo restores both). Returns
	/// false when nothing is selected.
	/// </summary>
	public bool CutSelection()
	{
		// The items are built first because DeleteSelection changes the document they are read
		// from.
		List<MobileDesignerClipboardItem>? items = CopiedSelectionItems();
		if (items is null) return false;
		// Read before the delete removes the handler methods, so the clipboard keeps their source.
		string originalSource = _page.Code;
		if (!DeleteSelection()) return false;
		// The clipboard is only replaced when the delete actually committed.
		MobileDesignerClipboard.Set(items, originalSource);
		return true;
	}

	/// <summary>
	/// Pastes rows, stacks, and controls (with their handler methods) from
	/// <see cref="MobileDesignerClipboard"/> into the target the last right
	/// click chose. Inserted rows or stacks paste as fresh copies. Inserted
	/// controls paste as new separate controls. Returns false when the
	/// clipboard is empty or the paste is rejected.
	/// </summary>
	public bool Paste()
	{
		var clipboardItems = MobileDesignerClipboard.Contents;
		// An empty or missing clipboard pastes nothing and leaves the document untouched.
		if (_document is null || clipboardItems is null || clipboardItems.Count <= 0) return false;
		MobileLayoutDocument proposed = _document.DeepClone();
		// The destination names at most a column, row or expander plus before/after neighbours;
		// when none is set, the paste goes into a group's root list.
		MobileDesignerInsertionTarget destination = ResolvePasteDestination();
		MobileLayoutRow? destinationRow = destination.RowId is Guid rowId ? proposed.Rows[rowId] : null;
		MobileLayoutColumn? destinationColumn = destination.ColumnId is Guid columnId ? proposed.Columns[columnId] : null;
		// An expander id is used only if it exists and the control really is an expander.
		MobileLayoutControl? expanderDestination = destination.ExpanderId is Guid expanderId && proposed.Controls.TryGetValue(expanderId, out var expanderControl) && expanderControl.IsExpander ? expanderControl : null;
		// All checks below run before any change, and the first failing rule decides the message
		// shown.
		if ((destinationRow is not null && destinationRow.IsDesignerLocked) || (destinationColumn is not null && destinationColumn.IsDesignerLocked) || (expanderDestination is not null && expanderDestination.IsDesignerLocked))
		{
			Reject("Pasting is unavailable: the destination container is locked. Unlock it first.");
			return false;
		}
		if (destinationRow is not null && clipboardItems.Any(item => item.IsRow))
		{
			Reject("A Row cannot be placed inside another row. Nothing was pasted.");
			return false;
		}
		if (destinationColumn is not null && clipboardItems.Any(item => item.IsColumn))
		{
			Reject("A Column cannot be placed inside another Column. Nothing was pasted.");
			return false;
		}
		// A row that sits inside a column only accepts plain controls; the unchanged live document
		// is used to find the row's parent.
		if (destinationRow is not null && _document.ColumnOf(destination.RowId!.Value) is not null && clipboardItems.Any(item => !item.IsLeaf))
		{
			Reject("Only controls can be placed inside a Row that is itself inside a Column. Nothing was pasted.");
			return false;
		}
		if (destinationRow is not null && _document.ExpanderOf(destination.RowId!.Value) is not null && clipboardItems.Any(item => !item.IsLeaf))
		{
			Reject("Only controls can be placed inside a Row that is itself inside an Expander. Nothing was pasted.");
			return false;
		}
		if (destinationRow is not null && clipboardItems.Any(item => item.IsExpander))
		{
			Reject("An Expander sits directly in a group, not inside a Row. Nothing was pasted.");
			return false;
		}
		if (destinationColumn is not null && clipboardItems.Any(item => item.IsExpander))
		{
			Reject("An Expander sits directly in a group, not inside a Column. Nothing was pasted.");
			return false;
		}
		if (expanderDestination is not null && clipboardItems.Any(item => item.IsColumn))
		{
			Reject("An Expander's content is already a stack, so it cannot contain a Column. Nothing was pasted.");
			return false;
		}
		if (expanderDestination is not null && clipboardItems.Any(item => item.IsExpander))
		{
			Reject("An Expander cannot be placed inside another Expander. Nothing was pasted.");
			return false;
		}
		// A row pasted into a column that is not a section, or into an expander, may hold only
		// controls. Example: a row that contains a column is rejected there.
		if ((destinationColumn is { IsSection: false } || expanderDestination is not null) && clipboardItems.Any(item => item.IsRow && item.Children.Any(child => !child.IsLeaf)))
		{
			Reject("Only controls can be placed inside a Row that is itself inside a Column or Expander. Nothing was pasted.");
			return false;
		}
		// Rejects leaf controls whose type is not a defined value of the enum.
		if (clipboardItems.Any(item => item.IsLeaf && !Enum.IsDefined(item.Control!.Type)))
		{
			Reject("The clipboard contains an unsupported Mobile control. Nothing was pasted.");
			return false;
		}
		// Collects, for each copied control, its source name, new name, type and handler source;
		// TryAppend later turns these into page code.
		var handlersAdded = new List<(string SourceName, string NewName, string ControlType, string HandlerSource)>();
		// Collects every new id, nested ones included, so the whole pasted result can be selected
		// afterwards.
		var results = new List<Guid>();
		var containerIds = new List<Guid>();
		var leafIds = new List<Guid>();
		foreach (MobileDesignerClipboardItem item in clipboardItems)
		{
			// CopyBlock returns null for plain controls, which are then copied with CopyLeaf
			// instead.
			if (CopyBlock(proposed, item, handlersAdded, results) is Guid containerId)
				containerIds.Add(containerId);
			else
				leafIds.Add(CopyLeaf(proposed, item.Control!, handlersAdded, source => MobileDesignerClipboard.HandlerSource(source.Name)));
		}
		results.AddRange(leafIds);
		// A column destination is checked first, so it wins if a row id is also present.
		if (destination.ColumnId is Guid destinationColumnId)
		{
			List<Guid> sourceChildIds = proposed.Columns[destinationColumnId].ChildIds;
			// The index is clamped to the list length and increases after each insert, so the
			// pasted items keep clipboard order.
			int insertAfterIndex = Math.Min(InsertionIndex(sourceChildIds, destination.BeforeControlId, destination.AfterControlId), sourceChildIds.Count);
			var containerQueue = new Queue<Guid>(containerIds);
			var leafQueue = new Queue<Guid>(leafIds);
			// Containers and leaves were collected in separate lists, so two queues replay the ids
			// in clipboard order. Example: clipboard [button, row, label] gives containers [row']
			// and leaves [button', label'], so the loop inserts button', row', label'.
			foreach (MobileDesignerClipboardItem item in clipboardItems)
				sourceChildIds.Insert(Math.Min(insertAfterIndex++, sourceChildIds.Count), item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : containerQueue.Dequeue());
		}
		else if (destination.RowId is Guid destinationRowId)
		{
			List<Guid> sourceChildIds = proposed.Rows[destinationRowId].ChildIds;
			int insertAfterIndex = Math.Min(InsertionIndex(sourceChildIds, destination.BeforeControlId, destination.AfterControlId), sourceChildIds.Count);
			// Controls pasted into a row that were aligned Center or Right are set to Left; Sizing
			// is replaced using a with expression.
			foreach (Guid leafId in leafIds)
			{
				MobileLayoutControl leaf = proposed.Controls[leafId];
				if (leaf.Sizing.HorizontalAlignment is MobileHorizontalAlignment.Center or MobileHorizontalAlignment.Right)
					proposed.Controls[leafId].Sizing = leaf.Sizing with { HorizontalAlignment = MobileHorizontalAlignment.Left };
			}
			var containerQueue = new Queue<Guid>(containerIds);
			var leafQueue = new Queue<Guid>(leafIds);
			foreach (MobileDesignerClipboardItem item in clipboardItems)
				sourceChildIds.Insert(Math.Min(insertAfterIndex++, sourceChildIds.Count), item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : containerQueue.Dequeue());
		}
		else if (destination.ExpanderId is Guid destinationExpanderId)
		{
			List<Guid> sourceChildIds = proposed.Controls[destinationExpanderId].ExpanderChildIds;
			int insertAfterIndex = Math.Min(InsertionIndex(sourceChildIds, destination.BeforeControlId, destination.AfterControlId), sourceChildIds.Count);
			var containerQueue = new Queue<Guid>(containerIds);
			var leafQueue = new Queue<Guid>(leafIds);
			foreach (MobileDesignerClipboardItem item in clipboardItems)
				sourceChildIds.Insert(Math.Min(insertAfterIndex++, sourceChildIds.Count), item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : containerQueue.Dequeue());
		}
		else
		{
			// With no container destination the ids go into the primary or secondary group list,
			// chosen by Group.
			List<Guid> rootControlIds = destination.Group == MobileLayoutGroupSlot.Primary ? proposed.PrimaryControlIds : proposed.SecondaryControlIds;
			var containerQueue = new Queue<Guid>(containerIds);
			var leafQueue = new Queue<Guid>(leafIds);
			// Maps each clipboard item to its new id in clipboard order, so InsertRange can add
			// them as a single block.
			var insertedIds = clipboardItems.Select(item => item.IsLeaf && !item.IsExpander ? leafQueue.Dequeue() : containerQueue.Dequeue()).ToList();
			rootControlIds.InsertRange(Math.Min(InsertionIndex(rootControlIds, destination.BeforeControlId, destination.AfterControlId), rootControlIds.Count), insertedIds);
		}
		// If the handler code cannot be appended, the reason is shown and the cloned document is
		// discarded.
		if (!MobileDesignerHandlerCopy.TryAppend(_page.Code, handlersAdded, out string? newSource, out string? sourceError))
		{
			Reject(sourceError);
			return false;
		}
		if (!CommitDocument(proposed, newSource))
			return false;
		// Selects every new id, including the contents of pasted containers.
		SelectControls(results);
		return true;
	}

	/// <summary>
	/// Recursively rebuilds a clipboard item with new ids. Returns the new id for an expander, row
	/// or column, and null for a plain control so the caller copies it with CopyLeaf.
	/// </summary>
	private Guid? CopyBlock(MobileLayoutDocument proposed, MobileDesignerClipboardItem copied, List<(string SourceName, string NewName, string ControlType, string HandlerSource)> handlerCopies, List<Guid> results)
	{
		if (copied.IsExpander)
		{
			// The expander itself is copied with CopyLeaf so it gets a new id and its handlers;
			// its children are then attached in clipboard order.
			Guid id = CopyLeaf(proposed, copied.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name));
			MobileLayoutControl expander = proposed.Controls[id];
			foreach (MobileDesignerClipboardItem child in copied.Children)
			{
				Guid? childId = CopyBlock(proposed, child, handlerCopies, results);
				if (childId is Guid nestedId)
					expander.ExpanderChildIds.Add(nestedId);
				else
					expander.ExpanderChildIds.Add(CopyLeaf(proposed, child.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
			}
			// Nested ids are added to results before their parent, since children are copied
			// first.
			results.Add(id);
			return id;
		}
		if (copied.IsLeaf) return null;
		if (copied.IsRow)
		{
			MobileLayoutRow sourceRow = copied.Row!;
			Guid id = Guid.NewGuid();
			// A new row gets a new id and a name from GenerateUniqueName; its sizing and lock
			// state are carried over, while its children are rebuilt below.
			var row = new MobileLayoutRow { Id = id, Name = GenerateUniqueName(proposed, "Row"), Sizing = sourceRow.Sizing, IsDesignerLocked = sourceRow.IsDesignerLocked };
			foreach (MobileDesignerClipboardItem child in copied.Children)
			{
				Guid? childId = CopyBlock(proposed, child, handlerCopies, results);
				if (childId is Guid nestedId)
					row.ChildIds.Add(nestedId);
				else
					row.ChildIds.Add(CopyLeaf(proposed, child.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
			}
			// The row is added to the document only after all of its children exist.
			proposed.Rows.Add(id, row);
			results.Add(id);
			return id;
		}
		else
		{
			// Any item that is not an expander, a leaf or a row reaches this branch and is copied
			// as a column.
			MobileLayoutColumn sourceColumn = copied.Column!;
			Guid id = Guid.NewGuid();
			var column = new MobileLayoutColumn { Id = id, Name = GenerateUniqueName(proposed, "Column"), Sizing = sourceColumn.Sizing, IsDesignerLocked = sourceColumn.IsDesignerLocked };
			foreach (MobileDesignerClipboardItem child in copied.Children)
			{
				Guid? childRow = CopyBlock(proposed, child, handlerCopies, results);
				if (childRow is Guid childRowId)
					column.ChildIds.Add(childRowId);
				else
					column.ChildIds.Add(CopyLeaf(proposed, child.Control!, handlerCopies, source => MobileDesignerClipboard.HandlerSource(source.Name)));
			}
			proposed.Columns.Add(id, column);
			results.Add(id);
			return id;
		}
	}
}
}
