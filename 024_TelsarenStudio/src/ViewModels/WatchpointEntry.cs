/*
 * Holds one watchpoint's editable settings, which are the expected expression and the enabled
 * flag, together with the value last read when it was hit. ToSpec copies the settings into a
 * WatchpointSpec. ApplyHit records the reported value and type and sets the last-hit marker.
 * ClearHitMarker resets only that marker.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.DebugProtocol;

namespace Telsaren.Studio.ViewModels;

/// <summary>Observable configured watchpoint plus latest common read value state.</summary>
public class WatchpointEntry : ObservableObject
{
    private string _expectedExpression;
    private bool _isEnabled;
    private bool _isLastHit;
    private string _lastValue = "";
    private string _lastType = "";

    public WatchpointEntry(string id, string name, string expression, string expectedExpression,
                           bool isEnabled = true)
    {
        Id = id;
        Name = name;
        Expression = expression;
        _expectedExpression = expectedExpression;
        _isEnabled = isEnabled;
    }

    public string Id { get; }
    public string Name { get; }
    public string Expression { get; }

    public string ExpectedExpression
    {
        get => _expectedExpression;
        set => SetProperty(ref _expectedExpression, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public string LastValue
    {
        get => _lastValue;
        private set
        {
            // HasLastValue is derived from LastValue, so it is announced whenever LastValue
            // changes; an empty string means no hit has been recorded.
            if (SetProperty(ref _lastValue, value))
                OnPropertyChanged(nameof(HasLastValue));
        }
    }

    public string LastType
    {
        get => _lastType;
        private set => SetProperty(ref _lastType, value);
    }

    public bool IsLastHit
    {
        get => _isLastHit;
        private set => SetProperty(ref _isLastHit, value);
    }

    public bool HasLastValue => !string.IsNullOrEmpty(LastValue);

    public WatchpointSpec ToSpec() => new()
    {
        Id = Id,
        Name = Name,
        Expression = Expression,
        ExpectedExpression = ExpectedExpression,
        IsEnabled = IsEnabled
    };

    /// <summary>
    /// Value and type are replaced together, and IsLastHit remains true until ClearHitMarker is
    /// called.
    /// </summary>
    public void ApplyHit(WatchpointHitInfo hit)
    {
        LastValue = hit.ActualValue;
        LastType = hit.ActualType;
        IsLastHit = true;
    }

    /// <summary>
    /// LastValue and LastType are kept, so the previous reading stays visible after the marker is
    /// removed.
    /// </summary>
    public void ClearHitMarker() => IsLastHit = false;
}
