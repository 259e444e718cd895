/*
 * Presents one ProfileReport for display. The constructor formats the report once through
 * ProfileDisplayNames.FormatReport and keeps both the full hot-method list and a copy without
 * native methods. HotMethods chooses between the two by ShowNativeMethods, and flipping that flag
 * also raises a change notification for HotMethods. The text properties are recomputed from Report
 * on each read.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Profiler;
using Telsaren.VM;

namespace Telsaren.Studio.ViewModels;

public sealed partial class ProfileSessionViewModel : ObservableObject
{
    private readonly IReadOnlyList<ProfileMethodResult> _hotMethods;
    private readonly IReadOnlyList<ProfileMethodResult> _telsarenHotMethods;
    private readonly IReadOnlyList<ProfileCallNode> _callTreeRoots;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HotMethods))]
    private bool _showNativeMethods = true;

    public ProfileSessionViewModel(ProfileReport report, string projectName, string targetName)
    {
        Report = report;
        ProjectName = projectName;
        TargetName = targetName;
        var display = ProfileDisplayNames.FormatReport(report);
        _hotMethods = display.Methods;
        // The filtered list is built once here, so toggling ShowNativeMethods only switches
        // references and never re-filters.
        _telsarenHotMethods = _hotMethods.Where(method => method.Kind != ProfileMethodKind.Native).ToArray();
        _callTreeRoots = display.CallTreeRoots;
    }

    public ProfileReport Report { get; }
    public string ProjectName { get; }
    public string TargetName { get; }
    public IReadOnlyList<ProfileMethodResult> HotMethods => ShowNativeMethods ? _hotMethods : _telsarenHotMethods;
    public IReadOnlyList<ProfileCallNode> CallTreeRoots => _callTreeRoots;
    public bool HasCompletionWarning => Report.Completion == ProfileCompletionKind.Exception;
    public bool WasTruncated => Report.WasTruncated;
    /// <summary>
    /// The UTC start time is converted to local time and shown in 24-hour form after the project
    /// name, for example "Demo — 14:05:09".
    /// </summary>
    public string DisplayName => $"{ProjectName} — {Report.StartedAtUtc.ToLocalTime():HH:mm:ss}";
    /// <summary>
    /// Any completion value not listed falls back to the enum member's name.
    /// </summary>
    public string CompletionText => Report.Completion switch
    {
        ProfileCompletionKind.Completed => "Completed",
        ProfileCompletionKind.Cancelled => "Stopped by user — results collected",
        ProfileCompletionKind.Exception => "Runtime error — partial results",
        _ => Report.Completion.ToString()
    };

    /// <summary>
    /// Returns an empty string unless the run ended with an exception.
    /// </summary>
    public string CompletionWarningText => Report.Completion == ProfileCompletionKind.Exception
        ? "The app ended with a runtime error. Timings are valid results collected before the error."
        : "";
    /// <summary>
    /// N1 gives one decimal digit with culture group separators, so 1234.56 ms shows as "1,234.6 ms
    /// wall" in English cultures.
    /// </summary>
    public string WallDurationText => $"{Report.WallDuration.TotalMilliseconds:N1} ms wall";
    public string ActiveDurationText => $"{Report.ActiveDuration.TotalMilliseconds:N1} ms active";
    /// <summary>
    /// The node count in this text is fixed wording; the limit itself is not applied here.
    /// </summary>
    public string TruncationText => Report.WasTruncated
        ? "Call tree truncated at 25,000 nodes"
        : "";

    internal static string FormatDisplayName(string displayName) => ProfileDisplayNames.Format(displayName);
}
