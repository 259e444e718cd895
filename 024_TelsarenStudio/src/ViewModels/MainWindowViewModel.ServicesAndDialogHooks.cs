using System.Collections.Specialized;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Runtime;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using MobileReadinessReport = Telsaren.Studio.Services.MobileHost.MobileReadinessReport;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;
using Avalonia.Threading;
using AvaloniaEdit;
namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Hook the view assigns to import a theme into a project; ImportApplicationTheme throws when
	/// it is still null, rather than silently ignoring the request.
	/// </summary>
	internal Func<TelsarenProject, Task>? RequestImportApplicationTheme;

	private string? _applicationThemeGesture;

	/// <summary>
	/// Hook the view assigns to collect the options for a new application theme from a creation
	/// request; a null value means no dialog has been wired.
	/// </summary>
	internal Func<
		ApplicationThemeCreationRequest,
		Task<ApplicationThemeCreationOptions>
	>? RequestNewApplicationThemeDialog;

	private bool _isCreatingApplicationTheme;

	/// <summary>
	/// The two link constants are opened through OpenExternalUrl by OpenOnlineDocumentation and
	/// OpenFeedback, each with its own progress and failure status text.
	/// </summary>
	private const string DocumentationUrl = "https://docs.example";
	private const string FeedbackForumUrl = "https://forum.example";
	/// <summary>
	/// Phase label and message kept as a pair, stating that build outputs are for local testing and
	/// Publish is the release path.
	/// </summary>
	private const string BuildDistributionWarningPhase = "Build Warning";
	private const string BuildDistributionWarningMessage =
		"Build outputs are for local testing only; use Publish for release-oriented distribution.";

	/// <summary>
	/// Upper bound on how many per-project workspace states are retained.
	/// </summary>
	private const int MaxSavedProjectWorkspaceStates = 50;
	/// <summary>
	/// Debounce delays in milliseconds: Git refresh waits 650 ms after an edit, several times
	/// longer than the 150 ms before compilation preparation.
	/// </summary>
	private const int EditorCompilationPreparationDebounceMs = 150;
	private const int EditorGitRefreshDebounceMs = 650;
	private const string NavigatorWorkspaceTabKey = "$navigator";

	private readonly RunService _runService;
	private readonly ILicenseService _licenseService;
	private readonly StudioUpdateSession _updateSession;
	private readonly ISolutionDiskStateTracker _solutionDiskStateTracker;
	private readonly IGitRepositoryService _gitRepositoryService;
	private readonly IGitRepositoryWatcher _gitRepositoryWatcher;
	private readonly IGitChangeTracker _gitChangeTracker;
	private readonly IGitBranchSwitchCoordinator _gitBranchSwitchCoordinator;
	/// <summary>
	/// Interval in milliseconds between recovery checkpoints, that is 30 seconds.
	/// </summary>
	private const int RecoveryCheckpointIntervalMs = 30_000;
	private Preferences _preferences;
	private bool _crashRecoveryEnabled;
	private bool _hasRecoveryActivity;
	private Timer? _recoveryTimer;
	private CancellationTokenSource? _cts;
	/// <summary>
	/// State for a test run under the debugger: its cancellation, remote session, debugger lease,
	/// connection task, run id and the pause, resume and locals callbacks kept as fields.
	/// </summary>
	private CancellationTokenSource? _testRunCancellation;
	private RemoteDebugSession? _testDebugSession;
	private IInteractiveDebuggerLease? _testDebuggerLease;
	private Task? _testDebugConnectionTask;
	private int _testDebugRunSessionId;
	private Action<DebugPauseSnapshot>? _testPausedHandler;
	private Action? _testResumedHandler;
	private Action<int, List<LocalVariableEntry>>? _testLocalsHandler;
	private readonly BackgroundCompilationService _backgroundCompiler;
	private readonly bool _ideScriptsEnabled;
	private readonly IIdeScriptExecutionService _ideScriptExecutionService;
	private readonly IIdeScriptPersonalFolderService _ideScriptPersonalFolderService;
	private CancellationTokenSource? _ideScriptRunCancellation;
	/// <summary>
	/// An IDE script run keeps its cancellation, result task, completion signal and the running tab
	/// together, so another command can cancel or await the same run.
	/// </summary>
	private Task<IdeScriptExecutionResult>? _ideScriptRunTask;
	private TaskCompletionSource? _ideScriptRunCompleted;
	private IdeScriptTabViewModel? _runningIdeScript;
	private string? _runningIdeScriptDisplayName;
	/// <summary>
	/// Application watches, watchpoints and the break-on-exception flag held while an IDE script is
	/// being debugged.
	/// </summary>
	private List<WatchExpressionSpec>? _applicationWatchesBeforeIdeScriptDebug;
	private List<WatchpointSpec>? _applicationWatchpointsBeforeIdeScriptDebug;
	private bool _applicationBreakOnExceptionBeforeIdeScriptDebug;
	private bool _suppressIdeScriptDebuggerStatePersistence;
	private IdeScriptTabViewModel? _presentedIdeScriptDebuggerTab;
	/// <summary>
	/// Changing the open state re-raises both chat menu headers; the detached flag below affects
	/// only the location header.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ChatPanelMenuHeader)), NotifyPropertyChangedFor(nameof(ChatPanelLocationMenuHeader))]
	private bool _isChatPanelOpen;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ChatPanelLocationMenuHeader))]
	private bool _isChatPanelDetached;
	/// <summary>
	/// Generation number for background compilation, read alongside _latestSources and the other
	/// cached results.
	/// </summary>
	private long _backgroundCompilationGeneration;
	private CancellationTokenSource? _testDiscoveryCancellation;
	/// <summary>
	/// Dispatcher timers tick on the UI thread, so their handlers may touch bound state directly.
	/// </summary>
	private readonly DispatcherTimer _editorCompilationPreparationTimer;
	private CancellationTokenSource? _editorCompilationPreparationCancellation;
	private bool _editorSourceMetadataRefreshPending;
	private readonly DispatcherTimer _editorGitRefreshTimer;
	private IDebugSession? _debugSession;
	private readonly IInteractiveDebuggerCoordinator _interactiveDebuggerCoordinator;
	private IdeScriptTabViewModel? _activeIdeScriptDebugTab;
	private TypeCheckResult? _latestApplicationTypeCheckResult;
	private TypeCheckResult? _latestCanvasTypeCheckResult;
	private TypeCheckResult? _latestTestTypeCheckResult;
	private IBuiltInApiCatalog? _latestApplicationBuiltInApiCatalog;
	private CompilationSources _latestCanvasCompilationSources;
	private CompilationSources _latestTestCompilationSources;
	private TelsarenProject? _languageServiceProject;
	private SolutionPluginState? _languageServicePluginState;
	private readonly Action<Preferences> _preferencesChangedHandler;
	private bool _isProfiling;
	private bool _hasPresentedInitialDebugPause;
	/// <summary>
	/// Each background refresh (solution disk state, Git repository state, Git change state) keeps
	/// a cancellation source, the running task and a generation number side by side.
	/// </summary>
	private CancellationTokenSource? _solutionDiskStateCts;
	private Task? _solutionDiskBaselineTask;
	private long _solutionDiskGeneration;
	private CancellationTokenSource? _gitRepositoryStateCts;
	private Task? _gitRepositoryStateTask;
	private long _gitRepositoryGeneration;
	private CancellationTokenSource? _gitChangeStateCts;
	private Task? _gitChangeStateTask;
	private long _gitChangeStateGeneration;
	private CancellationTokenSource? _gitCommitCts;
	private CancellationTokenSource? _gitBranchSwitchCts;
	private bool _disposed;
	/// <summary>
	/// Marked volatile so a reference replaced on one thread is seen by readers on another without
	/// a lock; this covers only the reference, not changes made inside the collections.
	/// </summary>
	private volatile List<(string, string)>? _latestSources;
	private volatile Dictionary<string, string>? _latestRawSources;
	private volatile Dictionary<string, List<NestedSourceSegment>>? _latestNestedSegments;
	/// <summary>
	/// Lookup tables for canonical type and member names; null until filled.
	/// </summary>
	private IReadOnlyDictionary<string, string>? _canonicalTypeNames;
	private IReadOnlyDictionary<string, string>? _canonicalMemberNames;
	/// <summary>
	/// Counters for run sessions: the next id to hand out and the id of the session currently
	/// active.
	/// </summary>
	private int _nextRunSessionId;
	private int _activeRunSessionId;

	/// <summary>
	/// Replacing the solution also re-raises AiAssistantWindowTitle.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(AiAssistantWindowTitle))]
	private TelsarenSolution? _currentSolution;
	[ObservableProperty] private object? _activeTab;
	[ObservableProperty] private TelsarenProject? _activeProject;
	[ObservableProperty] private TelsarenProject? _applicationProject;
	[ObservableProperty] private NavigatorNodeViewModel? _selectedNavigatorNode;
	/// <summary>
	/// Guard flags set while saved workspace state or project selections are being reapplied.
	/// </summary>
	private bool _isRestoringProjectWorkspaceState;
	private bool _isRestoringProjectSelections;

	public Func<IdeScriptTabViewModel, Task<bool>>? RequestCloseIdeScriptTab;

	[ObservableProperty] private DebuggerTabViewModel? _debuggerTab;

	public Func<Task<IReadOnlyList<string>?>>? RequestImportImageAssetsDialog;
	public Func<Task<IReadOnlyList<string>?>>? RequestReplaceImageAssetVariantsDialog;
	public Func<Task<IReadOnlyList<string>?>>? RequestImportProjectResourcesDialog;
	public Func<Task<IReadOnlyList<string>?>>? RequestImportProjectResourceFoldersDialog;
	public Func<ImageAssetRemovalConfirmation, Task<bool>>? RequestConfirmRemoveImageAssetsDialog;
	public Func<
		AvailableUpdate,
		LicenseState,
		Task<UpdateDialogResult>
	>? RequestUpdateAvailableDialog;
	internal Func<GitCommitDialogRequest, Task<GitCommitDialogSelection?>>? RequestCommitChangesDialog;
	internal Func<GitBranchDialogRequest, Task<GitBranchDialogSelection?>>? RequestSwitchGitBranchDialog;
	internal Func<GitRepositorySetupDialogRequest, Task<GitRepositorySetupDialogSelection?>>? RequestGitRepositorySetupDialog;
	internal Func<Task<bool>>? RequestSaveSolutionForGitSetup;
	internal Func<GitCreateBranchDialogRequest, Task<GitCreateBranchDialogSelection?>>? RequestCreateGitBranchDialog;

	public Func<
		string,
		InspectorBehaviourDesignerDefaults,
		IReadOnlyList<ResolvedInspectorProperty>,
		IReadOnlyList<InspectorBehaviourProperty>,
		Task<InspectorBehaviourEditResult?>
	>? RequestInspectorBehaviourDialog;
	public Action? RequestOpenDocumentationWindow;
	internal Func<string, Task>? RequestRejectedSourcePasteDialog;

	/// <summary>
	/// Each diagnostic count re-raises the summary text and its own filter caption.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText)), NotifyPropertyChangedFor(nameof(ErrorFilterText))] private int _errorCount;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText)), NotifyPropertyChangedFor(nameof(WarningFilterText))] private int _warningCount;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText)), NotifyPropertyChangedFor(nameof(InfoFilterText))] private int _infoCount;
	/// <summary>
	/// Running flips every toolbar member listed here, plus debugger, profile, publish and
	/// build-button visibility; OnIsRunningChanged below also refreshes commands and invalidates
	/// background compilation.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunBusy)), NotifyPropertyChangedFor(nameof(CanStopDebugging)), NotifyPropertyChangedFor(nameof(IsRunToolbarStopState)), NotifyPropertyChangedFor(nameof(RunToolbarLabel)), NotifyPropertyChangedFor(nameof(RunToolbarIcon)), NotifyPropertyChangedFor(nameof(RunToolbarToolTip)), NotifyPropertyChangedFor(nameof(RunToolbarCommand)), NotifyPropertyChangedFor(nameof(CanUseRunToolbar)), NotifyPropertyChangedFor(nameof(HasActiveDebugSession)), NotifyPropertyChangedFor(nameof(IsDebuggerToolbarVisible)), NotifyPropertyChangedFor(nameof(IsProfileToolbarVisible)), NotifyPropertyChangedFor(nameof(IsPublishToolbarVisible)), NotifyPropertyChangedFor(nameof(IsBuildToolbarButtonVisible))] private bool _isRunning;
	/// <summary>
	/// Preparing a run shares the run-toolbar notifications with IsRunning but leaves debugger,
	/// profile, publish and build-button visibility alone.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunBusy)), NotifyPropertyChangedFor(nameof(CanStopDebugging)), NotifyPropertyChangedFor(nameof(IsRunToolbarStopState)), NotifyPropertyChangedFor(nameof(RunToolbarLabel)), NotifyPropertyChangedFor(nameof(RunToolbarIcon)), NotifyPropertyChangedFor(nameof(RunToolbarToolTip)), NotifyPropertyChangedFor(nameof(RunToolbarCommand)), NotifyPropertyChangedFor(nameof(CanUseRunToolbar))] private bool _isPreparingRun;
	[ObservableProperty] private bool _isBuilding;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanRunTests)), NotifyPropertyChangedFor(nameof(CanRunSolutionTests)), NotifyPropertyChangedFor(nameof(CanStopTests))] private bool _isTesting;
	/// <summary>
	/// Saving, reloading and pending external changes all feed CanReloadExternallyChangedSolution,
	/// which the reload commands check first.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave)), NotifyPropertyChangedFor(nameof(CanReloadExternallyChangedSolution))] private bool _isSavingSolution;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanReloadExternallyChangedSolution))] private bool _isReloadingSolution;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave)), NotifyPropertyChangedFor(nameof(CanReloadExternallyChangedSolution))] private bool _hasExternalSolutionChanges;
	[ObservableProperty] private bool _isExternalChangeNotificationVisible;
	[ObservableProperty] private bool _isRefreshingGitStatus;
	[ObservableProperty] private bool _isCommittingGitChanges;
	[ObservableProperty] private bool _isSwitchingGitBranch;
	[ObservableProperty] private bool _isGitBranchRecoveryRequired;
	[ObservableProperty] private long _gitChangeGeneration;
	/// <summary>
	/// Both build-progress flags re-query CancelBuildCommand, so cancel enables only while progress
	/// is shown and flips when a cancellation is requested.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelBuildCommand))] private bool _isBuildProgressVisible;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(BuildProgressText)), NotifyCanExecuteChangedFor(nameof(CancelBuildCommand))] private bool _isBuildCancellationRequested;
	private CancellationTokenSource? _buildCts;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DebugResumePauseMenuHeader)), NotifyPropertyChangedFor(nameof(DebugSessionStatusText))] private bool _isPaused;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DebugCodeHeaderText))] private bool _isDebugSnapshotStale;
	[ObservableProperty] private bool _canStep;
	/// <summary>
	/// Paused line and file, and the debug highlight line, file name and source key below, all
	/// re-raise the breakpoint toggle state, since each may change which line the toggle targets.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggleBreakpoint)), NotifyPropertyChangedFor(nameof(CursorLineHasBreakpoint)), NotifyPropertyChangedFor(nameof(BreakpointToggleHeader))] private int? _currentPausedLine;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggleBreakpoint)), NotifyPropertyChangedFor(nameof(CursorLineHasBreakpoint)), NotifyPropertyChangedFor(nameof(BreakpointToggleHeader))] private string? _currentPausedFile;
	[ObservableProperty] private bool _breakOnException;

	[ObservableProperty] private int _cursorColumn;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsUpdateAvailable)), NotifyPropertyChangedFor(nameof(UpdateAvailableText))] private AvailableUpdate? _availableUpdate;
	[ObservableProperty] private bool _isCheckingForUpdates;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggleBreakpoint)), NotifyPropertyChangedFor(nameof(CursorLineHasBreakpoint)), NotifyPropertyChangedFor(nameof(BreakpointToggleHeader))] private int? _debugHighlightLine;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggleBreakpoint)), NotifyPropertyChangedFor(nameof(CursorLineHasBreakpoint)), NotifyPropertyChangedFor(nameof(BreakpointToggleHeader))] private string? _debugCodeFileName;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggleBreakpoint)), NotifyPropertyChangedFor(nameof(CursorLineHasBreakpoint)), NotifyPropertyChangedFor(nameof(BreakpointToggleHeader))] private string? _debugCodeSourceKey;
	[ObservableProperty] private int _selectedCallStackIndex;

	/// <summary>
	/// A single panel index drives every bottom panel's visibility property, so exactly one panel
	/// reports visible per index value.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsOutputPanelVisible)), NotifyPropertyChangedFor(nameof(IsErrorsPanelVisible)), NotifyPropertyChangedFor(nameof(IsDebuggerPanelVisible)), NotifyPropertyChangedFor(nameof(IsBreakpointsPanelVisible)), NotifyPropertyChangedFor(nameof(IsSearchPanelVisible)), NotifyPropertyChangedFor(nameof(IsSymbolInfoPanelVisible)), NotifyPropertyChangedFor(nameof(IsPragmasPanelVisible)), NotifyPropertyChangedFor(nameof(IsProfilerPanelVisible)), NotifyPropertyChangedFor(nameof(IsTestsPanelVisible))]
	private int _selectedBottomPanelIndex;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedProfileSession)), NotifyPropertyChangedFor(nameof(HasProfileCompletionWarning)), NotifyPropertyChangedFor(nameof(ProfileCompletionWarningText))]
	private ProfileSessionViewModel? _selectedProfileSession;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasSymbolInfoContent))] private HoverInfoContent? _symbolInfoContent;

	[ObservableProperty] private PragmaEntry? _selectedPragmaEntry;
	private bool _updatingPragmaTypeFilters;
	private PragmaSortColumn? _pragmaSortColumn;

	private bool _restoreCollapsedBottomPanelAfterRun;

	[ObservableProperty] private CompilationError? _selectedAnalysisError;
	private bool _hasAnalysisErrors;
	private bool _hasVisibleAnalysisDiagnostics;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DiagnosticsScopeFilterText)), NotifyPropertyChangedFor(nameof(DiagnosticsScopeFilterSymbol))] private bool _showCurrentItemDiagnostics;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText))] private bool _showLikelyFollowOnDiagnostics;
	private int _likelyFollowOnDiagnosticCount;

	[ObservableProperty]
	private BreakpointListEntry? _selectedBreakpointEntry;

	[ObservableProperty] private int _errorLinesVersion;
	[ObservableProperty] private int _breakpointLinesVersion;
	[ObservableProperty] private int _testGlyphsVersion;
	[ObservableProperty] private bool _searchMatchCase;
	/// <summary>
	/// Search defaults to code only; the content value drives the label, accessible name and the
	/// three selection flags.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(SearchContentLabel)), NotifyPropertyChangedFor(nameof(SearchContentAccessibleName)), NotifyPropertyChangedFor(nameof(IsSearchContentCodeSelected)), NotifyPropertyChangedFor(nameof(IsSearchContentNotesSelected)), NotifyPropertyChangedFor(nameof(IsSearchContentCodeAndNotesSelected))] private SolutionSearchContent _searchContent = SolutionSearchContent.Code;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearchReplaceVisible))] private bool _isSearchReplaceMode;
	[ObservableProperty] private bool _hasSearchResults;
	[ObservableProperty] private DebugTargetSnapshot? _selectedDebugTarget;
	/// <summary>
	/// The debugger inspector opens on the Variables view by default.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsDebuggerVariablesViewVisible)), NotifyPropertyChangedFor(nameof(IsDebuggerWatchesViewVisible)), NotifyPropertyChangedFor(nameof(IsDebuggerWatchpointsViewVisible))] private DebuggerInspectorView _debuggerInspectorView = DebuggerInspectorView.Variables;
	private readonly NotifyCollectionChangedEventHandler _runTargetsChangedHandler;
	private string? _activeWebAppLaunchUrl;
	private bool _breakpointsDirty;
	private int _watchEvaluationGeneration;
	/// <summary>
	/// Pause generation number, stored beside the last pause snapshot.
	/// </summary>
	private int _pauseGeneration;
	private bool _structureDirty;
	private bool _suppressRunTargetRefresh;
	private bool _suppressRunTargetSave;
	private bool _isDeferringBoundListRebuilds;
	private bool _isPreparingSolutionOpening;
	private DebugPauseSnapshot? _lastPauseSnapshot;
	private bool _isGeneratingInterfaceMembers;
	/// <summary>
	/// Navigation documents and layout text captured per project and file while an image is
	/// renamed, together with the owning project and the start and last paths.
	/// </summary>
	private Dictionary<TelsarenProject, MobileNavigationDocument>? _mobileNavigationBeforeImageRename;
	private Dictionary<SourceFile, string>? _mobileLayoutsBeforeImageRename;
	private TelsarenProject? _mobileImageRenameOwner;
	private string? _mobileImageRenameStartPath;
	private string? _mobileImageRenameLastPath;
	/// <summary>
	/// Mobile export hooks: the export dialog takes a project, a string and a flag and may return
	/// no selection; the results dialog shows the outcome for that selection.
	/// </summary>
	internal Func<TelsarenProject, string, bool, Task<MobileExportSelection?>>? RequestMobileExportDialog;
	internal Func<TelsarenProject, MobileExportSelection, MobileNativeExportResult, Task>? RequestMobileExportResultsDialog;
	internal Func<MobileReadinessReport, Task>? RequestOpenMobileExportSetup;
	private CancellationTokenSource? _mobileReadinessCancellation;
	private long _mobileReadinessGeneration;
	private bool _isResettingMobilePreviewData;
	private MobileReadinessKey? _mobileResetKey;
	/// <summary>
	/// Confirmation hook for resetting mobile preview data; a false result means the reset is not
	/// confirmed.
	/// </summary>
	public Func<MobilePreviewResetConfirmation, Task<bool>>? RequestResetMobilePreviewDataConfirmation;
	internal Func<MobilePublicationResult, Task>? RequestMobilePublicationResultsDialog;
	internal Func<TelsarenProject, string, MobileOperationFailure?, Task<bool>>? RequestMobileOperationFailureDialog;
	internal Func<MobileReviewResult, Task>? RequestMobileReviewResultsDialog;
	private long _mobileHostGeneration;
	private CancellationTokenSource? _mobileSetupActionCancellation;
	private bool _applyingNavigatorTransfer;

	public Func<TelsarenProject, Task<bool>>? RequestConfirmDeleteProjectDialog;
	/// <summary>
	/// The dialog receives a validator that returns validity and an optional error message for an
	/// entered value.
	/// </summary>
	public Func<Func<string, (bool isValid, string? errorMessage)>, Task>? RequestMultipleFieldsDialog;
	public Func<
		AddProjectDialogRequest,
		Task<AddProjectDialogResult>
	>? RequestAddProjectDialog;

	public Func<
		TelsarenProject,
		string,
		Task<PublishDialogResult>
	>? RequestPublishDialog;

	public Func<TelsarenProject, IReadOnlyList<PublishResult>, Task>? RequestPublishResultsDialog;

	public Func<DurationMigrationPreview, Task<bool>>? RequestDurationMigrationDialog;

	public Func<CompilationError, Task<DiagnosticFix?>>? RequestDurationFixDialog;

	public Func<string, Task>? RequestOpenSolutionErrorDialog;

	public Func<LicenseState, Task>? RequestLicenseRequiredDialog;

	/// <summary>
	/// Reads one line of input for a running program; the token allows the read to be abandoned,
	/// and a null result is possible.
	/// </summary>
	public Func<CancellationToken, Task<string?>>? RequestInputLine;

	public Func<IReadOnlyList<PluginVersionSwitchOption>, Task<PluginVersionSwitchOption?>>? RequestPluginVersionSwitch;

	public Func<
		string,
		string,
		IReadOnlyList<PluginVersionSwitchOption>,
		Task
	>? RequestPluginNotice;

	public Func<PluginVersionSwitchConfirmation, Task<bool>>? RequestPluginVersionSwitchConfirmation;

	/// <summary>
	/// Plugin library inventory used for type hints, with its load task.
	/// </summary>
	private PluginLibraryInventory? _pluginTypeHintInventory;
	private Task? _pluginTypeHintInventoryLoad;

	private bool _isRenamingSymbol;
	private bool _isAutomaticRename;
	private CancellationTokenSource? _semanticRenameLifetime;
	/// <summary>
	/// Semantic rename dialog hook: it receives an optional candidate and a callback that applies a
	/// new name under a token, and returns the chosen candidate or null.
	/// </summary>
	private Func<RenameWorkspaceCandidate?, Func<string, CancellationToken, Task<RenameWorkspaceResult>>, Task<RenameWorkspaceCandidate?>>? _requestSemanticRenameDialog;
	public Func<string, Func<string, string>, Task>? RequestAddCurrentScriptToSolution;


	[RelayCommand]
	private async Task ImportApplicationTheme()
	{
		// The project selected for image assets takes priority over the active project.
		var project = SelectedImageAssetProject ?? _activeProject;

		// With neither a selected image-asset project nor an active project, the command ends
		// without doing anything.
		if (project is not null)
		{
			// A missing hook is a wiring error, so it throws instead of ignoring the import.
			if (RequestImportApplicationTheme is null)
				throw new InvalidOperationException(
					"Application theme import UI is unavailable."
				);

			await RequestImportApplicationTheme(project);
		}
	}

	/// <summary>
	/// Chat commands depend on this: with no chat panel both toggle commands return early.
	/// </summary>
	public bool IsChatPanelAvailable => ChatPanel is not null;

	public string ChatPanelMenuHeader => IsChatPanelOpen ? "Close Chat Panel" : "Open Chat Panel";
	public string ChatPanelLocationMenuHeader => IsChatPanelDetached ? "Dock Chat Panel in Telsaren Studio" : "Open Chat Panel in Separate Window";

	[RelayCommand]
	private void ToggleChatPanel()
	{
		if (ChatPanel is null)
			return;

		IsChatPanelOpen = !IsChatPanelOpen;
	}


	[RelayCommand]
	private void ToggleChatPanelLocation()
	{
		if (ChatPanel is null)
			return;

		// The current detached state decides the direction: a detached panel is docked, a docked
		// one is moved to its own window.
		if (IsChatPanelDetached)
			DockChatPanelInStudio();
		else
			OpenChatPanelInSeparateWindow();
	}

	[RelayCommand]
	private void ToggleLeftSidebar()
	{
		// The sidebar and bottom panel toggles only flip their flags; bound views react to the
		// change.
		IsLeftSidebarVisible = !IsLeftSidebarVisible;
	}

	[RelayCommand]
	private void ToggleBottomPanel()
	{
		IsBottomPanelCollapsed = !IsBottomPanelCollapsed;
	}

	[RelayCommand]
	private async Task ShowCommandPalette()
	{
		// Without a palette hook the command is a silent no-op.
		if (RequestCommandPalette is not null)
			await RequestCommandPalette();
	}

	[RelayCommand] private void OpenFeedback() => OpenExternalUrl(FeedbackForumUrl, "Opening feedback forum...", "Could not open feedback forum");


	[RelayCommand] private void OpenOnlineDocumentation() => OpenExternalUrl(DocumentationUrl, "Opening documentation...", "Could not open documentation");

	/// <summary>
	/// The manual check returns a message, which becomes the status text.
	/// </summary>
	[RelayCommand] private async Task CheckForUpdates() => StatusText = await CheckForUpdatesManuallyAsync();


	[RelayCommand]
	private void ClearPragmaFilters()
	{
		// Nothing to reset when every filter is already enabled, so the list is not rebuilt for no
		// change.
		if (!HasActivePragmaFilters)
			return;

		// Each filter's IsEnabled setter would otherwise call back and refresh the list once per
		// filter; the single refresh after the loop covers all of them.
		_updatingPragmaTypeFilters = true;
		try
		{
			foreach (var filter in PragmaTypeFilters)
			{
				// The stored per-type state and the filter's own flag are set together, so both
				// agree once the loop ends.
				_pragmaFilterStates[filter.PragmaType] = true;
				filter.IsEnabled = true;
			}
		}
		finally
		{
			_updatingPragmaTypeFilters = false;
		}

		// Runs after the guard flag is cleared, as the single refresh for all the filters changed
		// above.
		RefreshFilteredPragmas();
	}


	[RelayCommand]
	private void RefreshRunTargets()
	{
		// While _suppressRunTargetRefresh is set the command does nothing, so targets rebuilt
		// elsewhere are not refreshed twice.
		if (!_suppressRunTargetRefresh)
			RefreshRunTargetsCore();
	}

	[RelayCommand]
	private async Task RefreshGitStatus()
	{
		var solution = CurrentSolution;
		// An unsaved solution has no path, so it has no repository to scan.
		if (solution is null || string.IsNullOrWhiteSpace(solution.FilePath))
			return;

		// The repository is scanned again first; the change state is then recalculated against
		// the new repository state.
		await RefreshGitRepositoryStateAsync();
		// If another solution was opened during the await, the old one's change state is not
		// refreshed; debounce false makes the refresh start at once.
		if (ReferenceEquals(CurrentSolution, solution))
			BeginRefreshGitChangeState(debounce: false);
	}


	[RelayCommand(CanExecute = nameof(CanSwitchGitBranch))]
	private async Task SwitchGitBranch()
	{
		// Both the dialog hook and a non-empty solution path are required; otherwise the command
		// quietly returns.
		if (RequestSwitchGitBranchDialog is null || CurrentSolution?.FilePath is not { Length: > 0 } solutionPath)
			return;

		// Opening check, as for branch creation: the disk state first, then the switch rules
		// against the refreshed Git state.
		var openingDiskState = await RefreshSolutionDiskStateAsync(showNotification: true);
		await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
		var openingState = GitRepositoryState;
		{
			// A failed disk check (null) is treated the same as a changed solution and blocks the
			// switch.
			var unavailableReason = openingDiskState is null || !openingDiskState.IsUnchanged
				? "The solution changed on disk. Resolve it before switching branches."
				: GetGitBranchSwitchUnavailableReason(openingState, ignoreSwitchInProgress: false);
			if (unavailableReason is not null)
			{
				StatusText = unavailableReason;
				return;
			}
		}

		var currentBranch = GetCurrentLocalBranch(openingState);
		// A null branch list becomes empty; the ordinal sort by short name gives a fixed,
		// culture-independent order.
		var choices = (openingState.LocalBranches ?? Array.Empty<GitLocalBranch>())
			.OrderBy(branch => branch.ShortName, StringComparer.Ordinal)
			.Select(branch =>
			{
				var isCurrent = string.Equals(
					branch.FullReferenceName,
					currentBranch.FullReferenceName,
					StringComparison.Ordinal);
				// The current branch is listed for context but marked as not switchable.
				return new GitBranchDialogChoice(branch, isCurrent, !isCurrent);
			})
			.ToArray();
		var selection = await RequestSwitchGitBranchDialog(
			new GitBranchDialogRequest(
				openingState.RepositoryRoot,
				openingState.SolutionPrefix,
				ShouldConfirmNestedRepository(openingState),
				choices)).ConfigureAwait(true);
		// The selection is matched back against the choices that can switch: picking the current
		// branch, or a name not offered, yields null and the command ends.
		var target = selection is null
			? null
			: choices.FirstOrDefault(choice => choice.CanSwitch &&
				string.Equals(choice.Branch.FullReferenceName, selection.FullReferenceName, StringComparison.Ordinal))?.Branch;
		if (target is null)
			return;

		// A nested-repository confirmation is saved only after the user accepts the dialog.
		if (ShouldConfirmNestedRepository(openingState))
			RecordNestedRepositoryConfirmation(openingState.RepositoryRoot);

		// Starting a new branch operation cancels any switch or create that is still running.
		_gitBranchSwitchCts?.Cancel();
		_gitBranchSwitchCts?.Dispose();
		// The token of this new source is the one passed to the transaction and to the solution
		// load.
		_gitBranchSwitchCts = new CancellationTokenSource();
		var cancellationToken = _gitBranchSwitchCts.Token;
		IsSwitchingGitBranch = true;
		StatusText = "Switching to branch " + target.ShortName + "...";
		try
		{
			// The repository must still be where the dialog saw it, and every rule must still hold.
			await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
			// Detects a change of HEAD or branch between the dialog opening and this point; the
			// switch stops with a message.
			if (RepositoryMovedFromOpeningState(openingState))
			{
				StatusText = "The current Git branch or HEAD changed after the branch dialog opened.";
				return;
			}
			// Unlike the opening check this passes ignoreSwitchInProgress: true, as
			// IsSwitchingGitBranch has just been set by this command.
			if (GetGitBranchSwitchUnavailableReason(GitRepositoryState, ignoreSwitchInProgress: true) is { } reason)
			{
				StatusText = reason;
				return;
			}

			// The layout is captured before the checkout so it can be reapplied to the branch's
			// solution by AdoptSwitchedBranchSolutionAsync.
			var workspaceState = CaptureProjectWorkspaceState();
			// The repository watcher is stopped before the checkout changes the working tree.
			_gitRepositoryWatcher.Stop();
			var result = await _gitBranchSwitchCoordinator.SwitchAsync(
				new GitBranchSwitchTransactionRequest(solutionPath, target.ShortName),
				cancellationToken).ConfigureAwait(true);
			switch (result.Outcome)
			{
				case GitBranchSwitchTransactionOutcome.Succeeded:
					// The checked-out branch holds its own version of the solution, which replaces
					// the loaded one with the same workspace layout.
					var solution = await Task.Run(() => Telsaren.Studio.IO.SolutionReader.Load(solutionPath), cancellationToken)
						.ConfigureAwait(true);
					BeginRefreshGitRepositoryState(solutionPath);
					await AdoptSwitchedBranchSolutionAsync(solution, workspaceState, cancellationToken)
						.ConfigureAwait(true);
					StatusText = "Switched to branch " + target.ShortName;
					break;
				case GitBranchSwitchTransactionOutcome.RecoveryRequired:
					// The repository is rescanned first so the recovery prompt is built from the
					// current state.
					await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
					RequireGitBranchRecovery(GitRepositoryState, result.Message);
					break;
				default:
					// Any other outcome reports the transaction's message after a rescan.
					await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
					StatusText = result.Message;
					break;
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			StatusText = "Git branch switch cancelled";
			await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
		}
		catch (Exception exception)
		{
			// On an unexpected failure, both disk and repository state are checked again, since
			// the switch may have stopped partway; CancellationToken.None keeps these checks
			// running.
			StatusText = "Could not switch Git branch";
			WriteTerminalError?.Invoke("Git branch switch failed: " + exception.Message + "\n");
			await RefreshSolutionDiskStateAsync(showNotification: true, CancellationToken.None)
				.ConfigureAwait(true);
			await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
		}
		finally
		{
			// Whatever the outcome, the branch-operation flag is cleared and the token released.
			_gitBranchSwitchCts?.Dispose();
			_gitBranchSwitchCts = null;
			IsSwitchingGitBranch = false;
		}
	}


	[RelayCommand]
	private void DismissExternalChangeNotification()
	{
		IsExternalChangeNotificationVisible = false;
	}

	[RelayCommand]
	private async Task ReloadExternallyChangedSolution()
	{
		// Guard for command invocations made while a reload is not possible.
		if (!CanReloadExternallyChangedSolution)
			return;

		// Both values are non-null here, because a reload is possible only when an open solution
		// has a path.
		var path = CurrentSolution!.FilePath!;

		try
		{
			// Passes false, unlike the discard-and-reload command, which passes true.
			await ReloadSolutionFromDiskAsync(discardInMemoryChanges: false);
		}
		catch (IOException error)
		{
			// ReloadSolutionFromDiskAsync can throw partway through, leaving its busy flags set, so they are
			// reset here to allow another attempt.
			IsReloadingSolution = false;
			IsSavingSolution = false;
			IsExternalChangeNotificationVisible = false;
			_runService.AddOutput($"Could not reload the changed solution: {error.Message}");
		}
		catch (UnauthorizedAccessException error)
		{
			// Same reset as the IOException branch; any other exception type escapes the command.
			IsReloadingSolution = false;
			IsSavingSolution = false;
			IsExternalChangeNotificationVisible = false;
			_runService.AddOutput($"Could not reload the changed solution: {error.Message}");
		}
	}

	[RelayCommand]
	private async Task DiscardAndReloadExternallyChangedSolution()
	{
		if (!CanReloadExternallyChangedSolution)
			return;

		var path = CurrentSolution!.FilePath!;
		try
		{
			// Passes true, the one difference from ReloadExternallyChangedSolution.
			await ReloadSolutionFromDiskAsync(discardInMemoryChanges: true);
		}
		catch (IOException error)
		{
			// ReloadSolutionFromDiskAsync can throw partway through, leaving its busy flags set, so they are
			// reset here to allow another attempt.
			IsReloadingSolution = false;
			IsSavingSolution = false;
			IsExternalChangeNotificationVisible = false;
			_runService.AddOutput($"Could not discard and reload the solution: {error.Message}");
		}
		catch (UnauthorizedAccessException error)
		{
			IsReloadingSolution = false;
			IsSavingSolution = false;
			IsExternalChangeNotificationVisible = false;
			_runService.AddOutput($"Could not discard and reload the solution: {error.Message}");
		}
	}

	partial void OnIsExternalChangeNotificationVisibleChanged(bool value)
	{
		// Showing or hiding the notification re-queries command availability.
		NotifyCommandStateChanged();
	}

	partial void OnIsRunningChanged(bool value)
	{
		NotifyCommandStateChanged();
		// Starting a run or build invalidates the background compilation, so its late results do not
		// mix with the run's fresh ones.
		if (value)
			InvalidateBackgroundCompilation();
	}

	/// <summary>
	/// The preparing, testing, saving, reloading and external-change flags all refresh command
	/// availability on every change.
	/// </summary>
	partial void OnIsPreparingRunChanged(bool value) => NotifyCommandStateChanged();

	partial void OnIsBuildingChanged(bool value)
	{
		// Only BuildCommand is re-queried here, unlike the other flags, which call
		// NotifyCommandStateChanged.
		BuildCommand.NotifyCanExecuteChanged();
		// Starting a run or build invalidates the background compilation, so its late results do not
		// mix with the run's fresh ones.
		if (value)
			InvalidateBackgroundCompilation();
	}

	partial void OnIsTestingChanged(bool value) { NotifyCommandStateChanged(); }

	partial void OnIsSavingSolutionChanged(bool value) { NotifyCommandStateChanged(); }

	partial void OnIsReloadingSolutionChanged(bool value) { NotifyCommandStateChanged(); }

	partial void OnHasExternalSolutionChangesChanged(bool value) { NotifyCommandStateChanged(); }

	partial void OnIsRefreshingGitStatusChanged(bool value)
	{
		// A status refresh changes commit availability and the branch text, which may show the
		// refresh in progress.
		NotifyGitCommitAvailabilityChanged();
		OnPropertyChanged(nameof(GitBranchDisplayText));
	}

	partial void OnIsCommittingGitChangesChanged(bool value)
	{
		// Commit, switch, create and setup all re-query CanExecute whenever a Git operation starts
		// or ends, so each sees the others' busy flags.
		CommitGitChangesCommand.NotifyCanExecuteChanged();
		SwitchGitBranchCommand.NotifyCanExecuteChanged();
		CreateGitBranchCommand.NotifyCanExecuteChanged();
		SetUpGitRepositoryCommand.NotifyCanExecuteChanged();
	}

	partial void OnIsSwitchingGitBranchChanged(bool value)
	{
		// The switch flag also re-raises the branch display text, which may reflect a switch in
		// progress.
		OnPropertyChanged(nameof(GitBranchDisplayText));
		SwitchGitBranchCommand.NotifyCanExecuteChanged();
		CommitGitChangesCommand.NotifyCanExecuteChanged();
		CreateGitBranchCommand.NotifyCanExecuteChanged();
		SetUpGitRepositoryCommand.NotifyCanExecuteChanged();
	}

	partial void OnIsGitBranchRecoveryRequiredChanged(bool value)
	{
		// Recovery required re-queries the same four Git commands as the other Git busy flags.
		SwitchGitBranchCommand.NotifyCanExecuteChanged();
		CommitGitChangesCommand.NotifyCanExecuteChanged();
		CreateGitBranchCommand.NotifyCanExecuteChanged();
		SetUpGitRepositoryCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// The creating flag is declared outside this code but refreshes the same four Git commands.
	/// </summary>
	partial void OnIsCreatingGitBranchChanged(bool value)
	{
		SwitchGitBranchCommand.NotifyCanExecuteChanged();
		CommitGitChangesCommand.NotifyCanExecuteChanged();
		CreateGitBranchCommand.NotifyCanExecuteChanged();
		SetUpGitRepositoryCommand.NotifyCanExecuteChanged();
	}

	partial void OnIsBuildProgressVisibleChanged(bool value)
	{
		// Raised only when progress becomes visible; the cancellation-requested flag re-raises the
		// same text on its own changes.
		if (value)
			OnPropertyChanged(nameof(BuildProgressText));
	}
}
