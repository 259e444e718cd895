/*
 * Keeps the ordered segments of a segmented button together with its selection mode,
 * empty-selection rule and width setting, and enforces the selection rules after every edit. Each
 * public mutator wraps its work in Change, which snapshots the state, runs the edit and normalizes
 * selection. Change then raises Revision and invokes the Changed callback only if something really
 * differs. Rows are immutable records replaced through with-expressions, and each carries an Id
 * from a counter, so a segment keeps its identity across moves and caption edits. Argument
 * validation runs before any row is touched.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

public sealed class SegmentedButtonModel
{
    public const int MaximumRows = 128;
    private readonly List<SegmentedButtonRow> _rows = [];
    /// <summary>
    /// Pre-incremented on insert, so the first Id is 1. It is never decremented or reset, so Ids
    /// are not reused after a removal or Clear.
    /// </summary>
    private long _nextId;
    public IReadOnlyList<SegmentedButtonRow> Rows => _rows;
    public bool Multiple { get; private set; }
    public bool AllowEmptySelection { get; private set; }
    public bool EqualSegmentWidths { get; private set; } = true;
    public long Revision { get; private set; } = 1;
    /// <summary>
    /// Receives true when the set of selected Ids changed, and false when only captions, order,
    /// icons, flags or settings changed.
    /// </summary>
    public Action<bool>? Changed { get; set; }
    public int[] SelectedIndexes =>
        _rows.Select((row, i) => (row, i)).Where(x => x.row.Selected).Select(x => x.i).ToArray();

    /// <summary>
    /// Copies the settings, the Id counter, Revision and the row references, but not Changed, so
    /// the clone starts with no subscriber. Sharing the rows is harmless because edits replace
    /// records in the list instead of altering them.
    /// </summary>
    public SegmentedButtonModel Clone()
    {
        var clone = new SegmentedButtonModel
        {
            _nextId = _nextId,
            Multiple = Multiple,
            AllowEmptySelection = AllowEmptySelection,
            EqualSegmentWidths = EqualSegmentWidths,
            Revision = Revision
        };
        clone._rows.AddRange(_rows);
        return clone;
    }

    /// <summary>
    /// With three rows, normal lookups accept 0 to 2, and insertion also accepts 3 so that a
    /// segment can be appended.
    /// </summary>
    public int Index(long index, bool insertion = false)
    {
        if (index < 0 || index >= _rows.Count + (insertion ? 1 : 0))
            throw Error("The segment index is out of range.");
        return (int)index;
    }

    public void Insert(long index, string text) => Change(() =>
    {
        var i = Index(index, true);
        if (_rows.Count >= MaximumRows)
            throw Error($"A SegmentedButton supports at most {MaximumRows} segments.");
        ValidateText(text);
        ValidateTextBudget(text, -1);
        _rows.Insert(i, new SegmentedButtonRow(++_nextId, text, 0, true, false));
    });

    public void Remove(long index) => Change(() => _rows.RemoveAt(Index(index)));
    public void Clear() => Change(_rows.Clear);

    /// <summary>
    /// Both indexes are checked against the current count before anything is removed, so a bad
    /// target throws with the row still in place. For example, Move(0, 2) on A, B, C gives B, C, A.
    /// </summary>
    public void Move(long from, long to) => Change(() =>
    {
        var a = Index(from);
        var b = Index(to);
        var row = _rows[a];
        _rows.RemoveAt(a);
        _rows.Insert(b, row);
    });

    public void SetText(long index, string text) => Change(() =>
    {
        var i = Index(index);
        ValidateText(text);
        ValidateTextBudget(text, i);
        _rows[i] = _rows[i] with { Text = text };
    });

    /// <summary>
    /// A symbol of zero keeps the existing icon; any other valid symbol removes it.
    /// </summary>
    public void SetSymbol(long index, long symbol) => Change(() =>
    {
        var i = Index(index);
        if (symbol < 0 || symbol > int.MaxValue || !SystemSymbolRegistry.TryGetDefinition((int)symbol, out _))
            throw Error("The system symbol is invalid.");
        _rows[i] = _rows[i] with
        {
            Symbol = (int)symbol,
            Icon = symbol == 0 ? _rows[i].Icon : null
        };
    });

    public void SetIcon(long index, TelsarenInstance? icon) => Change(() =>
    {
        var i = Index(index);
        _rows[i] = _rows[i] with
        {
            Icon = icon,
            Symbol = icon is null ? _rows[i].Symbol : 0
        };
    });

    /// <summary>
    /// Disabling a row drops its selection. If empty selection is forbidden, Change then selects
    /// the first enabled row instead.
    /// </summary>
    public void SetEnabled(long index, bool enabled) => Change(() =>
    {
        var i = Index(index);
        _rows[i] = _rows[i] with { Enabled = enabled, Selected = enabled && _rows[i].Selected };
    });

    /// <summary>
    /// Switching to Single trims the selection to the first selected row, so selected rows 1 and 3
    /// become just 1.
    /// </summary>
    public void SetMultiple(long mode) => Change(() =>
    {
        if (mode is not 0 and not 1)
            throw Error("SelectionMode must be Single or Multiple.");
        Multiple = mode == 1;
    });

    public void SetAllowEmpty(bool value) => Change(() => AllowEmptySelection = value);
    public void SetEqualWidths(bool value) => Change(() => EqualSegmentWidths = value);

    public int SingleIndex
    {
        get
        {
            RequireSingle();
            return Array.FindIndex(_rows.ToArray(), row => row.Selected);
        }
    }

    /// <summary>
    /// Clearing is allowed when no row is enabled, since no row could be selected anyway. Any other
    /// index goes through SetSelected, which validates it.
    /// </summary>
    public void SelectSingle(long index)
    {
        RequireSingle();
        if (index == -1)
        {
            if (!AllowEmptySelection && _rows.Any(r => r.Enabled))
                throw Error("AllowEmptySelection is False.");
            Change(() =>
            {
                for (var i = 0; i < _rows.Count; i++)
                    _rows[i] = _rows[i] with { Selected = false };
            });
            return;
        }
        SetSelected(index, true);
    }

    public void SetSelected(long index, bool selected)
    {
        var i = Index(index);
        if (selected && !_rows[i].Enabled)
            throw Error("A disabled segment cannot be selected.");
        // Refuses to deselect the last selected row when empty selection is forbidden.
        if (!selected && _rows[i].Selected && !AllowEmptySelection)
        {
            if (_rows.Count(r => r.Selected) == 1) throw Error("AllowEmptySelection is False.");
        }
        Change(() =>
        {
            if (selected && !Multiple)
                for (var j = 0; j < _rows.Count; j++) _rows[j] = _rows[j] with { Selected = false };
            _rows[i] = _rows[i] with { Selected = selected };
        });
    }

    /// <summary>
    /// Clicking the only selected row does nothing when empty selection is forbidden. Otherwise,
    /// Multiple mode toggles the row, and in Single mode an unselected row becomes the selection.
    /// For example, Activate(2) with row 0 selected leaves only row 2 selected.
    /// </summary>
    public void Activate(long index)
    {
        var i = Index(index);
        if (_rows[i].Selected && !AllowEmptySelection && SelectedIndexes.Length == 1)
            return;
        SetSelected(i, !_rows[i].Selected || (!Multiple && !AllowEmptySelection));
    }

    private void RequireSingle()
    {
        if (Multiple)
            throw Error("SelectedSegmentIndex and SelectedSegmentText require SelectionMode.Single; use SelectedSegmentIndexes and SegmentSelected in Multiple mode.");
    }

    private void Change(Action mutation)
    {
        var before = _rows.ToArray();
        var beforeMultiple = Multiple;
        var beforeAllow = AllowEmptySelection;
        var beforeWidths = EqualSegmentWidths;
        mutation();
        // In Single mode, only the first selected row in list order stays selected.
        if (!Multiple)
        {
            var found = false;
            for (var i = 0; i < _rows.Count; i++)
                if (_rows[i].Selected) { _rows[i] = _rows[i] with { Selected = !found }; found = true; }
        }
        // When nothing is selected and empty selection is forbidden, the first enabled row is
        // selected. With no enabled rows, the group stays empty.
        if (!AllowEmptySelection && !_rows.Any(r => r.Selected))
        {
            var first = _rows.FindIndex(r => r.Enabled);
            if (first >= 0) _rows[first] = _rows[first] with { Selected = true };
        }
        // Record equality compares every row field, so an edit that changes nothing raises no
        // Revision and invokes no callback.
        if (before.SequenceEqual(_rows) && beforeMultiple == Multiple &&
            beforeAllow == AllowEmptySelection && beforeWidths == EqualSegmentWidths) return;
        Revision = checked(Revision + 1);
        Changed?.Invoke(!before.Where(r => r.Selected).Select(r => r.Id).ToHashSet()
            .SetEquals(_rows.Where(r => r.Selected).Select(r => r.Id)));
    }

    private void ValidateTextBudget(string text, int replacing)
    {
        // Sums the UTF-8 byte counts of the new text and every other caption, skipping the row
        // being replaced. The replacing argument is -1 when inserting, so every existing caption
        // is counted.
        var total = System.Text.Encoding.UTF8.GetByteCount(text);
        for (var i = 0; i < _rows.Count; i++) if (i != replacing) total += System.Text.Encoding.UTF8.GetByteCount(_rows[i].Text);
        if (total > 8192) throw Error("Segment captions must use at most 8192 UTF-8 bytes in total.");
    }

    private static void ValidateText(string text)
    {
        // Length counts UTF-16 code units, a limit separate from the byte budget.
        if (text.Length > 1024) throw Error("Segment text must contain at most 1024 characters.");
    }

    private static RuntimeError Error(string message) =>
        new(message, SourceLocation.None, ErrorCategory.General);
}
