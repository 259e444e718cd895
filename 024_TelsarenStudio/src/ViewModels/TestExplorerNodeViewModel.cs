/*
 * A Test Explorer tree node that keeps a test's last status, duration and running and stale flags,
 * and derives its glyph, status text and duration text from them. ApplyResult writes a finished
 * result into these fields, and MarkStale flags an existing result as out of date. Changes to
 * Status, IsStale or IsRunningTest also raise change notifications for the derived glyph and text
 * properties, so bindings refresh. Nodes nest through Children.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Testing;

namespace Telsaren.Studio.ViewModels;

public sealed record TestGlyphInfo(TestResultStatus Status, bool IsStale, bool IsRunning);

public partial class TestExplorerNodeViewModel : ObservableObject
{
    public TestExplorerNodeViewModel(TestExplorerNodeKind kind, string name, string qualifiedName, string projectId, TestDescriptor? descriptor = null)
    {
        Kind = kind;
        Name = name;
        QualifiedName = qualifiedName;
        ProjectId = projectId;
        Descriptor = descriptor;
    }

    public TestExplorerNodeKind Kind { get; }
    public string Name { get; }
    public string QualifiedName { get; }
    public string ProjectId { get; }
    public TestDescriptor? Descriptor { get; }
    public string? StableId => Descriptor?.StableId;
    public ObservableCollection<TestExplorerNodeViewModel> Children { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusGlyph))] [NotifyPropertyChangedFor(nameof(StatusText))] [NotifyPropertyChangedFor(nameof(IsPassedGlyph))] [NotifyPropertyChangedFor(nameof(IsFailedGlyph))] private TestResultStatus _status = TestResultStatus.NotRun;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DurationText))] private TimeSpan _duration;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusGlyph))] [NotifyPropertyChangedFor(nameof(StatusText))] [NotifyPropertyChangedFor(nameof(IsPassedGlyph))] [NotifyPropertyChangedFor(nameof(IsFailedGlyph))] private bool _isStale;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusGlyph))] [NotifyPropertyChangedFor(nameof(StatusText))] [NotifyPropertyChangedFor(nameof(IsPassedGlyph))] [NotifyPropertyChangedFor(nameof(IsFailedGlyph))] private bool _isRunningTest;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private TestResult? _result;

    /// <summary>
    /// Only method nodes with a positive duration show text: 250.4 ms reads "250 ms" and 1500 ms
    /// reads "1.50 s". Every other case reads empty.
    /// </summary>
    public string DurationText => Kind == TestExplorerNodeKind.Method && Duration > TimeSpan.Zero
        ? Duration.TotalMilliseconds < 1000
            ? $"{Duration.TotalMilliseconds:0} ms"
            : $"{Duration.TotalSeconds:0.00} s"
        : "";

    /// <summary>
    /// Running takes precedence over stale, and stale over the recorded status. Project nodes
    /// never show a glyph.
    /// </summary>
    public string StatusGlyph => Kind == TestExplorerNodeKind.Project
        ? ""
        : IsRunningTest ? "▶" : IsStale ? "◔" : Status switch
    {
        TestResultStatus.Passed => "✓",
        TestResultStatus.Failed or TestResultStatus.TimedOut or TestResultStatus.Error => "✗",
        TestResultStatus.Skipped => "○",
        TestResultStatus.Cancelled => "■",
        _ => "◌"
    };

    /// <summary>
    /// A stale node keeps its status name, for example "Stale Failed".
    /// </summary>
    public string StatusText => IsRunningTest ? "Running" : IsStale ? $"Stale {Status}" : Status.ToString();
    public bool IsPassedGlyph => !IsRunningTest && !IsStale && Status == TestResultStatus.Passed;
    /// <summary>
    /// TimedOut and Error count as failures here, as they share the ✗ glyph.
    /// </summary>
    public bool IsFailedGlyph => !IsRunningTest && !IsStale && Status is TestResultStatus.Failed or TestResultStatus.TimedOut or TestResultStatus.Error;

    public void ApplyResult(TestResult result)
    {
        Result = result;
        // The running flag is cleared so the glyph shows the result's status instead of ▶.
        IsRunningTest = false;
        Status = result.Status;
        Duration = result.Duration;
        // A result that arrives already stale shows ◔ rather than its status glyph.
        IsStale = result.IsStale;
    }

    public void MarkStale()
    {
        // Without a result there is nothing to mark, so the node keeps its NotRun glyph.
        if (Result is null)
            return;
        IsStale = true;
        // This builds a new result with IsStale set, so Result stays in step with the IsStale
        // flag.
        Result = Result with { IsStale = true };
    }
}
