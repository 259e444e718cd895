using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The splitter's managed controls as the inspector edits them: which controls of the splitter's
/// container it moves or resizes, on which side and how.
/// </summary>
public partial class ControlInspectorView
{
    private const string SplitterUnmanagedOption = "Not managed";

    private static readonly (string Label, string Side, string Behaviour)[] SplitterManagedOptions =
    [
        ("Before, resize", SplitterManagedControlEntry.BeforeSide, SplitterManagedControlEntry.ResizeBehaviour),
        ("Before, move only", SplitterManagedControlEntry.BeforeSide, SplitterManagedControlEntry.MoveOnlyBehaviour),
        ("After, resize", SplitterManagedControlEntry.AfterSide, SplitterManagedControlEntry.ResizeBehaviour),
        ("After, move only", SplitterManagedControlEntry.AfterSide, SplitterManagedControlEntry.MoveOnlyBehaviour),
    ];

    /// <summary>The Selection Assignment row: how many controls are assigned, and the button that edits them.</summary>
    internal void AddSplitterManagedControlsSection(DesignerControlViewModel splitter)
    {
        var status = new TextBlock
        {
            Text = FormatSplitterManagedControlsStatus(
                GetRetainedSplitterManagedControls(splitter).Count,
                GetSplitterAssignableControls(splitter).Count),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var edit = new Button { Content = "Edit…", FontSize = 12 };
        edit.Click += (_, _) => EditSplitterManagedControls(splitter);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(status);
        row.Children.Add(edit);
        AddEditorRow("Managed Controls", row);
    }

    /// <summary>The controls a splitter can manage: the others of its container (same parent and tab).</summary>
    private List<DesignerControlViewModel> GetSplitterAssignableControls(DesignerControlViewModel splitter)
        => _subscribedVm?.DesignerControls
            .Where(control => !ReferenceEquals(control, splitter)
                && string.Equals(control.ParentControlName, splitter.ParentControlName, StringComparison.OrdinalIgnoreCase)
                && control.ParentTabIndex == splitter.ParentTabIndex)
            .ToList() ?? [];

    /// <summary>The splitter's entries that still name an assignable control, one per name.</summary>
    private List<SplitterManagedControlEntry> GetRetainedSplitterManagedControls(DesignerControlViewModel splitter)
    {
        var names = GetSplitterAssignableControls(splitter)
            .Select(control => control.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return splitter.SplitterManagedControls
            .Where(entry => names.Contains(entry.ControlName))
            .DistinctBy(entry => entry.ControlName, StringComparer.OrdinalIgnoreCase)
            .Select(entry => entry with
            {
                Side = SplitterManagedControlEntry.NormaliseSide(entry.Side),
                Behaviour = SplitterManagedControlEntry.NormaliseBehaviour(entry.Behaviour),
            })
            .ToList();
    }

    private static string[] CreateSplitterAssignmentOptionLabels()
        => [SplitterUnmanagedOption, .. SplitterManagedOptions.Select(option => option.Label)];

    private static string FormatSplitterManagedControlsStatus(int assignedCount, int eligibleCount)
        => eligibleCount == 0
            ? "No eligible controls"
            : $"{assignedCount} of {eligibleCount} controls assigned";

    /// <summary>The option a control shows: its entry's side and behaviour, or Not managed.</summary>
    private static string GetSplitterManagedOptionLabel(
        DesignerControlViewModel splitter,
        IReadOnlyList<SplitterManagedControlEntry> entries,
        string controlName)
    {
        var entry = entries.FirstOrDefault(candidate =>
            string.Equals(candidate.ControlName, controlName, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return SplitterUnmanagedOption;
        var side = SplitterManagedControlEntry.NormaliseSide(entry.Side);
        var behaviour = SplitterManagedControlEntry.NormaliseBehaviour(entry.Behaviour);
        return SplitterManagedOptions.First(option => option.Side == side && option.Behaviour == behaviour).Label;
    }

    /// <summary>Replaces the control's entry with the chosen option; Not managed removes it.</summary>
    private static void SetSplitterManagedControlOption(
        DesignerControlViewModel splitter,
        List<SplitterManagedControlEntry> entries,
        string controlName,
        string option)
    {
        var index = entries.FindIndex(entry =>
            string.Equals(entry.ControlName, controlName, StringComparison.OrdinalIgnoreCase));
        var chosen = SplitterManagedOptions.FirstOrDefault(candidate => candidate.Label == option);
        if (chosen.Label is null)
        {
            if (index >= 0)
                entries.RemoveAt(index);
            return;
        }
        var entry = new SplitterManagedControlEntry(controlName, chosen.Side, chosen.Behaviour);
        if (index >= 0)
            entries[index] = entry;
        else
            entries.Add(entry);
    }

    /// <summary>
    /// Every assignable control, on the side of the splitter its centre lies: left or right of a
    /// vertical splitter, above or below a horizontal one; each is resized.
    /// </summary>
    private List<SplitterManagedControlEntry> CreateAutoAssignedSplitterManagedControls(DesignerControlViewModel splitter)
    {
        var horizontal = string.Equals(splitter.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase);
        var splitterCentre = horizontal ? splitter.Y + splitter.Height / 2 : splitter.X + splitter.Width / 2;
        return GetSplitterAssignableControls(splitter)
            .Select(control =>
            {
                var centre = horizontal ? control.Y + control.Height / 2 : control.X + control.Width / 2;
                return new SplitterManagedControlEntry(
                    control.Name,
                    centre < splitterCentre ? SplitterManagedControlEntry.BeforeSide : SplitterManagedControlEntry.AfterSide,
                    SplitterManagedControlEntry.ResizeBehaviour);
            })
            .ToList();
    }

    /// <summary>Writes the edited entries to the splitter as one undo step; an unchanged list pushes none.</summary>
    private void ApplySplitterManagedControls(
        DesignerControlViewModel splitter,
        IReadOnlyList<SplitterManagedControlEntry> oldEntries,
        IReadOnlyList<SplitterManagedControlEntry> newEntries)
    {
        var before = splitter.SplitterManagedControls;
        var after = newEntries.ToList();
        if (oldEntries.SequenceEqual(after) && before.SequenceEqual(after))
            return;
        splitter.SplitterManagedControls = after;
        _subscribedVm?.PushPropertyUndoAction(
            () =>
            {
                splitter.SplitterManagedControls = before;
                RebuildInspector();
            },
            () =>
            {
                splitter.SplitterManagedControls = after;
                RebuildInspector();
            });
        RebuildInspector();
    }
}
