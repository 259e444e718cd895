/*
 * Builds the inspector's editors for designer controls: numeric and expression text boxes, lock
 * toggles, list-box column editors, a row list editor, and modal dialogs for meter bar items and
 * splitter assignments. Edits that record history open a BeginInspectorPropertyEdit scope, write
 * the new values, then push an undo/redo pair built from values captured beforehand; when
 * _subscribedVm is null the writes still happen but no history is kept. The async dialogs snapshot
 * _inspectionVersion before awaiting and drop the result if it changed meanwhile. Text editors
 * commit through AttachInspectorCommit and do nothing while _suppressSync is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using SkiaSharp;
using FontWeight = Avalonia.Media.FontWeight;
using SysDebug = System.Diagnostics.Debug;

namespace Telsaren.Studio.Views;

/// <summary>
/// Inspector panel that shows properties of a selected control.
/// </summary>
public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// Edits either the threshold list or the segment list of every given control in one dialog,
    /// chosen by thresholds. The dialog is seeded from the first control, so the list must hold at
    /// least one control.
    /// </summary>
    private async void ConfigureMeterBar(IReadOnlyList<DesignerControlViewModel> controls, bool thresholds)
    {
        // The edited list: the thresholds or the segments, stored trimmed.
        string GetTrimmedItems(DesignerControlViewModel control) =>
            (thresholds ? control.MeterThresholds : control.MeterSegments).Trim();
        // Trims again on write so that undo, redo and the first apply all store the same trimmed
        // form.
        void ApplyTrimmedItems(DesignerControlViewModel control, string items)
        {
            if (thresholds)
                control.MeterThresholds = items.Trim();
            else
                control.MeterSegments = items.Trim();
        }

        // The top-level window is only the owner of the modal dialog; without a window host
        // nothing opens.
        var dialog = TopLevel.GetTopLevel(this) as Window;
        if (dialog is null)
            return;

        // Captured before the await so a selection or inspection change made while the dialog is
        // open can be detected afterwards.
        var version = _inspectionVersion;
        // Pairs each control with its current trimmed list; used both for the no-change check and
        // to restore each control's own value on undo.
        var before = controls.Select(c => (c, GetTrimmedItems(c))).ToArray();
        var dlg = new MeterBarItemsDialog(before[0].Item2, thresholds);
        var value = await dlg.ShowDialog<string?>(dialog);
        // Returns on cancel (null), on a stale inspection, or when every control already holds the
        // returned text. For example, two controls both at "10,20" with the dialog returning
        // "10,20" push no undo entry.
        if (value is null || version != _inspectionVersion || before.All(item => item.Item2 == value))
            return;

        // A null _subscribedVm gives a null resource, which the using statement accepts, so the
        // writes still run without a scope.
        using (_subscribedVm?.BeginInspectorPropertyEdit())
        {
            foreach (var control in controls)
                ApplyTrimmedItems(control, value);
            // Undo restores per-control values, which may differ across the selection; redo writes
            // the single chosen value to all of them.
            _subscribedVm?.PushPropertyUndoAction(
                () => { foreach (var item in before) ApplyTrimmedItems(item.Item1, item.Item2); },
                () => { foreach (var control in controls) ApplyTrimmedItems(control, value); });
        }
        // Regenerates the panel so every editor shows the new lists.
        RebuildInspector();
    }

    /// <summary>
    /// Creates a 50-wide numeric box whose text is evaluated as an expression on commit.
    /// valueReader, when given, supplies the value shown after the setter runs, so the box displays
    /// what the model actually stored rather than the typed result.
    /// </summary>
    private TextBox NumericBox(double value, Action<double> setter,
        Func<double>? valueReader = null, bool allowNegative = false)
    {
        var tb = new TextBox { Text = FormatInspectorNumber(value), FontSize = 12, Width = 50, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2) };
        void Commit()
        {
            // Disabled boxes never write, even if a commit is triggered by focus loss.
            if (!tb.IsEnabled)
                return;

            if (!_suppressSync
                && InspectorNumericExpressionEvaluator.TryEvaluate(tb.Text, out var parsed))
            {
                // Negative results are clamped unless allowNegative is set: "-3" becomes 0, while
                // "2*4" becomes 8.
                var v = allowNegative ? parsed : Math.Max(0, parsed);
                setter(v);
                // If the setter adjusted the value, valueReader returns the adjusted one;
                // otherwise the evaluated value is formatted back.
                tb.Text = FormatInspectorNumber(valueReader?.Invoke() ?? v);
                ClearNumericValidationError(tb);
            }
            else if (!_suppressSync)
            {
                // An expression that fails to evaluate leaves the model untouched and marks the
                // box with the validation message.
                SetNumericValidationError(tb, NumericExpressionValidationMessage);
            }
        }
        // Escape does not commit; trackFocusLifecycle is passed as true.
        AttachInspectorCommit(tb, new()
        {
            Commit = Commit,
            CommitOnEscape = false,
        }, trackFocusLifecycle: true);
        return tb;
    }

    /// <summary>
    /// Wraps a commit action so it runs only after the user actually typed or pressed Enter, and
    /// only while the inspection that built the box is current. Text set during a _suppressSync
    /// sync does not count as an edit.
    /// </summary>
    private Action CreateEditedCommit(TextBox textBox, Action commit)
    {
        var edited = false;
        var version = _inspectionVersion;
        textBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && !_suppressSync)
                edited = true;
        };
        textBox.KeyDown += (_, e) =>
        {
            // Enter marks the box edited even when the text is unchanged, so pressing Enter always
            // re-runs the commit.
            if (e.Key == Key.Enter)
                edited = true;
        };
        return () =>
        {
            // Text edits made while _suppressSync is set never mark the box edited, so those syncs
            // never reach the wrapped commit.
            if (!edited || version != _inspectionVersion)
                return;
            // Cleared before the call so a nested invocation made while commit runs returns early;
            // the finally clears it again even if commit throws.
            edited = false;
            try
            {
                commit();
            }
            finally
            {
                edited = false;
            }
        };
    }

    /// <summary>
    /// Single-control lock toggle with no undo entry. The state is captured when attached, so every
    /// left press writes the opposite of that captured state, not of the live value.
    /// </summary>
    private static void AttachLockToggle(Border hitArea, bool locked, Action<bool> setter)
    {
        hitArea.PointerPressed += (_, args) =>
        {
            if (args.GetCurrentPoint(hitArea).Properties.IsLeftButtonPressed)
            {
                setter(!locked);
                args.Handled = true;
            }
        };
    }

    /// <summary>
    /// Multi-selection lock toggle. Every control receives !allLocked, so a mixed selection
    /// (allLocked false) becomes fully locked on the first press.
    /// </summary>
    private void AttachSelectionLockToggle(
        Border hitArea,
        IReadOnlyList<DesignerControlViewModel> controls,
        bool allLocked,
        Func<DesignerControlViewModel, bool> currentGetter,
        Action<DesignerControlViewModel, bool> setter)
    {
        hitArea.PointerPressed += (_, args) =>
        {
            if (!args.GetCurrentPoint(hitArea).Properties.IsLeftButtonPressed)
                return;

            using (_subscribedVm?.BeginInspectorPropertyEdit())
            {
                var newValue = !allLocked;
                // Each control's own value is read at press time, so undo restores a mixed
                // selection exactly.
                var oldValues = controls.Select(c => (c, currentGetter(c))).ToArray();
                foreach (var control in controls)
                    setter(control, newValue);
                _subscribedVm?.PushPropertyUndoAction(
                    () =>
                    {
                        foreach (var (control, oldValue) in oldValues)
                            setter(control, oldValue);
                    },
                    () =>
                    {
                        foreach (var control in controls)
                            setter(control, newValue);
                    });
                // Marks the press handled so it does not continue routing to elements further up.
                args.Handled = true;
            }
        };
    }

    /// <summary>
    /// Opens a code-built dialog for assigning sibling controls to the splitter. Choices go only
    /// into workingEntries; the splitter changes only when Apply is pressed and the inspection is
    /// unchanged, and Cancel discards everything.
    /// </summary>
    private async void EditSplitterManagedControls(DesignerControlViewModel splitter)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;
        var version = _inspectionVersion;
        // oldEntries is kept untouched so Apply can pass both the previous and the edited
        // assignments.
        var oldEntries = GetRetainedSplitterManagedControls(splitter);
        // A separate list copy, so clearing or auto-assigning never alters oldEntries.
        var workingEntries = oldEntries.ToList();
        var eligibleControls = GetSplitterAssignableControls(splitter);
        var optionLabels = CreateSplitterAssignmentOptionLabels();
        var summaryBlock = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var searchBox = new TextBox
        {
            Watermark = "Search controls",
            FontSize = 12,
        };
        var listPanel = new StackPanel { Spacing = 0 };

        // Shows how many entries are assigned against how many controls are eligible.
        void UpdateSummary()
            => summaryBlock.Text = FormatSplitterManagedControlsStatus(
                workingEntries.Count,
                eligibleControls.Count);

        // Rebuilds the rows of assignment combo boxes from scratch; it is called on every search
        // keystroke and after Auto Assign or Clear. Because choices live in workingEntries,
        // rebuilding loses none of them.
        void RebuildCheckboxes()
        {
            listPanel.Children.Clear();

            // Distinguishes a container with no eligible controls from a filter that matches
            // nothing.
            if (eligibleControls.Count == 0)
            {
                listPanel.Children.Add(new TextBlock
                {
                    Text = "No eligible controls in the same container.",
                    FontSize = 12,
                    Opacity = 0.75,
                });
                return;
            }

            // Case-insensitive substring match on the control name; an empty or whitespace filter
            // shows every eligible control.
            var filter = searchBox.Text?.Trim() ?? "";
            var visibleControls = string.IsNullOrWhiteSpace(filter)
                ? eligibleControls
                : eligibleControls
                    .Where(control => control.Name.Contains(
                        filter,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();

            if (visibleControls.Count == 0)
            {
                listPanel.Children.Add(new TextBlock
                {
                    Text = "No matching controls.",
                    FontSize = 12,
                    Opacity = 0.75,
                });
                return;
            }

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("190,*"),
                Margin = new Thickness(0, 0, 0, 4),
            };
            header.Children.Add(new TextBlock
            {
                Text = "Control",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.75,
                [Grid.ColumnProperty] = 0,
            });
            header.Children.Add(new TextBlock
            {
                Text = "Assignment",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.75,
                [Grid.ColumnProperty] = 1,
            });
            listPanel.Children.Add(header);

            foreach (var candidate in visibleControls)
            {
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("190,*"),
                    Margin = new Thickness(0, 2),
                    MinHeight = ReadOnlyRowMinHeight,
                };
                row.Children.Add(new TextBlock
                {
                    Text = candidate.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    [Grid.ColumnProperty] = 0,
                });

                // Each row's combo starts at the option currently recorded for that control in
                // workingEntries.
                var comboBox = new ComboBox
                {
                    ItemsSource = optionLabels,
                    SelectedItem = GetSplitterManagedOptionLabel(
                        splitter,
                        workingEntries,
                        candidate.Name),
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    [Grid.ColumnProperty] = 1,
                };
                comboBox.SelectionChanged += (_, _) =>
                {
                    // Ignores selection changes that leave no string selected.
                    if (comboBox.SelectedItem is not string selected)
                        return;
                    SetSplitterManagedControlOption(
                        splitter,
                        workingEntries,
                        candidate.Name,
                        selected);
                    UpdateSummary();
                };
                row.Children.Add(comboBox);
                listPanel.Children.Add(row);
            }
        }

        searchBox.TextChanged += (_, _) => RebuildCheckboxes();

        var autoAssignButton = new Button
        {
            Content = "Auto Assign",
            FontSize = 12,
        };
        // Auto Assign replaces all current entries rather than merging with them.
        autoAssignButton.Click += (_, _) =>
        {
            workingEntries.Clear();
            workingEntries.AddRange(
                CreateAutoAssignedSplitterManagedControls(splitter));
            UpdateSummary();
            RebuildCheckboxes();
        };

        var clearButton = new Button { Content = "Clear", FontSize = 12 };
        clearButton.Click += (_, _) =>
        {
            workingEntries.Clear();
            UpdateSummary();
            RebuildCheckboxes();
        };

        var editor = new StackPanel { Spacing = 10 };
        editor.Children.Add(summaryBlock);
        editor.Children.Add(searchBox);
        editor.Children.Add(listPanel);

        var dialog = new Window
        {
            Title = "Selection Assignment",
            Width = 460,
            Height = 420,
            Content = editor,
        };

        var applyButton = new Button { Content = "Apply", FontSize = 12, IsDefault = true };
        applyButton.Click += (_, _) =>
        {
            // A stale inspection skips applying, but the dialog still closes.
            if (version == _inspectionVersion)
            {
                using (_subscribedVm?.BeginInspectorPropertyEdit())
                    ApplySplitterManagedControls(splitter, oldEntries, workingEntries);
            }
            dialog.Close(true);
        };

        var cancelButton = new Button { Content = "Cancel", FontSize = 12, IsCancel = true };
        cancelButton.Click += (_, _) => dialog.Close(false);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttonRow.Children.Add(autoAssignButton);
        buttonRow.Children.Add(clearButton);
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(applyButton);
        editor.Children.Add(buttonRow);

        // Populates the summary and rows once before the modal is shown.
        UpdateSummary();
        RebuildCheckboxes();
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// A 200-wide text box that commits its raw text, with null treated as an empty string and no
    /// evaluation or validation here.
    /// </summary>
    private TextBox ExpressionTextBox(string text, Action<string> commit)
    {
        var tb = new TextBox
        {
            Text = text,
            FontSize = 12,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2),
        };
        AttachInspectorCommit(tb, new()
        {
            Commit = () =>
            {
                if (!_suppressSync)
                    commit(tb.Text ?? "");
            },
            CommitOnEscape = false,
        }, trackFocusLifecycle: true);
        return tb;
    }

    /// <summary>
    /// Appends one column: with ColumnCount 2 the new header "" and alignment 0 go to index 2 and
    /// the count becomes 3. The forward path does not rebuild the inspector; undo and redo reset
    /// all three properties and then rebuild.
    /// </summary>
    private void AddListBoxColumn(DesignerControlViewModel control)
    {
        using (_subscribedVm?.BeginInspectorPropertyEdit())
        {
            var oldHeaders = control.InitialColumns;
            var oldAlignments = control.ColumnTextAlignments;
            var oldCount = control.ColumnCount;
            var nextCount = oldCount + 1;
            var nextHeaders = SetListBoxColumnHeader(oldHeaders, nextCount, oldCount, "");
            var nextAlignments = SetListBoxColumnTextAlignment(oldAlignments, nextCount, oldCount, 0);
            control.InitialColumns = nextHeaders;
            control.ColumnTextAlignments = nextAlignments;
            control.ColumnCount = nextCount;
            _subscribedVm?.PushPropertyUndoAction(
                () =>
                {
                    control.InitialColumns = oldHeaders;
                    control.ColumnTextAlignments = oldAlignments;
                    control.ColumnCount = oldCount;
                    RebuildInspector();
                },
                () =>
                {
                    control.InitialColumns = nextHeaders;
                    control.ColumnTextAlignments = nextAlignments;
                    control.ColumnCount = nextCount;
                    RebuildInspector();
                });
        }
    }

    /// <summary>
    /// Header editor for one column; column indexes the cells read for the current ColumnCount, so
    /// it must lie below that count.
    /// </summary>
    private TextBox ListBoxColumnHeaderTextBox(DesignerControlViewModel control, int column)
    {
        var textBox = new TextBox
        {
            Text = ReadListBoxColumnHeaderCells(control.InitialColumns, control.ColumnCount)[column],
            FontSize = 12,
            Padding = new Thickness(4, 2),
        };
        void Commit()
        {
            using (_subscribedVm?.BeginInspectorPropertyEdit())
            {
                // Checked inside the edit scope, so a suppressed commit opens and closes an empty
                // scope.
                if (_suppressSync)
                    return;
                var old = control.InitialColumns;
                var next = SetListBoxColumnHeader(
                    old,
                    control.ColumnCount,
                    column,
                    textBox.Text ?? "");
                control.InitialColumns = next;

                // An undo entry is pushed only when the header value actually changed, so
                // committing unchanged text adds no history.
                if (old != next)
                    _subscribedVm?.PushPropertyUndoAction(
                        () =>
                        {
                            control.InitialColumns = old;
                            RebuildInspector();
                        },
                        () =>
                        {
                            control.InitialColumns = next;
                            RebuildInspector();
                        });
            }
        }
        AttachInspectorCommit(textBox, new()
        {
            Commit = Commit,
            CommitOnEscape = false,
        }, trackFocusLifecycle: true);
        return textBox;
    }


    /// <summary>
    /// Alignment picker for one column; the current alignment is read for that index and shown via
    /// its formatted label.
    /// </summary>
    private ComboBox ListBoxColumnAlignmentComboBox(
        DesignerControlViewModel control,
        int column)
    {
        var currentAlignment = ReadListBoxColumnTextAlignment(
            control.ColumnTextAlignments,
            control.ColumnCount,
            column);
        var comboBox = new ComboBox
        {
            ItemsSource = ListBoxTextAlignmentOptions,
            SelectedItem = FormatTextAlignment(currentAlignment),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        comboBox.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes made while syncing and any selection that is not a string
            // option.
            if (_suppressSync
                || comboBox.SelectedItem is not string option)
                return;

            var old = control.ColumnTextAlignments;
            var alignment = ParseTextAlignment(option);
            var next = SetListBoxColumnTextAlignment(
                old,
                control.ColumnCount,
                column,
                alignment);
            control.ColumnTextAlignments = next;

            // As with headers, history is recorded only when the serialized alignments differ.
            if (old != next)
                _subscribedVm?.PushPropertyUndoAction(
                    () =>
                    {
                        control.ColumnTextAlignments = old;
                        RebuildInspector();
                    },
                    () =>
                    {
                        control.ColumnTextAlignments = next;
                        RebuildInspector();
                    });
        };
        return comboBox;
    }

    /// <summary>
    /// Removes one column from both the header and alignment lists; column must lie within
    /// 0..ColumnCount-1. With three columns, removing index 1 leaves two, and the former column 2
    /// becomes column 1.
    /// </summary>
    private void RemoveListBoxColumn(DesignerControlViewModel control, int column)
    {
        using (_subscribedVm?.BeginInspectorPropertyEdit())
        {
            var oldHeaders = control.InitialColumns;
            var oldAlignments = control.ColumnTextAlignments;
            var oldCount = control.ColumnCount;
            var entries = ReadListBoxColumnHeaderCells(oldHeaders, oldCount);
            var alignments = ReadListBoxColumnTextAlignments(oldAlignments, oldCount);
            entries.RemoveAt(column);
            alignments.RemoveAt(column);
            var nextCount = oldCount - 1;
            // anyHeader is passed as true when serializing the reduced header list.
            var nextHeaders = SerializeListBoxColumnHeaders(entries, anyHeader: true);
            var nextAlignments = SerializeListBoxColumnTextAlignments(alignments);
            control.InitialColumns = nextHeaders;
            control.ColumnTextAlignments = nextAlignments;
            control.ColumnCount = nextCount;
            _subscribedVm?.PushPropertyUndoAction(
                () =>
                {
                    control.InitialColumns = oldHeaders;
                    control.ColumnTextAlignments = oldAlignments;
                    control.ColumnCount = oldCount;
                    RebuildInspector();
                },
                () =>
                {
                    control.InitialColumns = nextHeaders;
                    control.ColumnTextAlignments = nextAlignments;
                    control.ColumnCount = nextCount;
                    RebuildInspector();
                });
        }
    }

    /// <summary>
    /// Adds a Rows section with one text box and delete button per row plus an add button. Rows are
    /// parsed once into a list that the handlers share; the property stores them joined with "\n",
    /// or "" when empty.
    /// </summary>
    private void EditControlRowsAsText(DesignerControlViewModel control)
    {
        var panel = new StackPanel { Spacing = 8 };
        var rows = ParseControlRows(control.InitialRows);
        var rowsPanel = new StackPanel { Spacing = 2 };
        // Gives the rows panel a fixed focus-scope key.
        InspectorFocusScope.SetKey(rowsPanel, "control-rows-rows");
        void Rebuild()
        {
            rowsPanel.Children.Clear();
            for (var i = 0; i < rows.Count; i++)
            {
                // Copies the loop variable so each handler keeps its own row index.
                var index = i;
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var tb = new TextBox { Text = rows[index], FontSize = 12, Padding = new Thickness(4, 2), [Grid.ColumnProperty] = 0 };
                var deleteButton = InspectorVisualContract.CreateCollectionDeleteButton("Delete this row.");
                Grid.SetColumn(deleteButton, 1);
                deleteButton.Click += (_, _) =>
                {
                    using (_subscribedVm?.BeginInspectorPropertyEdit())
                    {
                        var oldRows = control.InitialRows;
                        var oldIdx = control.SelectedRowIndex;
                        rows.RemoveAt(index);
                        control.InitialRows = rows.Count > 0 ? string.Join("\n", rows) : "";
                        // After a removal the selected row index is clamped to the new count.
                        ClampSelectedRowIndex(control, rows.Count);
                        _subscribedVm?.PushPropertyUndoAction(() =>
                        {
                            control.InitialRows = oldRows;
                            control.SelectedRowIndex = oldIdx;
                            RebuildInspector();
                        }, Redo);
                        RebuildInspector();
                    }
                };
                InspectorVisualContract.AttachCollectionTextCommitHandlers(tb, () =>
                {
                    using (_subscribedVm?.BeginInspectorPropertyEdit())
                    {
                        // Text commits update the row and re-serialize, without pushing an undo
                        // entry here.
                        rows[index] = tb.Text ?? "";
                        control.InitialRows = rows.Count > 0 ? string.Join("\n", rows) : "";
                        ClampSelectedRowIndex(control, rows.Count);
                        RebuildInspector();
                    }
                });
                row.Children.Add(tb);
                row.Children.Add(deleteButton);
                rowsPanel.Children.Add(row);
            }
        }

        void Redo()
        {
            control.InitialRows = rows.Count > 0 ? string.Join("\n", rows) : "";
            ClampSelectedRowIndex(control, rows.Count);
            RebuildInspector();
        }

        Rebuild();
        panel.Children.Add(rowsPanel);

        var addBtn = new Button { Content = "+ Add Row", FontSize = 11, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        addBtn.Click += (_, _) =>
        {
            using (_subscribedVm?.BeginInspectorPropertyEdit())
            {
                var oldRows = control.InitialRows;
                var oldIdx = control.SelectedRowIndex;
                // The new row is labelled with the count before adding: with three rows it adds
                // "Item 3".
                rows.Add($"Item {rows.Count}");
                control.InitialRows = string.Join("\n", rows);
                ClampSelectedRowIndex(control, rows.Count);
                _subscribedVm?.PushPropertyUndoAction(() =>
                {
                    control.InitialRows = oldRows;
                    control.SelectedRowIndex = oldIdx;
                    RebuildInspector();
                }, () =>
                {
                    control.InitialRows = string.Join("\n", rows);
                    ClampSelectedRowIndex(control, rows.Count);
                    RebuildInspector();
                });
                RebuildInspector();
            }
        };
        panel.Children.Add(addBtn);
        // Places the panel into RowsTarget under the section key "control-rows" with a "Rows"
        // header.
        InspectorVisualContract.AppendPanelToSection(
            RowsTarget,
            "control-rows",
            "Rows",
            panel,
            horizontalAlignment: HorizontalAlignment.Left,
            headerContent: InspectorVisualContract.CreateHeader("Rows"));
    }
}
