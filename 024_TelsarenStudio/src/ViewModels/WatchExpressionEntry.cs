/*
 * Holds the display state of one watch expression and raises change notifications as it moves
 * between pending, evaluated and inactive states. BeginEvaluation puts it into a pending state.
 * ApplyEvaluation then fills type, value and children from a debugger result, or shows a
 * placeholder chosen by status. The explicit value and error helpers send their input through
 * ApplyEvaluation too. CanEvaluateOnce is derived from Status and IsEvaluating, so both setters
 * also announce it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Observable user-authored expression shown once per workspace, independently of locals and channels.
/// </summary>
public class WatchExpressionEntry : ObservableObject
{
    private string? _error;
    private WatchExpressionStatus? _status;
    private bool _isEvaluating;
    private string _type = "";
    private string _value = "Not evaluated";

    public WatchExpressionEntry(string id, string expression)
    {
        Id = id;
        Expression = expression;
    }

    public string Id { get; }
    public string Expression { get; }
    public ObservableCollection<LocalVariableEntry> Children { get; } = new();

    public string Type
    {
        get => _type;
        private set => SetProperty(ref _type, value);
    }

    public string Value
    {
        get => _value;
        private set => SetProperty(ref _value, value);
    }

    public string? Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public WatchExpressionStatus? Status
    {
        get => _status;
        private set
        {
            // SetProperty returns true only on a real change, so the derived CanEvaluateOnce is
            // re-announced only when it may have changed.
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(CanEvaluateOnce));
        }
    }

    public bool IsEvaluating
    {
        get => _isEvaluating;
        private set
        {
            if (SetProperty(ref _isEvaluating, value))
                OnPropertyChanged(nameof(CanEvaluateOnce));
        }
    }

    /// <summary>
    /// True only after an evaluation came back Unsafe and no new one is pending; BeginEvaluation
    /// and MarkInactive both make it false.
    /// </summary>
    public bool CanEvaluateOnce => Status == WatchExpressionStatus.Unsafe && !IsEvaluating;

    public void BeginEvaluation()
    {
        IsEvaluating = true;
        Type = "";
        Value = "Evaluating…";
        Error = null;
        Status = null;
        // Old children are removed so a pending entry never shows the previous result's members.
        Children.Clear();
    }

    public void ApplyEvaluation(WatchExpressionEvaluation evaluation)
    {
        IsEvaluating = false;
        Status = evaluation.Status;
        Error = evaluation.Error;
        Children.Clear();
        // Both conditions are required; a Success result with a null Variable falls through to the
        // "<error>" placeholder.
        if (evaluation.Status == WatchExpressionStatus.Success && evaluation.Variable != null)
        {
            Type = evaluation.Variable.Type;
            Value = evaluation.Variable.Value;
            foreach (var child in evaluation.Variable.Children)
                Children.Add(child);
            return;
        }

        Type = "";
        // Statuses other than Unavailable and Unsafe, including Error, show "<error>", with the
        // message kept in Error.
        Value = evaluation.Status switch
        {
            WatchExpressionStatus.Unavailable => "<not in scope>",
            WatchExpressionStatus.Unsafe => "<may execute code>",
            _ => "<error>"
        };
    }

    /// <summary>
    /// Builds a Success result carrying this entry's Id so that a value obtained elsewhere clears
    /// pending state and children exactly as a debugger result would.
    /// </summary>
    public void ApplyExplicitValue(LocalVariableEntry variable) =>
        ApplyEvaluation(new WatchExpressionEvaluation
        {
            Id = Id,
            Status = WatchExpressionStatus.Success,
            Variable = variable
        });

    public void ApplyExplicitError(string error) =>
        ApplyEvaluation(new WatchExpressionEvaluation
        {
            Id = Id,
            Status = WatchExpressionStatus.Error,
            Error = error
        });

    /// <summary>
    /// Status goes to null, so CanEvaluateOnce is false until the next evaluation reports
    /// Unsafe.
    /// </summary>
    public void MarkInactive(bool isRunning)
    {
        IsEvaluating = false;
        Type = "";
        Value = isRunning ? "Running…" : "Not paused";
        Error = null;
        Status = null;
        Children.Clear();
    }
}
