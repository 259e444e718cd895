using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.VM;

namespace Telsaren.Studio.ViewModels;

public class LocalVariableEntry : ObservableObject
{
    private const int MaxDisplayLength = 80;

    // Range-loading state. IsGroup pseudo-children show "Loading…" until a
    // real child fetch replaces them; IsRangeLoaded makes CanLoadRange false
    // so a collapsed group doesn't keep re-fetching.
    private bool _isRangeLoading;
    private bool _isRangeLoaded;
    internal const int LazyChildrenRequestCount = int.MaxValue;

    public string Name { get; }

    private string _type;
    public string Type
    {
        get => _type;
        private set => SetProperty(ref _type, value);
    }

    private string _value;
    public string Value
    {
        get => _value;
        private set => SetProperty(ref _value, value);
    }

    private string _fullValue;
    public string? FullValue
    {
        get => _fullValue;
        private set => SetProperty(ref _fullValue, value);
    }

    private bool _isString;
    public bool IsString
    {
        get => _isString;
        private set => SetProperty(ref _isString, value);
    }

    public bool IsGroup { get; }
    public bool IsComputedProperty { get; }
    /// <summary>Expression to evaluate lazily when the property node is expanded.</summary>
    public string? EvaluationExpression { get; }
    /// <summary>Canonical source expression that can be copied to Watches or Breakpoint conditions.</summary>
    public string? ExpressionPath { get; }
    /// <summary>True for a virtual group whose children are an index window over a Range /
    /// array value; CanLoadRange below tells the panel when that window is fetchable.</summary>
    public bool IsRange { get; }
    /// <summary>Non-zero identifier for a lazy DAP variables request.</summary>
    public int VariablesReference { get; }
    public int RangeStart { get; }
    public int RangeCount { get; }
    /// <summary>True while the range-window request is in flight, so the panel shows "Loading…"
    /// and can't fire a second request for the same group.</summary>
    public bool IsRangeLoading
    {
        get => _isRangeLoading;
        private set
        {
            if (SetProperty(ref _isRangeLoading, value))
            {
                OnPropertyChanged(nameof(CanLoadRange));
            }
        }
    }

    /// <summary>True once a range-window request returns; keeps the group from re-fetching the
    /// same window on every collapse/expand cycle.</summary>
    public bool IsRangeLoaded
    {
        get => _isRangeLoaded;
        private set
        {
            if (SetProperty(ref _isRangeLoaded, value))
            {
                OnPropertyChanged(nameof(CanLoadRange));
            }
        }
    }

    /// <summary>True for DAP variablesReference groups that should request children only when expanded.</summary>
    public bool IsLazy { get; }

    /// <summary>Whether the panel should offer/auto-trigger a window fetch for this group right now.
    /// Lazy DAP groups become fetchable once the tree has bound them a variablesReference and are
    /// fetched only after expansion. Virtual Range windows keep their separate RangeCount flow.</summary>
    public bool CanLoadRange
    {
        get
        {
            // A range group with RangeCount of zero never fetches, and both kinds also need a
            // bound VariablesReference. Once loaded, it stays unfetchable until a new entry
            // replaces it.
            if (((IsRange && RangeCount > 0) || IsLazy) && VariablesReference > 0 && !IsRangeLoading)
            {
                return !IsRangeLoaded;
            }

            return false;
        }
    }

    public (int Start, int Count) GetLoadRequest()
    {
        // Range groups request their own RangeStart/RangeCount window; lazy DAP groups ask for all
        // children from index 0, using int.MaxValue as the count.
        return IsRange ? (RangeStart, RangeCount) : (0, LazyChildrenRequestCount);
    }

    private bool _isEvaluatingComputedProperty;
    public bool IsEvaluatingComputedProperty
    {
        get => _isEvaluatingComputedProperty;
        private set
        {
            if (SetProperty(ref _isEvaluatingComputedProperty, value))
            {
                OnPropertyChanged(nameof(CanEvaluateComputedProperty));
            }
        }
    }

    public bool CanEvaluateComputedProperty
    {
        get => IsComputedProperty && !IsEvaluatingComputedProperty && !string.IsNullOrWhiteSpace(EvaluationExpression);
    }

    public bool CanAddWatchpoint => !IsGroup && !IsComputedProperty && !string.IsNullOrWhiteSpace(ExpressionPath);

    public bool CanAddWatch => !IsGroup && !string.IsNullOrWhiteSpace(ExpressionPath);

    public ObservableCollection<LocalVariableEntry> Children { get; }
    public bool HasChildren => Children.Count > 0;

    public LocalVariableEntry(
        string name,
        string type,
        string value,
        IEnumerable<LocalVariableEntry>? children = null,
        string? fullValue = null,
        bool isString = false,
        bool isGroup = false,
        bool isComputedProperty = false,
        string? evaluationExpression = null,
        string? expressionPath = null,
        bool isRange = false,
        int variablesReference = 0,
        int rangeStart = 0,
        int rangeCount = 0,
        bool isLazy = false)
    {
        Name = name;
        IsGroup = isGroup;
        IsComputedProperty = isComputedProperty;
        EvaluationExpression = evaluationExpression;
        ExpressionPath = expressionPath;
        IsRange = isRange;
        IsLazy = isLazy;
        VariablesReference = variablesReference;
        RangeStart = rangeStart;
        RangeCount = rangeCount;
        Children = children != null
            ? new ObservableCollection<LocalVariableEntry>(children)
            : new ObservableCollection<LocalVariableEntry>();

        // A range group starts with a placeholder child until a range fetch
        // on first expansion swaps the real rows in.
        if ((IsRange || IsLazy) && Children.Count == 0)
        {
            // Placeholder children keep HasChildren true, so the tree shows an expander before
            // anything has been fetched.
            Children.Add(CreateRangeStatusEntry("Expand to load"));
        }

        // Clear and Add on Children raise HasChildren through this handler, so the swap methods
        // below don't have to raise it themselves.
        Children.CollectionChanged += delegate(object? _, NotifyCollectionChangedEventArgs _) { OnPropertyChanged(nameof(HasChildren)); };
        _type = type;
        // Only the display value is shortened; a full string goes through the fullValue parameter,
        // which the constructor keeps as passed.
        _value = FormatDisplayValue(value, isString);
        _fullValue = fullValue;
        _isString = isString;
    }

    /// <summary>Swap this group's children for a loading placeholder while its window is
    /// fetched. Returns false (no request) when CanLoadRange is false, so callers can use
    /// the return value as their "go fetch?" gate.</summary>
    public bool BeginRangeLoad()
    {
        if (!CanLoadRange)
        {
            return false;
        }

        IsRangeLoading = true;
        Children.Clear();
        Children.Add(CreateRangeStatusEntry("Loading…"));

        return true;
    }

    /// <summary>Drop the loading placeholder and fill in the real window rows. Reusing the
    /// same Children collection (rather than replacing it) keeps existing subscriptions to
    /// this instance's CollectionChanged intact.</summary>
    public void ApplyRangeChildren(IEnumerable<LocalVariableEntry> children)
    {
        Children.Clear();
        foreach (LocalVariableEntry child in children)
        {
            Children.Add(child);
        }

        // IsRangeLoaded is set before IsRangeLoading is cleared, so CanLoadRange never reads true
        // in between and can't invite a second fetch.
        IsRangeLoaded = true;
        IsRangeLoading = false;
    }

    /// <summary>A fetch error is shown as a placeholder child rather than thrown:
    /// a failed fetch shouldn't leave the group stuck on "Loading…" forever.</summary>
    public void ApplyRangeError(string error)
    {
        Children.Clear();
        Children.Add(CreateRangeStatusEntry("Could not load: " + error));
        // IsRangeLoaded stays false here, so the group becomes fetchable again and a later
        // expansion can retry.
        IsRangeLoading = false;
    }

    private static LocalVariableEntry CreateRangeStatusEntry(string text)
    {
        // Status rows are groups with no expression path, so they never offer Watch or Watchpoint
        // actions.
        return new LocalVariableEntry(
            name: text,
            type: string.Empty,
            value: string.Empty,
            isGroup: true);
    }

    public void BeginComputedPropertyEvaluation()
    {
        IsEvaluatingComputedProperty = true;
        // The computed property shows "<evaluating>" while CanEvaluateComputedProperty is false,
        // which blocks a second evaluation of the same node.
        UpdateDisplay("Property", "<evaluating>", fullValue: null, isString: false);
        Children.Clear();
    }

    public void ApplyComputedPropertyEvaluation(LocalVariableEntry result)
    {
        IsEvaluatingComputedProperty = false;
        // Only the type, value and children of the result are copied; Name, ExpressionPath and the
        // other flags of this node stay as they were.
        UpdateDisplay(result.Type, result.Value, result.FullValue, result.IsString);
        Children.Clear();

        foreach (var child in result.Children)
        {
            Children.Add(child);
        }
    }

    public void ApplyComputedPropertyEvaluationError(string error)
    {
        IsEvaluatingComputedProperty = false;
        UpdateDisplay("Property", $"<error: {error}>", fullValue: null, isString: false);
        Children.Clear();
    }

    private void UpdateDisplay(string type, string value, string? fullValue, bool isString)
    {
        Type = type;
        FullValue = fullValue;
        IsString = isString;
        // Value is set last so the display is shortened using the new IsString flag.
        Value = FormatDisplayValue(value, isString);
    }

    private static string FormatDisplayValue(string value, bool isString)
    {
        if (isString)
        {
            // A multi-line string is cut at its first line break even when it is shorter than
            // MaxDisplayLength. For example, "ab\ncd" shows as "ab...".
            var firstLineBreak = value.IndexOfAny(['\r', '\n']);
            if (firstLineBreak >= 0)
            {
                return value[..firstLineBreak] + "...";
            }

            // A single-line string of 100 characters shows its first 80 characters followed by
            // "...", 83 in all.
            if (value.Length > MaxDisplayLength)
            {
                return value[..MaxDisplayLength] + "...";
            }
        }

        return value;
    }
}
