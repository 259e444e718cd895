/*
 * Adds, deletes, cuts, copies, pastes and reorders the items of the in-memory toolbar document
 * `_document`, then redraws the item rows and the command-bar preview from it. Most edits are
 * passed as closures to `ApplyMutation` together with an item id. A pointer drag is different: it
 * moves items in `_document` directly, writes the serialised layout to the source file on each
 * move, and records a single undo action when the pointer is released. Deleting an item also works
 * out which window handler methods no longer have any binding in the project and prepares code
 * changes for the owning window tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
    {
        /// <summary>
        /// Picks a base name from the kind and makes it unique. Button-like kinds take their text
        /// from whatever follows that base in the unique name, so a unique name of "button2" gives
        /// the text "Button2". Kinds not listed get the base "toolbarItem" and empty text.
        /// </summary>
        private void AddItem(ToolbarNodeKind kind)
        {
            var baseName = kind switch
            {
                ToolbarNodeKind.SegmentedButton => "segmentedButton",
                ToolbarNodeKind.Label => "label",
                ToolbarNodeKind.SearchField => "searchField",
                ToolbarNodeKind.Button => "button",
                ToolbarNodeKind.ToggleButton => "toggleButton",
                ToolbarNodeKind.MenuButton => "menuButton",
                ToolbarNodeKind.SplitButton => "splitButton",
                ToolbarNodeKind.Separator => "separator",
                ToolbarNodeKind.FixedSpace => "fixedSpace",
                ToolbarNodeKind.FlexibleSpace => "flexibleSpace",
                _ => "toolbarItem"
            };
            var name = NormaliseUniqueToolbarItemName(baseName, "");

            var item = new ToolbarNode
            {
                Kind = kind,
                Name = name,
                Text = kind switch
                {
                    ToolbarNodeKind.SegmentedButton => "View",
                    ToolbarNodeKind.Label => "Label",
                    ToolbarNodeKind.Button => "Button" + name.Substring(baseName.Length),
                    ToolbarNodeKind.ToggleButton => "Toggle" + name.Substring(baseName.Length),
                    ToolbarNodeKind.MenuButton => "Menu" + name.Substring(baseName.Length),
                    ToolbarNodeKind.SplitButton => "Split" + name.Substring(baseName.Length),
                    _ => ""
                }
            };
            // New segmented buttons start with three serialised segments. Only the first, "List",
            // has both flags set.
            if (kind == ToolbarNodeKind.SegmentedButton)
            {
                item.Segments = SegmentedButtonLayout.Serialise(new[]
                {
                    new SegmentedButtonItem("List", "None", true, true),
                    new SegmentedButtonItem("Grid", "None", true, false),
                    new SegmentedButtonItem("Details", "None", true, false),
                });
            }
            // Items whose `HasMenu` is true get a root menu node named after the item plus "Menu",
            // made unique, and carrying the item's text.
            if (item.HasMenu)
            {
                item.Menu = new MenuNode
                {
                    Kind = MenuNodeKind.Menu,
                    Name = NormaliseUniqueMenuNodeName(item.Name + "Menu", null, "menu"),
                    Text = item.Text
                };
            }

            // The new item's id goes to `ApplyMutation` along with the closure that appends the
            // item.
            ApplyMutation(() => _document.Items.Add(item), item.Id);
        }
        /// <summary>
        /// Deleting removes handler code as well. Cut keeps it, because the item may be pasted
        /// back.
        /// </summary>
        private void DeleteSelected()
        {
            RemoveSelectedItem(deleteHandlers: true);
        }

        /// <summary>
        /// Does nothing without a view model or selection, or when the selected id is no longer in
        /// the document.
        /// </summary>
        private void RemoveSelectedItem(bool deleteHandlers)
        {
            if (_subscribedVm is null || _selectedItemId is null)
                return;

            var index = _document.Items.FindIndex(item => item.Id == _selectedItemId);
            if (index < 0)
                return;

            // Prefers the previous item as the neighbour, then the next one, else null. Removing
            // index 0 of three items gives the id at index 1; removing the only item gives null.
            var next = index > 0
                ? _document.Items[index - 1].Id
                : index + 1 < _document.Items.Count
                    ? _document.Items[index + 1].Id
                    : null;
            // The id is copied to a local so the closure removes this item even if the field
            // changes before it runs.
            var removedId = _selectedItemId;
            // Handler changes are prepared before the removal runs, because
            // `PrepareDeletedItemHandlers` reads the item from `_document`.
            var codeChanges = deleteHandlers
                ? PrepareDeletedItemHandlers(removedId)
                : new List<ToolbarHandlerCodeChange>();
            ApplyMutation(() => _document.RemoveItem(removedId), next, codeChanges);
        }

        /// <summary>
        /// Builds a one-item document holding the removed item and a clone of `_document` without
        /// it. It gathers every window binding that survives across all project sources, and then
        /// prepares one code change per owning window, listing the methods that are now bound
        /// nowhere. With no project it returns an empty list.
        /// </summary>
        private List<ToolbarHandlerCodeChange> PrepareDeletedItemHandlers(string itemId)
        {
            var project = _subscribedVm?.Project;
            if (project is null)
                return new List<ToolbarHandlerCodeChange>();

            var removed = new ToolbarDocument();
            removed.Items.Add(_document.FindItem(itemId)!);
            var remaining = _document.Clone();
            remaining.RemoveItem(itemId);

            // The current toolbar source is read from the in-memory clone without the item rather
            // than deserialised from its layout. Other toolbars are deserialised. Menu bars
            // contribute only Window-owned handlers, and other source kinds contribute nothing.
            var survivingBindings = project.Sources
                .SelectMany(source => source.Kind switch
                {
                    SourceKind.Toolbar => GetWindowBindings(
                        ReferenceEquals(source, _subscribedVm!.SourceFile)
                            ? remaining
                            : ToolbarSerializer.Deserialize(source.Layout, source.Name)),
                    SourceKind.MenuBar => MenuBarSerializer.Deserialize(source.Layout, source.Name)
                        .GetNodeHandlers()
                        .Where(pair => pair.Handler.OwnerKind == MenuHandlerOwnerKind.Window)
                        .Select(pair => (pair.Handler.OwnerName, pair.Handler.MethodName)),
                    _ => Enumerable.Empty<(string OwnerName, string MethodName)>()
                })
                .ToList();

            var codeChanges = new List<ToolbarHandlerCodeChange>();
            // Removed bindings are grouped by owner name ignoring case. Owners with no matching
            // Window source in the project are skipped.
            foreach (var ownerGroup in GetWindowBindings(removed).GroupBy(
                binding => binding.OwnerName,
                StringComparer.OrdinalIgnoreCase))
            {
                var owner = project.Sources.FirstOrDefault(source =>
                    source.Kind == SourceKind.Window &&
                    source.Name.Equals(ownerGroup.Key, StringComparison.OrdinalIgnoreCase));
                if (owner is null)
                    continue;

                // A method counts as removed only if no surviving binding has the same owner and
                // method name, ignoring case. For example, if another toolbar still binds
                // Main.OnSave, OnSave is left out of the set.
                var removedMethods = ownerGroup
                    .Where(binding => !survivingBindings.Any(survivor =>
                        survivor.OwnerName.Equals(binding.OwnerName, StringComparison.OrdinalIgnoreCase) &&
                        survivor.MethodName.Equals(binding.MethodName, StringComparison.OrdinalIgnoreCase)))
                    .Select(binding => binding.MethodName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Reuses the view model of an open tab for the owner window. Otherwise it builds
                // one that shares this view's undo manager. A change is added for every owner
                // found, even when the method set is empty.
                var ownerVm = _mainVm?.OpenTabs.OfType<ItemTabViewModel>()
                    .FirstOrDefault(tab => ReferenceEquals(tab.SourceFile, owner));
                if (ownerVm is null)
                {
                    ownerVm = new ItemTabViewModel(owner, _subscribedVm!.UndoManager);
                    ownerVm.SetProject(project);
                }
                codeChanges.Add(ownerVm.PrepareMenuToolbarHandlerCodeChange(removedMethods));
            }
            return codeChanges;
        }

        /// <summary>
        /// Joins document-level handlers, item handlers and Window-owned menu handlers. Only the
        /// menu handlers are filtered by owner kind, and duplicates are kept.
        /// </summary>
        private static IEnumerable<(string OwnerName, string MethodName)> GetWindowBindings(ToolbarDocument document)
            => document.Handlers.Select(handler => (handler.OwnerName, handler.MethodName))
                .Concat(document.GetItemHandlers().Select(pair => (pair.Handler.OwnerName, pair.Handler.MethodName)))
                .Concat(document.GetMenuHandlers()
                    .Where(pair => pair.Handler.OwnerKind == MenuHandlerOwnerKind.Window)
                    .Select(pair => (pair.Handler.OwnerName, pair.Handler.MethodName)));

        /// <summary>
        /// Copies only the selected toolbar item.
        /// </summary>
        internal string? GetSelectedClipboardText()
        {
            // Returns null when there is no view model, no selection, or the selected id is not
            // found.
            if (_subscribedVm is null || _selectedItemId is null)
                return null;

            var item = _document.FindItem(_selectedItemId);
            return item is null ? null :
                MenuToolbarClipboardTransfer.WriteToolbarItem(_subscribedVm.SourceFile, item);
        }

        /// <summary>
        /// Returns false without touching the clipboard when there is no top-level clipboard or
        /// nothing to copy.
        /// </summary>
        internal async Task<bool> CopySelectionAsync()
        {
            var text = GetSelectedClipboardText();
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard ||
                string.IsNullOrEmpty(text))
            {
                return false;
            }

            await clipboard.SetTextAsync(text);
            return true;
        }

        /// <summary>
        /// The item is removed only after a successful copy, and its handler code is kept.
        /// </summary>
        internal async Task<bool> CutSelectionAsync()
        {
            if (_selectedItemId is null || !await CopySelectionAsync())
                return false;

            RemoveSelectedItem(deleteHandlers: false);
            return true;
        }

        /// <summary>
        /// With no clipboard available, null is passed on to `PasteClipboardText`.
        /// </summary>
        internal async Task<bool> PasteSelectionAsync()
        {
            var text = TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard
                ? await clipboard.TryGetTextAsync()
                : null;
            return PasteClipboardText(text);
        }

        /// <summary>
        /// Accepts only clipboard text that parses into toolbar-item content with an item present.
        /// </summary>
        internal bool PasteClipboardText(string? text)
        {
            if (_subscribedVm is null ||
                !MenuToolbarClipboardTransfer.TryRead(text, out var content) ||
                content is null ||
                content.Kind != MenuToolbarClipboardKind.ToolbarItem ||
                content.ToolbarItem is not { } item)
            {
                return false;
            }

            // Items copied from a different source file (compared by ordinal id) lose all handler
            // bindings, including those in nested menus. Items from the same file keep them.
            if (!content.SourceFileId.Equals(_subscribedVm.SourceFile.Id, StringComparison.Ordinal))
                ClearHandlerBindings(item);
            NormalisePastedItemNames(item);

            // Inserts just after the selected item, or appends when nothing is selected or the
            // selection is not found. With the selection at index 2, the item goes to index 3.
            var selectionIndex = _selectedItemId is null
                ? -1
                : _document.Items.FindIndex(candidate => candidate.Id == _selectedItemId);
            var insertionIndex = selectionIndex < 0 ? _document.Items.Count : selectionIndex + 1;
            ApplyMutation(() => _document.Items.Insert(insertionIndex, item), item.Id);
            return true;
        }

        /// <summary>
        /// Collects the non-blank item names plus the names gathered from every item's menu into
        /// one case-insensitive set. The pasted item is renamed first, then its menu nodes
        /// depth-first. Each new name is added to the set, so later nodes cannot reuse it.
        /// </summary>
        private void NormalisePastedItemNames(ToolbarNode item)
        {
            var existing = new HashSet<string>(_document.Items
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Name))
                .Select(candidate => candidate.Name), StringComparer.OrdinalIgnoreCase);

            foreach (var candidate in _document.Items)
                CollectMenuNodeNames(candidate.Menu, existing, null);

            // Uses the same kind-to-name table as `AddItem`, so pasted and newly added items of
            // one kind share a base name.
            var fallback = item.Kind switch
            {
                ToolbarNodeKind.SegmentedButton => "segmentedButton",
                ToolbarNodeKind.Label => "label",
                ToolbarNodeKind.SearchField => "searchField",
                ToolbarNodeKind.Button => "button",
                ToolbarNodeKind.ToggleButton => "toggleButton",
                ToolbarNodeKind.MenuButton => "menuButton",
                ToolbarNodeKind.SplitButton => "splitButton",
                ToolbarNodeKind.Separator => "separator",
                ToolbarNodeKind.FixedSpace => "fixedSpace",
                ToolbarNodeKind.FlexibleSpace => "flexibleSpace",
                _ => "toolbarItem"
            };
            item.Name = GenerateUniquePastedName(item.Name, fallback, existing);
            existing.Add(item.Name);

            void NormaliseMenuNode(MenuNode node)
            {
                // Separators keep their names and are not added to the set, but their children are
                // still visited.
                if (!node.IsSeparator)
                {
                    node.Name = GenerateUniquePastedName(
                        node.Name,
                        node.IsMenu ? "menu" : "menuItem",
                        existing);
                    existing.Add(node.Name);
                }
                foreach (var child in node.Children) NormaliseMenuNode(child);
            }

            if (item.Menu != null) NormaliseMenuNode(item.Menu);
        }

        /// <summary>
        /// Normalises the value, falling back to `fallback`, and then appends the first free
        /// integer suffix starting at 1. If "button" and "button1" are both taken, the result is
        /// "button2". Matching follows the comparer of the set passed in, which is case-insensitive
        /// for pasted names.
        /// </summary>
        private static string GenerateUniquePastedName(
            string? value,
            string fallback,
            ISet<string> existing)
        {
            var name = TelsarenIdentifierNameRules.Normalise(value, fallback);
            if (!existing.Contains(name)) return name;
            for (var suffix = 1; ; suffix++)
            {
                var candidate = $"{name}{suffix}";
                if (!existing.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Clears the item's handlers and, recursively, the handlers of every node in its menu.
        /// </summary>
        private static void ClearHandlerBindings(ToolbarNode item)
        {
            item.Handlers.Clear();
            if (item.Menu != null) ClearMenuHandlerBindings(item.Menu);
        }

        private static void ClearMenuHandlerBindings(MenuNode node)
        {
            node.Handlers.Clear();
            foreach (var child in node.Children) ClearMenuHandlerBindings(child);
        }

        /// <summary>
        /// Does nothing without a selection; otherwise the move closure and the selected id go to
        /// `ApplyMutation`.
        /// </summary>
        private void MoveSelected(int delta)
        {
            if (_selectedItemId is null)
                return;
            ApplyMutation(() => _document.MoveItem(_selectedItemId!, delta), _selectedItemId);
        }

        /// <summary>
        /// Tries the move on a clone so the real document is untouched, and uses `MoveItem`'s
        /// return value as the answer.
        /// </summary>
        private bool CanMoveSelected(int delta)
            => _selectedItemId is not null && _document.Clone().MoveItem(_selectedItemId, delta);

        /// <summary>
        /// Recreates one bordered row per item, with the item id stored in `Tag`. The selected row
        /// gets the highlight brush. The first row has no top border, so adjacent rows are divided
        /// by a single line.
        /// </summary>
        private void RebuildItemRows()
        {
            if (_itemRows is null)
                return;
            _itemRows.Children.Clear();

            for (var rowIndex = 0; rowIndex < _document.Items.Count; rowIndex++)
            {
                var item = _document.Items[rowIndex];
                var row = new Border
                {
                    Tag = item.Id,
                    Focusable = true,
                    Padding = new Thickness(10, 7),
                    Background = item.Id == _selectedItemId
                        ? GetBrush("MenuEditorSelectedBackground", Brushes.LightBlue)
                        : Brushes.Transparent,
                    BorderBrush = GetBrush("MenuEditorSubtleBorder", Brushes.LightGray),
                    BorderThickness = new Thickness(0, rowIndex == 0 ? 0 : 1, 0, 0),
                    Cursor = Cursor.Default
                };

                // The columns hold the drag glyph, the kind, the display text, and an overflow
                // label that is shown only when the overflow mode is not Automatic.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,120,*,Auto"),
                    ColumnSpacing = 8
                };
                grid.Children.Add(new TextBlock
                {
                    Text = "≡",
                    Foreground = GetBrush("MenuEditorMutedText", Brushes.Gray),
                    VerticalAlignment = VerticalAlignment.Center
                });
                var kind = new TextBlock
                {
                    Text = FormatKind(item.Kind),
                    FontSize = 11,
                    Foreground = GetBrush("MenuEditorSecondaryText", Brushes.Gray),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(kind, 1);
                grid.Children.Add(kind);
                var label = new TextBlock
                {
                    Text = item.DisplayText,
                    Foreground = GetBrush("MenuEditorText", Brushes.Black),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(label, 2);
                grid.Children.Add(label);

                if (item.Overflow != ToolbarDocumentItemOverflow.Automatic)
                {
                    var overflow = new TextBlock
                    {
                        Text = item.Overflow.ToString(),
                        FontSize = 10,
                        Foreground = GetBrush("MenuEditorMutedText", Brushes.Gray),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(overflow, 3);
                    grid.Children.Add(overflow);
                }

                row.Child = grid;
                // A press records the dragged id and the layout from before the drag for undo,
                // selects the row and rebuilds. It then captures the pointer on the rows panel, so
                // move and release events reach the panel's handlers even outside the row.
                row.PointerPressed += (_, e) =>
                {
                    _draggedItemId = item.Id;
                    _dragStartLayout = _subscribedVm?.SourceFile.Layout ?? "";
                    _selectedItemId = item.Id;
                    RebuildAll();
                    Focus(NavigationMethod.Pointer);
                    if (_itemRows is not null)
                    {
                        _itemRows.Cursor = ReorderDragCursor;
                        e.Pointer.Capture(_itemRows);
                    }
                };
                // A double-tap adds a window handler for that row's item.
                row.DoubleTapped += async (_, _) => await AddWindowHandlerAsync(item.Id);
                _itemRows.Children.Add(row);
            }
        }

        /// <summary>
        /// Runs only while a drag is active and the left button is held.
        /// </summary>
        private void OnItemRowsPointerMoved(object sender, PointerEventArgs e)
        {
            if (_draggedItemId is null || _itemRows is null ||
                !e.GetCurrentPoint(_itemRows).Properties.IsLeftButtonPressed)
            {
                return;
            }
            var point = e.GetPosition(_itemRows);
            // The destination is the first row whose vertical midpoint lies below the pointer,
            // otherwise the last index. With 30px rows at Y 0, 30 and 60, a pointer at Y 40 is
            // above row 1's midpoint of 45, so the destination is 1.
            var destination = _document.Items.Count - 1;
            for (var index = 0; index < _itemRows.Children.Count; index++)
            {
                var child = _itemRows.Children[index];
                if (point.Y < child.Bounds.Y + child.Bounds.Height / 2)
                {
                    destination = index;
                    break;
                }
            }
            // The move changes `_document` directly, bypassing `ApplyMutation`. When `MoveItemTo`
            // returns false, nothing is saved or redrawn.
            if (!_document.MoveItemTo(_draggedItemId, destination))
                return;

            PersistDragLayout();
            RebuildPreview();
            RebuildItemRows();
            RebuildInspector();
            UpdateActionCommands();
        }

        private void OnItemRowsPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            e.Pointer.Capture(null);
            FinishDrag();
        }

        /// <summary>
        /// Writes the serialised document and the dirty flag straight to the source file.
        /// `_suppressSourceReload` is true only during these writes, and the finally block clears
        /// it even if a setter throws.
        /// </summary>
        private void PersistDragLayout()
        {
            if (_subscribedVm is null)
                return;
            var layout = ToolbarSerializer.Serialize(_document);
            _suppressSourceReload = true;
            try
            {
                _subscribedVm.SourceFile.Layout = layout;
                _subscribedVm.SourceFile.IsDirty = true;
            }
            finally
            {
                _suppressSourceReload = false;
            }
        }

        /// <summary>
        /// Always restores the default cursor. For an active drag, it compares the layout from the
        /// drag start with the current one. The fields are cleared first, and a single undo action
        /// for the whole drag is pushed only if the layout changed, so a press without movement
        /// adds no undo entry.
        /// </summary>
        private void FinishDrag()
        {
            if (_itemRows is not null)
                _itemRows.Cursor = Cursor.Default;
            if (_draggedItemId is null)
                return;

            var before = _dragStartLayout ?? "";
            var after = _subscribedVm?.SourceFile.Layout ?? before;
            _draggedItemId = null;
            _dragStartLayout = null;
            if (_subscribedVm is not null && after != before)
            {
                _subscribedVm.PushUndoAction(
                    new ChangeToolbarLayoutAction(_subscribedVm.SourceFile, before, after));
                _subscribedVm.NotifyCompilationSourceChanged();
            }
        }

        /// <summary>
        /// Returns until the preview border and width slider exist. Each call builds a new preview
        /// at the slider's width. Clicking an item in the preview selects it, and the overflow open
        /// state is taken from the checkbox.
        /// </summary>
        private void RebuildPreview()
        {
            if (_previewBorder is null || _previewWidthSlider is null)
                return;
            var previewWidth = _previewWidthSlider.Value;
            _previewBorder.Width = previewWidth;
            if (_previewWidthText is not null)
                _previewWidthText.Text = $"{previewWidth:0} px";
            _commandBarPreview = new ToolbarCommandBarPreview(
                _document,
                previewWidth,
                TryCreateProjectImage,
                item => SelectItem(item.Id));
            _previewBorder.Child = _commandBarPreview;
            _commandBarPreview.SetOverflowOpen(_showOverflow?.IsChecked == true);
        }

        /// <summary>
        /// Passes the items straight to `ToolbarLayoutPartitioner.CleanSeparators`.
        /// </summary>
        internal static List<ToolbarNode> CleanSeparators(IReadOnlyList<ToolbarNode> items) =>
            ToolbarLayoutPartitioner.CleanSeparators(items);
    }
}
