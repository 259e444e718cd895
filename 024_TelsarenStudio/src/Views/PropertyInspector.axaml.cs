/*
 * Nested context objects for the control inspector hold the state its event handlers need, so each
 * handler is an instance method bound to one text box, combo box, dialog or row. They cover
 * numeric input commits, the splitter assignment dialog, deferred text commits, lock toggles, and
 * ListBox column and row editing. An edit generally reads the old value, writes the new one to a
 * DesignerControlViewModel, and pushes an undo/redo pair inside a BeginInspectorPropertyEdit
 * scope. Most of those undo and redo actions call RebuildInspector. The view's _suppressSync flag
 * blocks commits during programmatic syncs, and _inspectionVersion lets delayed commits see that
 * the inspector has since moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    private sealed partial class NumericInputContext
    {
        /// <summary>
        /// Evaluates the box's text as a numeric expression and sends the result to setter. A
        /// disabled box is ignored entirely. While the view is syncing (_suppressSync), nothing is
        /// written and no error is shown, so programmatic text updates do not feed back into the
        /// model.
        /// </summary>
        internal void Commit()
        {
            if (!textBox.IsEnabled)
            {
                return;
            }

            if (!gmp._suppressSync && InspectorNumericExpressionEvaluator.TryEvaluate(textBox.Text, out double evaluated))
            {
                // Without allowNegative, negative results are floored at zero: an evaluated -3
                // commits 0, while 2.5 passes through unchanged.
                double clamped = ((!allowNegative) ? Math.Max(0.0, evaluated) : evaluated);
                setter(clamped);
                // When valueReader is given, the box is reformatted from the value the model
                // reports after the setter ran; otherwise the clamped value is shown.
                textBox.Text = FormatInspectorNumber(valueReader?.Invoke() ?? clamped);
                ClearNumericValidationError(textBox);
            }
            else if (!gmp._suppressSync)
            {
                // Invalid text stays in the box and is flagged rather than reverted, so the user
                // can correct it.
                SetNumericValidationError(textBox, NumericExpressionValidationMessage);
            }
        }
    }

    /// <summary>
    /// State for the splitter assignment dialog. Combo boxes, Auto Assign and Clear edit
    /// workingEntries, and only Apply passes them on, together with oldEntries, to
    /// ApplySplitterManagedControls. version holds the _inspectionVersion captured when the dialog
    /// opened.
    /// </summary>
    private sealed class SplitterAssignmentDialogContext
    {
        public TextBlock summaryBlock;

        /// <summary>
        /// Working copy of the splitter's managed-control entries that the dialog edits before
        /// Apply.
        /// </summary>
        public List<SplitterManagedControlEntry> workingEntries;

        public List<DesignerControlViewModel> eligibleControls;

        public StackPanel listPanel;

        public TextBox searchBox;

        /// <summary>
        /// Labels offered in every row's combo box; the initial selection for a row comes from
        /// GetSplitterManagedOptionLabel.
        /// </summary>
        public string[] optionLabels;

        public DesignerControlViewModel splitter;

        public ControlInspectorView view;

        /// <summary>
        /// Compared with the view's _inspectionVersion on Apply; a mismatch means the inspector has
        /// moved on and the edit is dropped.
        /// </summary>
        public long version;

        /// <summary>
        /// Entries as they were when the dialog opened, handed to ApplySplitterManagedControls
        /// alongside workingEntries.
        /// </summary>
        public List<SplitterManagedControlEntry> oldEntries;

        public Window dialog;

        internal void UpdateSummary()
        {
            summaryBlock.Text = FormatSplitterManagedControlsStatus(workingEntries.Count, eligibleControls.Count);
        }

        /// <summary>
        /// Recreates every row from scratch, so each combo box re-reads its selection from
        /// workingEntries. An empty eligible list and an empty filter result each show a note
        /// instead of the header grid.
        /// </summary>
        internal void RebuildList()
        {
            // One filter context is shared by all rows built in this pass; rows reach the dialog
            // through it.
            SplitterAssignmentFilterContext filterContext = new();

            filterContext.dialogContext = this;
            listPanel.Children.Clear();

            if (eligibleControls.Count == 0)
            {
                listPanel.Children.Add(new TextBlock
                {
                    Text = "No eligible controls in the same container.",
                    FontSize = 12,
                    Opacity = 0.75
                });
                return;
            }

            // Null search text becomes empty and surrounding spaces are trimmed, so " ab " filters
            // the same as "ab".
            filterContext.filter = searchBox.Text?.Trim() ?? "";

            // A blank filter uses eligibleControls itself rather than a filtered copy.
            List<DesignerControlViewModel> filtered = string.IsNullOrWhiteSpace(filterContext.filter)
                ? eligibleControls
                : eligibleControls
                    .Where(filterContext.Matches)
                    .ToList();

            if (filtered.Count == 0)
            {
                listPanel.Children.Add(new TextBlock
                {
                    Text = "No matching controls.",
                    FontSize = 12,
                    Opacity = 0.75
                });
                return;
            }

            // Header row uses the same 190-pixel first column as the data rows so the labels line
            // up.
            listPanel.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("190,*"),
                Margin = new Thickness(0, 0, 0, 4),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Control",
                        FontSize = 12,
                        FontWeight = FontWeight.SemiBold,
                        Opacity = 0.75,
                        [Grid.ColumnProperty] = 0
                    },
                    new TextBlock
                    {
                        Text = "Assignment",
                        FontSize = 12,
                        FontWeight = FontWeight.SemiBold,
                        Opacity = 0.75,
                        [Grid.ColumnProperty] = 1
                    }
                }
            });

            // Each candidate gets its own row context so its SelectionChanged handler knows which
            // control name to update.
            foreach (DesignerControlViewModel candidate in filtered)
            {
                SplitterAssignmentRowContext rowContext = new();
                rowContext.filterContext = filterContext;
                rowContext.candidate = candidate;
                Grid row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("190,*"),
                    Margin = new Thickness(0, 2),
                    MinHeight = ReadOnlyRowMinHeight,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = candidate.Name,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 12,
                            [Grid.ColumnProperty] = 0
                        }
                    }
                };
                // SelectedItem is set in the initializer, before the SelectionChanged handler is
                // attached, so building a row does not write back into workingEntries.
                rowContext.comboBox = new ComboBox
                {
                    ItemsSource = optionLabels,
                    SelectedItem = GetSplitterManagedOptionLabel(
                        splitter,
                        workingEntries,
                        candidate.Name),
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    [Grid.ColumnProperty] = 1
                };
                rowContext.comboBox.SelectionChanged += rowContext.OnSelectionChanged;
                row.Children.Add(rowContext.comboBox);
                listPanel.Children.Add(row);
            }
        }

        internal void OnSearchTextChanged(object a, TextChangedEventArgs b)
        {
            RebuildList();
        }

        /// <summary>
        /// Replaces the working entries wholesale with the view's automatic assignment, then
        /// refreshes the summary and rows; the splitter itself is untouched until Apply.
        /// </summary>
        internal void OnAutoAssignClick(object a, RoutedEventArgs b)
        {
            workingEntries.Clear();
            workingEntries.AddRange(view
                .CreateAutoAssignedSplitterManagedControls(splitter));
            UpdateSummary();
            RebuildList();
        }

        internal void OnClearClick(object a, RoutedEventArgs b)
        {
            workingEntries.Clear();
            UpdateSummary();
            RebuildList();
        }

        /// <summary>
        /// A stale dialog, whose version no longer equals _inspectionVersion, still closes with
        /// true but applies nothing.
        /// </summary>
        internal void OnApplyClick(object a, RoutedEventArgs b)
        {
            if (version == view._inspectionVersion)
            {
                // The edit scope is disposed at the end of the if block, after
                // ApplySplitterManagedControls returns.
                using var scope = view._subscribedVm?.BeginInspectorPropertyEdit();
                view.ApplySplitterManagedControls(
                    splitter,
                    oldEntries,
                    workingEntries);
            }
            dialog.Close(true);
        }

        internal void OnCancelClick(object a, RoutedEventArgs b)
        {
            dialog.Close(false);
        }
    }

    /// <summary>
    /// Case-insensitive substring match on control names: "btn" matches "SaveBtn".
    /// </summary>
    private sealed class SplitterAssignmentFilterContext
    {
        public string filter;

        public SplitterAssignmentDialogContext dialogContext;

        internal bool Matches(DesignerControlViewModel control)
        {
            return control.Name.Contains(
                filter,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SplitterAssignmentRowContext
    {
        public DesignerControlViewModel candidate;

        public ComboBox comboBox;

        public SplitterAssignmentFilterContext filterContext;

        /// <summary>
        /// Non-string selections, such as null, are ignored. A string option is written into
        /// workingEntries for this candidate and the summary count refreshed; the list is not
        /// rebuilt here.
        /// </summary>
        internal void OnSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            if (comboBox.SelectedItem is string option)
            {
                SetSplitterManagedControlOption(
                    filterContext.dialogContext.splitter,
                    filterContext.dialogContext.workingEntries,
                    candidate.Name,
                    option);
                filterContext.dialogContext.UpdateSummary();
            }
        }
    }

    /// <summary>
    /// Marks a text box dirty on user edits or Enter, and runs commit only while dirty and while
    /// the inspection version still matches the captured one, so a late focus loss after a rebuild
    /// writes nothing.
    /// </summary>
    private sealed class DeferredTextCommitContext
    {
        public ControlInspectorView view;

        public bool edited;

        public long version;

        public Action commit;

        internal void OnTextPropertyChanged(object a, AvaloniaPropertyChangedEventArgs e)
        {
            // Text changes made while _suppressSync is set come from the view's own syncing, not
            // the user, and do not mark the box dirty.
            if (e.Property == TextBox.TextProperty && !view._suppressSync)
            {
                edited = true;
            }
        }

        internal void OnKeyDown(object a, KeyEventArgs e)
        {
            // Enter marks the box dirty even without a text change, so the next CommitIfEdited
            // runs.
            if (e.Key == Key.Enter)
            {
                edited = true;
            }
        }

        internal void CommitIfEdited()
        {
            if (!edited || version != view._inspectionVersion)
            {
                return;
            }

            // Cleared before the commit so a re-entrant CommitIfEdited during commit returns
            // early, and again in finally so text writes made by commit, or a thrown exception, do
            // not leave the box dirty.
            edited = false;
            try
            {
                commit();
            }
            finally
            {
                edited = false;
            }
        }
    }

    /// <summary>
    /// Single-control lock toggle: locked is the state at build time, and a left press sends its
    /// inverse to setter.
    /// </summary>
    private sealed class LockToggleContext
    {
        public Border hitArea;

        public Action<bool> setter;

        public bool locked;

        internal void OnPointerPressed(object a, PointerPressedEventArgs args)
        {
            if (args.GetCurrentPoint(hitArea).Properties.IsLeftButtonPressed)
            {
                setter(!locked);
                // Marked handled so the press does not bubble further.
                args.Handled = true;
            }
        }
    }

    /// <summary>
    /// Lock toggle for a multi-selection. A left press sets every control to the inverse of
    /// allLocked, but first records each control's own value, so undo restores mixed states. With A
    /// locked, B unlocked and allLocked false, clicking locks both, and undo returns A to locked
    /// and B to unlocked.
    /// </summary>
    private sealed class MultiLockToggleContext
    {
        public Border hitArea;

        public ControlInspectorView view;

        public bool allLocked;

        public IReadOnlyList<DesignerControlViewModel> controls;

        public Func<DesignerControlViewModel, bool> currentGetter;

        public Action<DesignerControlViewModel, bool> setter;

        public Func<DesignerControlViewModel, (DesignerControlViewModel control, bool oldValue)> oldValueSelector;

        internal void OnPointerPressed(object a, PointerPressedEventArgs args)
        {
            if (args.GetCurrentPoint(hitArea).Properties.IsLeftButtonPressed)
            {
                MultiLockUndoContext undoContext = new();

                undoContext.toggleContext = this;

                using var scope = view._subscribedVm?.BeginInspectorPropertyEdit();
                undoContext.newValue = !allLocked;
                // oldValueSelector is filled with CaptureOldValue on first use. ToArray runs
                // before any setter call, so the pairs hold pre-click values rather than lazily
                // reading the new ones.
                undoContext.oldValues = controls
                    .Select(oldValueSelector ??= CaptureOldValue)
                    .ToArray();

                foreach (DesignerControlViewModel control in controls)
                    setter(control, undoContext.newValue);

                // Redo reapplies newValue to the controls list; undo replays the captured pairs.
                view._subscribedVm?.PushPropertyUndoAction(
                    undoContext.Undo,
                    undoContext.Redo);
                args.Handled = true;
            }
        }

        internal (DesignerControlViewModel control, bool oldValue) CaptureOldValue(DesignerControlViewModel c)
        {
            return (control: c, oldValue: currentGetter(c));
        }
    }

    /// <summary>
    /// Undo/redo state for one multi-lock click. Unlike the column and row actions, neither method
    /// calls RebuildInspector.
    /// </summary>
    private sealed class MultiLockUndoContext
    {
        public (DesignerControlViewModel control, bool oldValue)[] oldValues;

        public bool newValue;

        public MultiLockToggleContext toggleContext;

        internal void Undo()
        {
            foreach ((DesignerControlViewModel, bool) valueTuple in oldValues)
            {
                DesignerControlViewModel control = valueTuple.Item1;
                bool oldValue = valueTuple.Item2;
                toggleContext.setter(control, oldValue);
            }
        }

        internal void Redo()
        {
            foreach (DesignerControlViewModel control in toggleContext.controls)
                toggleContext.setter(control, newValue);
        }
    }

    private sealed class ListBoxColumnsContext
    {
        public ControlInspectorView view;

        public DesignerControlViewModel control;

        /// <summary>
        /// Appends one column: with ColumnCount 3, nextCount is 4 and column index 3 gets an empty
        /// header and Left alignment. Header and alignment strings are written before ColumnCount
        /// is raised, and undo and redo restore the three values in the same order.
        /// </summary>
        internal void OnAddColumnClick(object a, RoutedEventArgs b)
        {
            using var scope = view._subscribedVm?.BeginInspectorPropertyEdit();
            int oldCount = control.ColumnCount;
            string oldHeaders = control.InitialColumns;
            string oldAlignments = control.ColumnTextAlignments;
            int nextCount = oldCount + 1;
            // Called with the new count as the total and the old count as the index, which is the
            // position of the new last column.
            string nextHeaders = SetListBoxColumnHeader(
                oldHeaders,
                nextCount,
                oldCount,
                "");
            string nextAlignments = SetListBoxColumnTextAlignment(
                oldAlignments,
                nextCount,
                oldCount,
                (int)TextAlignment.Left);
            control.InitialColumns = nextHeaders;
            control.ColumnTextAlignments = nextAlignments;
            control.ColumnCount = nextCount;
            view._subscribedVm?.PushPropertyUndoAction(
                () =>
                {
                    control.InitialColumns = oldHeaders;
                    control.ColumnTextAlignments = oldAlignments;
                    control.ColumnCount = oldCount;
                    view.RebuildInspector();
                },
                () =>
                {
                    control.InitialColumns = nextHeaders;
                    control.ColumnTextAlignments = nextAlignments;
                    control.ColumnCount = nextCount;
                    view.RebuildInspector();
                });
        }
    }

    private sealed class ListBoxColumnContext
    {
        public int column;

        public TextBox textBox;

        public ComboBox alignmentComboBox;

        public ListBoxColumnsContext columnsContext;

        /// <summary>
        /// The edit scope opens before the _suppressSync check, so the early return still disposes
        /// it. The header is always written, but undo is pushed only when the joined string
        /// changed, so a focus loss without edits adds no undo entry.
        /// </summary>
        internal void CommitHeader()
        {
            using var scope = columnsContext.view._subscribedVm?.BeginInspectorPropertyEdit();
            if (columnsContext.view._suppressSync)
            {
                return;
            }

            string old = columnsContext.control.InitialColumns;
            string next = SetListBoxColumnHeader(
                old,
                columnsContext.control.ColumnCount,
                column,
                textBox.Text ?? "");
            columnsContext.control.InitialColumns = next;
            if (old != next)
            {
                columnsContext.view._subscribedVm?.PushPropertyUndoAction(
                    () =>
                    {
                        columnsContext.control.InitialColumns = old;
                        columnsContext.view.RebuildInspector();
                    },
                    () =>
                    {
                        columnsContext.control.InitialColumns = next;
                        columnsContext.view.RebuildInspector();
                    });
            }
        }

        internal void OnAlignmentChanged(object a, SelectionChangedEventArgs b)
        {
            // The undo context is created before the guard and bound to this column; on the early
            // return it is simply discarded.
            ColumnAlignmentUndoContext undoContext = new();

            undoContext.columnContext = this;

            // Selection changes while syncing, and non-string selections, are ignored.
            if (columnsContext.view._suppressSync ||
                alignmentComboBox.SelectedItem is not string selected)
            {
                return;
            }

            undoContext.old = columnsContext.control.ColumnTextAlignments;
            // Converts the chosen label to the integer alignment stored in ColumnTextAlignments.
            int alignment = ParseTextAlignment(selected);
            undoContext.next = SetListBoxColumnTextAlignment(
                undoContext.old,
                columnsContext.control.ColumnCount,
                column,
                alignment);
            columnsContext.control.ColumnTextAlignments = undoContext.next;
            // Undo is recorded only when the alignment string actually changed.
            if (undoContext.old != undoContext.next)
            {
                columnsContext.view._subscribedVm?
                    .PushPropertyUndoAction(
                        undoContext.Undo,
                        undoContext.Redo);
            }
        }

        /// <summary>
        /// Column removal, including its undo, is left to the view.
        /// </summary>
        internal void OnRemoveClick(object a, RoutedEventArgs b)
        {
            columnsContext.view.RemoveListBoxColumn(columnsContext.control, column);
        }
    }

    /// <summary>
    /// Undo/redo pair that swaps InitialColumns between the old and new header strings and rebuilds
    /// the inspector.
    /// </summary>
    private sealed class ColumnHeaderUndoContext
    {
        public string old;

        public string next;

        public ListBoxColumnContext columnContext;

        internal void Undo()
        {
            columnContext.columnsContext.control.InitialColumns = old;
            columnContext.columnsContext.view.RebuildInspector();
        }

        internal void Redo()
        {
            columnContext.columnsContext.control.InitialColumns = next;
            columnContext.columnsContext.view.RebuildInspector();
        }
    }

    /// <summary>
    /// Undo/redo pair for one column alignment edit, used by OnAlignmentChanged; each direction
    /// swaps ColumnTextAlignments and rebuilds the inspector.
    /// </summary>
    private sealed class ColumnAlignmentUndoContext
    {
        public string old;

        public string next;

        public ListBoxColumnContext columnContext;

        internal void Undo()
        {
            columnContext.columnsContext.control.ColumnTextAlignments = old;
            columnContext.columnsContext.view.RebuildInspector();
        }

        internal void Redo()
        {
            columnContext.columnsContext.control.ColumnTextAlignments = next;
            columnContext.columnsContext.view.RebuildInspector();
        }
    }

    /// <summary>
    /// Undo/redo state for adding a column; both directions restore headers, alignments and count
    /// in the same order as OnAddColumnClick.
    /// </summary>
    private sealed class AddColumnUndoContext
    {
        public string oldHeaders;

        public string oldAlignments;

        public int oldCount;

        public string nextHeaders;

        public string nextAlignments;

        public int nextCount;

        public ListBoxColumnsContext columnsContext;

        internal void Undo()
        {
            columnsContext.control.InitialColumns = oldHeaders;
            columnsContext.control.ColumnTextAlignments = oldAlignments;
            columnsContext.control.ColumnCount = oldCount;
            columnsContext.view.RebuildInspector();
        }

        internal void Redo()
        {
            columnsContext.control.InitialColumns = nextHeaders;
            columnsContext.control.ColumnTextAlignments = nextAlignments;
            columnsContext.control.ColumnCount = nextCount;
            columnsContext.view.RebuildInspector();
        }
    }

    /// <summary>
    /// rows is the working list behind InitialRows, which stores the rows joined with newlines.
    /// Each row's text box and delete button address it by the position captured when the row was
    /// built.
    /// </summary>
    private sealed class ListBoxRowsContext
    {
        public StackPanel listPanel;

        public List<string> rows;

        public ControlInspectorView view;

        public DesignerControlViewModel control;

        public Action applyRowsAction;

        public Action refreshAction;

        internal void RebuildList()
        {
            listPanel.Children.Clear();

            for (int i = 0; i < rows.Count; i++)
            {
                ListBoxRowContext rowContext = new();

                rowContext.rowsContext = this;
                // Index captured per row; CommitText and OnDeleteClick use it to address rows.
                rowContext.index = i;

                Grid row = new()
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };

                rowContext.textBox = new TextBox
                {
                    Text = rows[rowContext.index],
                    FontSize = 12,
                    Padding = new Thickness(4, 2),
                    [Grid.ColumnProperty] = 0
                };
                InspectorVisualContract.AttachCollectionTextCommitHandlers(
                    rowContext.textBox,
                    rowContext.CommitText);

                Button deleteButton = InspectorVisualContract.CreateCollectionDeleteButton(
                    "Delete this row.");
                Grid.SetColumn(deleteButton, 1);
                deleteButton.Click += rowContext.OnDeleteClick;

                row.Children.Add(rowContext.textBox);
                row.Children.Add(deleteButton);
                listPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Stores the rows joined with newlines (an empty list gives an empty string), clamps
        /// SelectedRowIndex to the new count, then rebuilds the inspector.
        /// </summary>
        internal void ApplyRows()
        {
            control.InitialRows =
                rows.Count > 0 ? string.Join("\n", rows) : "";
            ClampSelectedRowIndex(control, rows.Count);
            view.RebuildInspector();
        }

        internal void OnAddRowClick(object a, RoutedEventArgs b)
        {
            using var scope = view._subscribedVm?.BeginInspectorPropertyEdit();
            string oldRows = control.InitialRows;
            int oldIdx = control.SelectedRowIndex;
            // New rows are named from the count before adding: with two rows, the new one is "Item
            // 2".
            rows.Add($"Item {rows.Count}");
            control.InitialRows = string.Join("\n", rows);
            ClampSelectedRowIndex(control, rows.Count);
            // Undo restores both the row text and the saved selected index, since
            // ClampSelectedRowIndex may have changed it.
            view._subscribedVm?.PushPropertyUndoAction(
                () =>
                {
                    control.InitialRows = oldRows;
                    control.SelectedRowIndex = oldIdx;
                    view.RebuildInspector();
                },
                RedoAddRow);
            view.RebuildInspector();
        }

        /// <summary>
        /// Rejoins whatever rows holds when redo runs rather than a captured snapshot.
        /// </summary>
        internal void RedoAddRow()
        {
            control.InitialRows = string.Join("\n", rows);
            ClampSelectedRowIndex(control, rows.Count);
            view.RebuildInspector();
        }
    }

    private sealed class ListBoxRowContext
    {
        public int index;

        public TextBox textBox;

        public ListBoxRowsContext rowsContext;

        /// <summary>
        /// Writes the box text into rows at this row's index and re-joins; null text becomes an
        /// empty row. Undo is pushed only if the joined string changed.
        /// </summary>
        internal void CommitText()
        {
            using var scope = rowsContext.view._subscribedVm?.BeginInspectorPropertyEdit();
            if (rowsContext.view._suppressSync)
            {
                return;
            }

            string old = rowsContext.control.InitialRows;
            rowsContext.rows[index] = textBox.Text ?? "";
            string next = string.Join("\n", rowsContext.rows);
            rowsContext.control.InitialRows = next;
            if (old != next)
            {
                rowsContext.view._subscribedVm?.PushPropertyUndoAction(
                    () =>
                    {
                        rowsContext.control.InitialRows = old;
                        rowsContext.view.RebuildInspector();
                    },
                    () =>
                    {
                        rowsContext.control.InitialRows = next;
                        rowsContext.view.RebuildInspector();
                    });
            }
        }

        internal void OnDeleteClick(object a, RoutedEventArgs b)
        {
            using var scope = rowsContext.view._subscribedVm?.BeginInspectorPropertyEdit();
            string oldRows = rowsContext.control.InitialRows;
            int oldIdx = rowsContext.control.SelectedRowIndex;
            // Removes by the index captured when this row was built.
            rowsContext.rows.RemoveAt(index);
            rowsContext.control.InitialRows =
                rowsContext.rows.Count > 0 ? string.Join("\n", rowsContext.rows) : "";
            ClampSelectedRowIndex(rowsContext.control, rowsContext.rows.Count);
            rowsContext.view._subscribedVm?.PushPropertyUndoAction(
                () =>
                {
                    rowsContext.control.InitialRows = oldRows;
                    rowsContext.control.SelectedRowIndex = oldIdx;
                    rowsContext.view.RebuildInspector();
                },
                rowsContext.applyRowsAction ?? (rowsContext.applyRowsAction = rowsContext.ApplyRows));
            rowsContext.view.RebuildInspector();
        }
    }

    /// <summary>
    /// Undo/redo pair swapping InitialRows between the text before and after one row edit.
    /// </summary>
    private sealed class RowTextUndoContext
    {
        public string old;

        public string next;

        public ListBoxRowContext rowContext;

        internal void Undo()
        {
            rowContext.rowsContext.control.InitialRows = old;
            rowContext.rowsContext.view.RebuildInspector();
        }

        internal void Redo()
        {
            rowContext.rowsContext.control.InitialRows = next;
            rowContext.rowsContext.view.RebuildInspector();
        }
    }

    /// <summary>
    /// Undo state for a row deletion: restores the row text and the selected index.
    /// </summary>
    private sealed class DeleteRowUndoContext
    {
        public string oldRows;

        public int oldIdx;

        public ListBoxRowContext rowContext;

        internal void Undo()
        {
            rowContext.rowsContext.control.InitialRows = oldRows;
            rowContext.rowsContext.control.SelectedRowIndex = oldIdx;
            rowContext.rowsContext.view.RebuildInspector();
        }
    }

    /// <summary>
    /// Undo state for adding a row: restores the row text and the selected index.
    /// </summary>
    private sealed class AddRowUndoContext
    {
        public string oldRows;

        public int oldIdx;

        public ListBoxRowsContext rowsContext;

        internal void Undo()
        {
            rowsContext.control.InitialRows = oldRows;
            rowsContext.control.SelectedRowIndex = oldIdx;
            rowsContext.view.RebuildInspector();
        }
    }

    private sealed partial class TabsListContext
    {
        public StackPanel listPanel;

        public DesignerControlViewModel control;

        /// <summary>
        /// Working list of tab strings for the control being edited.
        /// </summary>
        public List<string> tabs;

        public ControlInspectorView view;

        public Action refreshAction;
    }
}
