/*
 * Lets the user assign personal IDE scripts to ten numbered shortcut slots. The constructor builds
 * one shared choice list that starts with an Unassigned entry. BuildRows then creates a row and
 * ComboBox per slot and preselects each slot from the normalized assignments. Picking a script
 * already held by another slot clears that other slot, so a script sits in at most one slot. Save
 * gathers normalized paths into Assignments and sets Confirmed before closing, while Cancel closes
 * with both left at their defaults.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;

namespace Telsaren.Studio.Views;

/// <summary>
/// Modal surface for Studio's IDE-global, personal script-shortcut registry.
/// </summary>
public partial class IdeScriptShortcutsDialog : Window
{
    /// <summary>
    /// Every slot's ComboBox uses this same list as its ItemsSource, so all selectors offer
    /// identical item instances.
    /// </summary>
    private readonly List<IdeScriptShortcutChoice> _choices = [];
    /// <summary>
    /// Maps slot numbers 1 to 10 to their selectors, which duplicate detection and saving both
    /// scan.
    /// </summary>
    private readonly Dictionary<int, ComboBox> _slotSelectors = [];
    /// <summary>
    /// While true, OnSelectionChanged ignores events, so selections set from code cannot start a
    /// move between slots.
    /// </summary>
    private bool _suppressSelectionChanges;

    /// <summary>
    /// Stays empty unless SaveAndClose runs, so callers should read it only when Confirmed is true.
    /// </summary>
    internal IReadOnlyDictionary<int, string> Assignments { get; private set; } =
        new Dictionary<int, string>();

    public bool Confirmed { get; private set; }

    public IdeScriptShortcutsDialog()
    {
        InitializeComponent();
    }

    /// <summary>Shows the current personal registry and its available script choices.</summary>
    internal IdeScriptShortcutsDialog(
        IReadOnlyList<IdeScriptMenuEntry> scripts,
        IReadOnlyDictionary<int, string> assignments,
        bool isMacOS)
        : this()
    {
        ArgumentNullException.ThrowIfNull(scripts);
        // Unassigned is added first, so it is the first entry in every ComboBox.
        _choices.Add(IdeScriptShortcutChoice.Unassigned);
        _choices.AddRange(scripts.Select(script => new IdeScriptShortcutChoice(script)));

        BuildRows(scripts, IdeScriptShortcutService.NormalizeAssignments(assignments), isMacOS);

        this.FindControl<Button>("SaveButton")!.Click += (_, _) => SaveAndClose();
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
    }

    private void BuildRows(
        IReadOnlyList<IdeScriptMenuEntry> scripts,
        IReadOnlyDictionary<int, string> assignments,
        bool isMacOS)
    {
        var rows = this.FindControl<StackPanel>("ShortcutRows")!;
        var availabilityText = this.FindControl<TextBlock>("AvailabilityText")!;
        // Rows are still built when no scripts exist, but each selector then offers only
        // Unassigned.
        if (scripts.Count == 0)
        {
            availabilityText.Text =
                "No personal IDE Scripts are currently available. Add saved .objoscript files to the personal IDE Scripts folder, then reopen this window.";
            availabilityText.IsVisible = true;
        }

        var previouslyAssignedCount = 0;
        // Setting the initial SelectedItem raises SelectionChanged, and without this flag two
        // slots preloaded with the same path would trigger the move logic while the rows are
        // built.
        _suppressSelectionChanges = true;
        try
        {
            for (int slot = 1;
                 slot <= 10;
                 slot++)
            {
                // A per-iteration copy is needed because the C# for variable is shared, and the
                // SelectionChanged lambda would otherwise see its final value of 11.
                int currentSlot = slot;
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("100,120,*"),
                    ColumnSpacing = 12
                };
                var label = new TextBlock
                {
                    Text = $"Shortcut {slot}",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.SemiBold
                };
                Grid.SetColumn(label, 0);
                row.Children.Add(label);

                var shortcut = new TextBlock
                {
                    Text = IdeScriptShortcutService.GetDisplayText(slot, isMacOS),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("monospace")
                };
                AutomationProperties.SetName(shortcut, $"Keyboard shortcut for script slot {slot}");
                Grid.SetColumn(shortcut, 1);
                row.Children.Add(shortcut);

                var selector = new ComboBox
                {
                    Name = $"ShortcutSlot{currentSlot}Combo",
                    ItemsSource = _choices,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MinWidth = 240
                };
                AutomationProperties.SetName(selector, $"Personal IDE Script assigned to shortcut {currentSlot}");
                selector.SelectionChanged += (_, _) => OnSelectionChanged(currentSlot, selector);

                IdeScriptShortcutChoice selected = IdeScriptShortcutChoice.Unassigned;
                // A stored path that matches no current script falls back to Unassigned and is
                // counted as stale. For example, if slot 3 points to a deleted file, the count
                // becomes 1.
                if (assignments.TryGetValue(slot, out var assignedPath))
                {
                    selected = _choices.FirstOrDefault(choice =>
                        choice.Script is not null &&
                        FilePathIdentity.AreEqual(choice.Script.FilePath, assignedPath)) ??
                        IdeScriptShortcutChoice.Unassigned;
                    if (selected.Script is null)
                    {
                        previouslyAssignedCount++;
                    }
                }

                selector.SelectedItem = selected;
                _slotSelectors[currentSlot] = selector;
                Grid.SetColumn(selector, 2);
                row.Children.Add(selector);
                rows.Children.Add(row);
            }
        }
        finally
        {
            // The flag is cleared in finally, so an exception during row building cannot leave
            // later user selections ignored.
            _suppressSelectionChanges = false;
        }

        if (previouslyAssignedCount > 0)
        {
            // With a count of 1 the suffix is empty and the text reads "assignment", and with 2 it
            // reads "assignments".
            var suffix = previouslyAssignedCount == 1 ? "" : "s";
            availabilityText.Text =
                $"{previouslyAssignedCount} previous shortcut assignment{suffix} refer to scripts that are no longer available. Saving will clear those assignments.";
            availabilityText.IsVisible = true;
        }
    }

    private void OnSelectionChanged(int slot, ComboBox selector)
    {
        // Choosing Unassigned matches the pattern and returns here, so clearing a slot never moves
        // anything.
        if (_suppressSelectionChanges ||
            selector.SelectedItem is not IdeScriptShortcutChoice { Script: { } selectedScript })
        {
            return;
        }

        // Looks for another slot that holds the same file. For example, if script A is in slot 2
        // and the user picks A in slot 5, this yields 2.
        int? duplicateSlot = _slotSelectors
            .Where(item => item.Key != slot &&
                item.Value.SelectedItem is IdeScriptShortcutChoice { Script: { } script } &&
                FilePathIdentity.AreEqual(script.FilePath, selectedScript.FilePath))
            .Select(item => (int?)item.Key)
            .FirstOrDefault();
        if (duplicateSlot is not { } movedSlot)
        {
            return;
        }

        // Clearing the old slot raises SelectionChanged again, and suppression stops that nested
        // event from running this logic.
        _suppressSelectionChanges = true;
        try
        {
            _slotSelectors[movedSlot].SelectedItem = IdeScriptShortcutChoice.Unassigned;
        }
        finally
        {
            _suppressSelectionChanges = false;
        }

        this.FindControl<TextBlock>("MessageText")!.Text =
            $"{selectedScript.DisplayName} moved from Shortcut {movedSlot} to Shortcut {slot}.";
    }

    private void SaveAndClose()
    {
        var assignments = new Dictionary<int, string>();
        // Unassigned slots and paths that fail to normalize are left out, so the stale assignments
        // reported earlier are dropped on save.
        foreach (var (slot, selector) in _slotSelectors.OrderBy(item => item.Key))
        {
            if (selector.SelectedItem is IdeScriptShortcutChoice { Script: { } script } &&
                FilePathIdentity.TryNormalize(script.FilePath, out var normalizedScriptPath))
            {
                assignments[slot] = normalizedScriptPath;
            }
        }

        Assignments = IdeScriptShortcutService.NormalizeAssignments(assignments);
        Confirmed = true;
        Close();
    }
}

/// <summary>
/// One script choice, including optional Unassigned, for an ordinary ComboBox.
/// </summary>
internal sealed class IdeScriptShortcutChoice(IdeScriptMenuEntry? script)
{
    /// <summary>
    /// A single shared instance lets the initial SelectedItem match the Unassigned item that each
    /// ComboBox lists.
    /// </summary>
    public static readonly IdeScriptShortcutChoice Unassigned = new(null);

    public IdeScriptMenuEntry? Script { get; } = script;

    /// <summary>
    /// The ComboBox shows this text for each item, and a null script shows as "Unassigned".
    /// </summary>
    public override string ToString() => Script?.DisplayName ?? "Unassigned";
}
