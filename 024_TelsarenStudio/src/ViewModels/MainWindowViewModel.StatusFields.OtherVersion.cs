/*
 * Holds the main window view model's bindable status state as CommunityToolkit.Mvvm observable
 * fields. The source generator turns each [ObservableProperty] field into a public property whose
 * setter raises PropertyChanged. Where [NotifyPropertyChangedFor] is present, that setter also
 * raises PropertyChanged for each property it names, so bindings to values computed from this
 * state are refreshed when the field changes. The state covers diagnostics counts, run, build and
 * test activity, solution save and reload with external-change notices, and Git operation flags.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Automation;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;
using Telsaren.VM;

#endregion

namespace Telsaren.Studio.ViewModels;

// ============================================================================
// Main Window View Model
// ============================================================================

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Starts with a fresh DebuggerTabViewModel, so the debugger tab has an instance from
    /// construction onward.
    /// </summary>
    [ObservableProperty] private DebuggerTabViewModel _debuggerTab = new();
    [ObservableProperty] private string _statusText = string.Empty;
    /// <summary>
    /// Each count notifies the shared summary and its own filter label. For example, setting
    /// ErrorCount from 0 to 3 raises PropertyChanged for ErrorCount, DiagnosticsSummaryText and
    /// ErrorFilterText, but not for WarningFilterText or InfoFilterText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText))]
    [NotifyPropertyChangedFor(nameof(ErrorFilterText))]
    private int _errorCount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText))]
    [NotifyPropertyChangedFor(nameof(WarningFilterText))]
    private int _warningCount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText))]
    [NotifyPropertyChangedFor(nameof(InfoFilterText))]
    private int _infoCount;
    /// <summary>
    /// This field has the widest fan-out in this set: besides the run toolbar group, it notifies
    /// debug-session state and debugger, profile, publish and build toolbar visibility. Any new
    /// property computed from IsRunning must be added to this list, or its binding will not
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunBusy))]
    [NotifyPropertyChangedFor(nameof(CanStopDebugging))]
    [NotifyPropertyChangedFor(nameof(IsRunToolbarStopState))]
    [NotifyPropertyChangedFor(nameof(RunToolbarLabel))]
    [NotifyPropertyChangedFor(nameof(RunToolbarIcon))]
    [NotifyPropertyChangedFor(nameof(RunToolbarToolTip))]
    [NotifyPropertyChangedFor(nameof(RunToolbarCommand))]
    [NotifyPropertyChangedFor(nameof(CanUseRunToolbar))]
    [NotifyPropertyChangedFor(nameof(HasActiveDebugSession))]
    [NotifyPropertyChangedFor(nameof(IsDebuggerToolbarVisible))]
    [NotifyPropertyChangedFor(nameof(IsProfileToolbarVisible))]
    [NotifyPropertyChangedFor(nameof(IsPublishToolbarVisible))]
    [NotifyPropertyChangedFor(nameof(IsBuildToolbarButtonVisible))]
    private bool _isRunning;

    /// <summary>
    /// Notifies only the run toolbar group that IsRunning also notifies. HasActiveDebugSession and
    /// the toolbar visibility properties are not re-read when only this flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunBusy))]
    [NotifyPropertyChangedFor(nameof(CanStopDebugging))]
    [NotifyPropertyChangedFor(nameof(IsRunToolbarStopState))]
    [NotifyPropertyChangedFor(nameof(RunToolbarLabel))]
    [NotifyPropertyChangedFor(nameof(RunToolbarIcon))]
    [NotifyPropertyChangedFor(nameof(RunToolbarToolTip))]
    [NotifyPropertyChangedFor(nameof(RunToolbarCommand))]
    [NotifyPropertyChangedFor(nameof(CanUseRunToolbar))]
    private bool _isPreparingRun;

    [ObservableProperty]
    private string _runStatusText = "Not Started";

    [ObservableProperty]
    private string _runTitleText = "Run";

    [ObservableProperty]
    private bool _isBuilding;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunTests))]
    [NotifyPropertyChangedFor(nameof(CanRunSolutionTests))]
    [NotifyPropertyChangedFor(nameof(CanStopTests))]
    private bool _isTesting;

    /// <summary>
    /// Save availability depends on this flag and on HasExternalSolutionChanges. Reload
    /// availability also depends on IsReloadingSolution.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanReloadExternallyChangedSolution))]
    private bool _isSavingSolution;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReloadExternallyChangedSolution))]
    private bool _isReloadingSolution;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanReloadExternallyChangedSolution))]
    private bool _hasExternalSolutionChanges;

    /// <summary>
    /// Kept apart from HasExternalSolutionChanges so the notice's visibility can be set
    /// independently of whether external changes are pending.
    /// </summary>
    [ObservableProperty]
    private bool _isExternalChangeNotificationVisible;

    [ObservableProperty]
    private string _externalChangeMessage = "This solution changed. Reload to use the latest content.";

    [ObservableProperty]
    private bool _isRefreshingGitStatus;

    [ObservableProperty]
    private bool _isCommittingGitChanges;

    [ObservableProperty]
    private bool _isSwitchingGitBranch;

    /// <summary>
    /// Has no dependent notifications. GitBranchRecoveryMessage keeps its default text until it is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private bool _isGitBranchRecoveryRequired;

    [ObservableProperty]
    private string _gitBranchRecoveryMessage = "Telsaren Studio could not finish switching Git branches. Repair the branch operation to continue.";

    /// <summary>
    /// The generated setter compares the old and new values, so assigning an equal value raises no
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private long _gitChangeGeneration;
}
