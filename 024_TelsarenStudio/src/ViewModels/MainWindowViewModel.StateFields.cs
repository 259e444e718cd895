using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.SourceControl;

namespace Telsaren.Studio.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// These services are built by field initialisers, which run before the constructor body.
        /// Every view model instance therefore has its own debugger, undo history, web designer
        /// store, navigation history and agent discovery.
        /// </summary>
        private readonly StudioDebugger _debugger = new();
        private readonly UndoManager _undoManager = new();
        private readonly WebDesignerStateStore _webDesignerStateStore = new();
        private readonly NavigationHistoryService _navigationHistory = new();
        private readonly AgentDiscoveryService _agentDiscovery = new();

        /// <summary>
        /// These three services build and check test classes. They are fixed per instance, unlike
        /// the settable runner delegates below.
        /// </summary>
        private readonly TestCompilationService _testCompilationService = new();
        private readonly TestClassApplicationContextBuilder _testClassApplicationContextBuilder = new();
        private readonly AiTestClassValidator _aiTestClassValidator = new();

        /// <summary>
        /// By default this runs the validation delegate on the thread pool. The token goes both to
        /// Task.Run and to the delegate. If the token is already cancelled, the task ends cancelled
        /// without calling validate. Otherwise validate can watch the token while it runs.
        /// </summary>
        internal Func<Func<CancellationToken, AiTestClassValidation>, CancellationToken, Task<AiTestClassValidation>>
            TestClassValidationRunner { get; set; } = static (validate, ct) =>
                Task.Run(() => validate(ct), ct);

        /// <summary>
        /// This starts true, but the constructor overwrites it from the LiveErrorChecking
        /// preference.
        /// </summary>
        private bool _liveErrorChecking = true;

        /// <summary>Stable recovery bundle id for this instance; each new Studio process gets a fresh id.</summary>
        private string _recoveryId = CrashRecoveryService.CreateRecoveryId();

        /// <summary>Test seam — resolves whether the test host is locatable and where it lives.</summary>
        internal Func<(bool Found, TestHostProcessSpec Spec, string Diagnostic)> TestHostResolver { get; set; }
            = () =>
            {
                // TryLocate's result and both out values are packed into one tuple. Spec and
                // diagnostic come back even when the host is not found, so callers test Found
                // first.
                bool found = TestHostLocator.TryLocate(out var spec, out var diag);
                return (found, spec, diag);
            };

        /// <summary>Test seam — runs the broker once the host is located. Null spec means
        ///   the host is missing; the runner should not be invoked in that case.</summary>
        internal Func<TestHostProcessSpec, TestSnapshotBundle, TestRunRequest, CancellationToken, Task<TestRunSummary>>
            TestHostRunner { get; set; } = static (spec, snapshot, request, ct) =>
            {
                // A new broker is made for each run from the located spec. No broker state carries
                // over between runs.
                var broker = new TestHostBroker(spec);
                return broker.RunAsync(snapshot, request, ct);
            };

        /// <summary>
        /// This is a second compiler kept apart from the application compiler. Its results only
        /// update _latestCanvasTypeCheckResult and go to OnCanvasBackgroundDiagnosticsUpdated.
        /// </summary>
        private readonly BackgroundCompilationService _canvasBackgroundCompiler = new();
        /// <summary>
        /// The initial and maximum count are both 1, so at most one caller holds this gate at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _editorCompilationPreparationGate = new(1, 1);
        /// <summary>
        /// Each diagnostics list starts as an empty array rather than null. Readers can enumerate
        /// it before any compile has reported.
        /// </summary>
        private IReadOnlyList<CompilationError> _latestApplicationDiagnostics = Array.Empty<CompilationError>();
        private IReadOnlyList<CompilationError> _latestCanvasDiagnostics = Array.Empty<CompilationError>();
        private IReadOnlyList<CompilationError> _latestTestDiagnostics = Array.Empty<CompilationError>();
        /// <summary>
        /// This starts empty, as no language service plugin graph has been recorded yet.
        /// </summary>
        private string _languageServicePluginGraphSignature = string.Empty;
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so two spellings of a path that differ only in
        /// letter case share one entry.
        /// </summary>
        private IReadOnlyDictionary<string, string> _latestTestDiagnosticSources =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This uses the same case-insensitive key rule as the test diagnostic sources.
        /// </summary>
        private IReadOnlyDictionary<string, string> _latestCanvasDiagnosticSources =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This is mutable, unlike the two read-only source maps above, and uses the same
        /// case-insensitive path keys.
        /// </summary>
        private readonly Dictionary<string, string> _diagnosticRawSourceByFile =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This set relies on SourceFile's own equality to decide whether two entries are the same
        /// file.
        /// </summary>
        private readonly HashSet<SourceFile> _invalidatedEditorDiagnosticSources = new();

        /// <summary>
        /// The provider starts with a null argument. The background compiler's TypeCheckCompleted
        /// handler later feeds it type-check results and descriptions.
        /// </summary>
        public CompletionProvider CompletionProvider { get; } = new(null);
        public GoToDefinitionProvider GoToDefinitionProvider { get; } = new();
        public HoverInfoProvider HoverInfoProvider { get; } = new();

        /// <summary>
        /// The generated IsAiAssistantEnabled property starts true. The constructor then sets it
        /// from AiSettings.Enabled, or keeps true when AiSettings is null.
        /// </summary>
        [ObservableProperty]
        private bool _isAiAssistantEnabled = true;

        /// <summary>
        /// Changing visibility also raises a change notice for LeftSidebarMenuHeader, so the menu
        /// text updates with it.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(LeftSidebarMenuHeader))] private bool _isLeftSidebarVisible = true;

        // Source line targeted by "Run to Cursor"; -1 when no such run is pending.
        private int _pendingRunToCursorLine = -1;
        // The file the Run-to-Cursor was requested in, paired with the line.
        private string _pendingRunToCursorFile = string.Empty;

        // One-shot line breakpoint for "Run IDE Script To Cursor". -1 = no one-shot pending.
        private int _pendingIdeScriptRunToCursorLine = -1;

        /// <summary>
        /// Each title change also notifies AiAssistantWindowTitle, so bindings re-read that
        /// property too.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(AiAssistantWindowTitle))] private string _windowTitle = "Telsaren Studio";

        /// <summary>
        /// This is typed as object because it holds tabs of mixed types. The constructor adds
        /// NavigatorTab as its first entry.
        /// </summary>
        public ObservableCollection<object> OpenTabs { get; } = new();
        public ObservableCollection<NavigatorNodeViewModel> NavigatorNodes { get; } = new();
        public NavigatorTabViewModel NavigatorTab { get; } = new();
        public InspectorViewModel Inspector { get; } = new();
        public TestExplorerViewModel TestExplorer { get; } = new();

        [ObservableProperty] private string _statusText = "Ready";
        [ObservableProperty] private string _runStatusText = string.Empty;
        [ObservableProperty] private string _runTitleText = "Running...";

        /// <summary>
        /// Bulk-reload notice for the open solution: empty when the editor is in step with disk.
        /// </summary>
        [ObservableProperty] private string _externalChangeMessage = string.Empty;

        // Git lifecycle truth for every solution-shell consumer.
        private GitRepositoryState _gitRepositoryState = GitRepositoryState.NoSolution;

        /// <summary>
        /// This is a bindable message for Git branch recovery and starts empty.
        /// </summary>
        [ObservableProperty] private string _gitBranchRecoveryMessage = string.Empty;

        // Navigator icons, Git change inspector and source line markers all read this one immutable snapshot.
        private GitChangeSnapshot _gitChangeSnapshot = GitChangeSnapshot.Unavailable(null);
        /// <summary>
        /// Build status changes also notify BuildProgressText.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(BuildProgressText))] private string _buildStatusText = string.Empty;
        [ObservableProperty] private string _buildTitleText = "Building...";

        // Editor cursor position, surfaced for the status bar.
        [ObservableProperty] private int _cursorLine = 1;
        /// <summary>
        /// These text values start empty and are bound by the status bar and editor context.
        /// </summary>
        [ObservableProperty] private string _cursorPositionText = "";
        [ObservableProperty] private string _currentEditorLineText = "";
        [ObservableProperty] private string _wordAtCursor = "";
        [ObservableProperty] private string _selectedEditorText = "";
        /// <summary>
        /// This is read once from StudioBuildInfo and never changes for the instance.
        /// </summary>
        public string VersionText { get; } = StudioBuildInfo.StudioVersionText;

        // Debugger panel state.
        [ObservableProperty] private string _debugCodeText = string.Empty;
        /// <summary>
        /// This holds the label of the method shown in the debugger panel.
        /// </summary>
        [ObservableProperty] private string _debugMethodLabel = string.Empty;
        /// <summary>
        /// A change here raises notices for CanToggleBreakpoint, CursorLineHasBreakpoint and
        /// BreakpointToggleHeader, so those bindings re-read their values.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanToggleBreakpoint))]
        [NotifyPropertyChangedFor(nameof(CursorLineHasBreakpoint))]
        [NotifyPropertyChangedFor(nameof(BreakpointToggleHeader))]
        private int _debugCodeFirstSourceLine = 1;

        // One entry per completed profiling session this run.
        public ObservableCollection<ProfileSessionViewModel> ProfileSessions { get; } = new();

        /// <summary>
        /// This bindable text for symbol information starts empty.
        /// </summary>
        [ObservableProperty] private string _symbolInfoText = "";
        public ObservableCollection<PragmaEntry> PragmaEntries { get; } = new();
        public ObservableCollection<PragmaEntry> FilteredPragmaEntries { get; } = new();
        public ObservableCollection<PragmaTypeFilter> PragmaTypeFilters { get; } = new();
        private readonly Dictionary<string, bool> _pragmaFilterStates =
            new(StringComparer.OrdinalIgnoreCase);
        private bool _pragmaSortAscending = true;

        // Tracks whether the bottom panel is collapsed.
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(BottomPanelMenuHeader))] private bool _isBottomPanelCollapsed = true;

        // Feeds the Errors/warnings tab.
        public ObservableCollection<CompilationError> AnalysisErrors { get; } = new();
        /// <summary>
        /// This is the subset of AnalysisErrors shown in the tab, kept as its own collection.
        /// </summary>
        public ObservableCollection<CompilationError> FilteredAnalysisErrors { get; } = new();

        // Diagnostic filters for showing/hiding warnings and info diagnostics
        [ObservableProperty] private bool _showErrorDiagnostics = true;
        /// <summary>
        /// All three severity filters start on, so every diagnostic shows until one is turned off.
        /// </summary>
        [ObservableProperty] private bool _showWarningDiagnostics = true;
        [ObservableProperty] private bool _showInfoDiagnostics = true;

        // ── Diagnostic filtering helpers ──

        /// <summary>
        /// Diagnostics that are likely caused by earlier errors and are hidden from the
        /// filtered Errors/warnings tab.
        /// </summary>
        private readonly HashSet<CompilationError> _likelyFollowOnDiagnostics = new();
        // Breakpoint List tab — flat, stably-ordered view of _breakpoints
        public ObservableCollection<BreakpointListEntry> BreakpointListEntries { get; } = new();

        // Whole-line error and warning markers keyed by file path.
        private readonly Dictionary<string, HashSet<int>> _errorLines = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This uses the same case-insensitive path keys as _errorLines. Each value is a set, so a
        /// line marked twice is stored once.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _warningLines = new(StringComparer.OrdinalIgnoreCase);

        // Search results, and occurrences selected for bulk Replace.
        public ObservableCollection<SearchResultEntry> SearchResults { get; } = new();
        public ObservableCollection<SearchResultEntry> SelectedSearchResults { get; } = new();
        /// <summary>
        /// Search and replace text start empty.
        /// </summary>
        [ObservableProperty] private string _searchText = "";
        [ObservableProperty] private string _replaceText = "";
        /// <summary>
        /// A scope change raises notices for the label, the accessible name and all four
        /// IsSearchScope…Selected flags, so every scope option updates together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SearchScopeLabel))]
        [NotifyPropertyChangedFor(nameof(SearchScopeAccessibleName))]
        [NotifyPropertyChangedFor(nameof(IsSearchScopeCurrentEditorSelected))]
        [NotifyPropertyChangedFor(nameof(IsSearchScopeCurrentClassOrModuleSelected))]
        [NotifyPropertyChangedFor(nameof(IsSearchScopeCurrentProjectSelected))]
        [NotifyPropertyChangedFor(nameof(IsSearchScopeEntireSolutionSelected))]
        private SolutionSearchScope _searchScope = SolutionSearchScope.CurrentProject;
        /// <summary>
        /// This holds the match-count text for the search panel.
        /// </summary>
        [ObservableProperty] private string _searchMatchCountText = "";

        // Debugger panel collections.
        public ObservableCollection<CallStackEntry> CallStack { get; } = new();
        /// <summary>
        /// These debugger collections start empty for each instance.
        /// </summary>
        public ObservableCollection<DebugTargetSnapshot> DebugTargets { get; } = new();
        public ObservableCollection<LocalVariableEntry> Locals { get; } = new();
        public ObservableCollection<WatchExpressionEntry> Watches { get; } = new();
        public ObservableCollection<WatchpointEntry> Watchpoints { get; } = new();

        // Expression specs typed into the Watch / Watchpoint input boxes.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAddWatch))]
        [NotifyCanExecuteChangedFor(nameof(AddWatchCommand))]
        private string _watchExpressionText = string.Empty;

        /// <summary>
        /// Editing either the watchpoint expression or its expected value refreshes
        /// CanAddWatchpoint and the can-execute state of AddWatchpointCommand.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAddWatchpoint))]
        [NotifyCanExecuteChangedFor(nameof(AddWatchpointCommand))]
        private string _watchpointExpressionText = string.Empty;

        /// <summary>
        /// This uses the same notifications as the watchpoint expression, so both inputs gate the
        /// add command.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAddWatchpoint))]
        [NotifyCanExecuteChangedFor(nameof(AddWatchpointCommand))]
        private string _watchpointExpectedValueText = string.Empty;

        // Breakpoints: file path → (lineNumber → condition text)
        private readonly Dictionary<string, Dictionary<int, string>> _breakpoints =
            new(StringComparer.OrdinalIgnoreCase);

        // Run target selected in the status bar.
        private RunTargetItem _currentRunTarget = RunTargetItem.Local;

        // Browser launcher seam; tests substitute a recording launcher.
        internal Services.IWebBrowserLauncher WebBrowserLauncher { get; set; } =
            Services.DefaultBrowserLauncher.Instance;

        /// <summary>
        /// The locals request generation starts at -1, before any request has been numbered.
        /// </summary>
        private int _localsRequestGeneration = -1;

        // Reveal-in-Explorer hook for the Build output entries. Tests substitute a recorder.
        internal Action<string> RevealBuildOutput { get; set; } = RevealInExplorer;

        // Reveal hook for the IDE Scripts folder. Tests substitute a recorder, like RevealBuildOutput.
        internal Action<string> RevealIdeScriptsFolder { get; set; } =
            Telsaren.Studio.Services.FileSystemRevealService.ShowPath;
        /// <summary>
        /// The list is seeded with the Local target, and discovery adds remote entries after it.
        /// The constructor subscribes to CollectionChanged, so each change calls
        /// RefreshRemoteRunTargets.
        /// </summary>
        public ObservableCollection<RunTargetItem> RunTargets { get; } = new()
        {
            RunTargetItem.Local,
        };

        // Runnable remote catalogue.
        public ObservableCollection<RunTargetItem> RemoteRunTargets { get; } = new();

        /// <summary>
        /// Selection starts at Local. AgentLost sets it back to Local when the selected discovered
        /// target disappears.
        /// </summary>
        [ObservableProperty] private RunTargetItem _selectedRunTarget = RunTargetItem.Local;

        /// <summary>
        /// A set of pending rebuild actions, where delegate equality decides duplicates. Adding the
        /// same method on the same target twice keeps one entry.
        /// </summary>
        private readonly HashSet<Action> _pendingBoundListRebuilds = new();

        // Resolves the bundled host directory for a project type and RID. Tests substitute a resolver.
        internal Func<ProjectType, string, string> ResolvePublishHostProjectPath { get; set; } =
            static (projectType, rid) => projectType switch
            {
                ProjectType.Desktop => BundledHostLocator.FindDesktopHost(rid)?.DirectoryPath,
                ProjectType.Web => BundledHostLocator.FindWebHost(rid)?.DirectoryPath,
                _ => BundledHostLocator.FindCliHost(rid)?.DirectoryPath,
            };

        // Publish runner; tests may substitute it.
        internal Func<PublishRequest, Services.Licensing.LicensedFeatureAuthorisation, CancellationToken, IProgress<string>, Task<PublishResult>> PublishRequestRunner { get; set; } =
            (request, authorisation, ct, progress) => new PublishService().PublishAsync(request, authorisation, ct, progress);

        // Editor compilation snapshot; tests may substitute this with a fake compilation outcome.
        internal Func<TelsarenSolution, TelsarenProject, CompilationSources> PrepareEditorCompilation { get; set; } =
            static (solution, project) => solution.GetCompilationSourcesWithMap(project);

        /// <summary>
        /// The navigation definition catalogue starts empty.
        /// </summary>
        private string _navigationDefinitionCatalogue = "";

        /// <summary>
        /// This parser is owned per instance and used for debugger source members.
        /// </summary>
        private readonly SourceMemberParser _debugParser = new();

        // Designer layouts saved during a rename, restored after the rename's designer pass.
        private readonly Dictionary<SourceFile, List<SourceLayoutSnapshot>> _designerRenameLayouts
            = new();

        // Cache of mobile-readiness probe results.
        private readonly Dictionary<MobileReadinessKey, MobileReadinessReport> _mobileReadinessReports = new();

        // Mobile preview readiness and per-project preview data.
        internal MobilePreviewReadinessService MobilePreviewReadiness { get; set; } = new();
        /// <summary>
        /// Like MobilePreviewReadiness, this is settable so it can be replaced.
        /// </summary>
        internal MobilePreviewProjectData MobilePreviewData { get; set; } = new();

        // Mobile host readiness, with contexts and reports per execution target.
        private Services.MobileHost.MobileHostReadinessCoordinator _mobileHostReadiness = new();
        /// <summary>
        /// Mobile host contexts and reports are each kept per execution target, so one target's
        /// results never overwrite another's.
        /// </summary>
        private readonly Dictionary<MobileExecutionTarget, Services.MobileHost.MobileOperationContext> _mobileHostContexts = new();
        private readonly Dictionary<MobileExecutionTarget, Services.MobileHost.MobileReadinessReport> _mobileHostReports = new();
        /// <summary>
        /// Mobile setup progress text starts empty.
        /// </summary>
        private string _mobileSetupActionProgress = string.Empty;

        // Native mobile runtime asset lookup; tests may substitute it.
        internal Func<string, bool, string> MobileNativeAssets { get; set; } = MobileNativeRuntimeAssets.Find;

        // Completes when the latest semantic rename has finished.
        internal Task<bool> SemanticRenameTask { get; private set; } = Task.FromResult(false);

        // Subscriptions keyed by script value equality, so a re-parse never subscribes twice.
        private readonly HashSet<SolutionIdeScript> _subscribedSolutionScripts = new();

        /// <summary>
        /// Every optional parameter falls back to a default service when it is null, so production
        /// can pass only the license and update services.
        /// </summary>
        internal MainWindowViewModel(
            ILicenseService licenseService,
            Services.IUpdateCheckService updateCheckService,
            BackgroundCompilationService? backgroundCompiler = null,
            bool? ideScriptsEnabled = null,
            Services.IdeScripts.IIdeScriptExecutionService? ideScriptExecutionService = null,
            Services.IdeScripts.IIdeScriptPersonalFolderService? ideScriptPersonalFolderService = null,
            IInteractiveDebuggerCoordinator? interactiveDebuggerCoordinator = null,
            Services.Automation.ExtensionHostProcessSpec? ideScriptHostProcessSpec = null,
            ISolutionDiskStateTracker? solutionDiskStateTracker = null,
            IGitRepositoryService? gitRepositoryService = null,
            IGitRepositoryWatcher? gitRepositoryWatcher = null,
            IGitChangeTracker? gitChangeTracker = null,
            IGitBranchSwitchCoordinator? gitBranchSwitchCoordinator = null,
            RunService? runService = null)
        {
            // Take the injected service if a test supplied one; production constructs its own.
            _runService = runService ?? new RunService();
            // The license service is stored as given, with no null fallback.
            _licenseService = licenseService;
            // A supplied update check service gets its own new session. Otherwise the app-wide
            // App.UpdateChecks session is shared, and a fresh session is made only when that is
            // null too.
            _updateSession = updateCheckService != null
                ? new StudioUpdateSession(updateCheckService)
                : App.UpdateChecks ?? new StudioUpdateSession(new UpdateCheckService());
            // Whether injected or default, the tracker's ChangeHinted event is subscribed on the
            // next line.
            _solutionDiskStateTracker = solutionDiskStateTracker ?? new global::Telsaren.Studio.Services.SourceControl.SolutionDiskStateTracker();
            _solutionDiskStateTracker.ChangeHinted += OnSolutionDiskChangeHinted;

            // Git service, watcher, change tracker and branch switch coordinator.
            _gitRepositoryService = gitRepositoryService ?? new global::Telsaren.Studio.Services.SourceControl.GitRepositoryService();
            // The default watcher is created separately from the repository service.
            _gitRepositoryWatcher = gitRepositoryWatcher ?? new global::Telsaren.Studio.Services.SourceControl.GitRepositoryWatcher();
            _gitRepositoryWatcher.ChangeHinted += OnGitRepositoryChangeHinted;
            // The default change tracker and branch switch coordinator both take
            // _gitRepositoryService. Default instances therefore share whichever repository
            // service was injected or created just above.
            _gitChangeTracker = gitChangeTracker ?? new global::Telsaren.Studio.Services.SourceControl.GitChangeTracker(_gitRepositoryService);
            _gitBranchSwitchCoordinator = gitBranchSwitchCoordinator ?? new global::Telsaren.Studio.Services.SourceControl.GitBranchSwitchCoordinator(_gitRepositoryService);

            // OLTStudio17: wire the background compilation service
            _backgroundCompiler = backgroundCompiler ?? new BackgroundCompilationService();
            // Editor compilation preparation timer.
            _editorCompilationPreparationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150),
            };
            // The timer fires every 150 ms once started. It is only created and hooked up here,
            // not started.
            _editorCompilationPreparationTimer.Tick += OnEditorCompilationPreparationTimerTick;

            // Editor Git refresh timer.
            _editorGitRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(650),
            };
            // The Git refresh timer uses a longer 650 ms interval and is also left stopped.
            _editorGitRefreshTimer.Tick += OnEditorGitRefreshTimerTick;
            // IDE scripts are enabled unless the caller passes false.
            _ideScriptsEnabled = ideScriptsEnabled ?? true;
            // Each automation part receives this view model. The automation service must exist
            // before the gateway and the default IDE script execution service, which both take it.
            AutomationService = new Services.Automation.StudioAutomationService(
                new Services.Automation.MainWindowAutomationState(this),
                automationEdits: new Services.Automation.AutomationEditService(this),
                presentation: new Services.Automation.MainWindowAutomationPresentationService(this),
                commands: new Services.Automation.MainWindowAutomationCommandService(this));
            // This is built from AutomationService, which is why it follows the assignment above.
            ExternalAgentGateway = new Services.ExternalAgents.ExternalAgentWindowGatewayController(AutomationService);
            ExternalAgentGateway.StateChanged += OnExternalAgentGatewayStateChanged;
            // The default execution service needs AutomationService and the optional host process
            // spec.
            _ideScriptExecutionService = ideScriptExecutionService
                ?? new Services.IdeScripts.IdeScriptExecutionService(AutomationService, ideScriptHostProcessSpec);
            _ideScriptPersonalFolderService = ideScriptPersonalFolderService
                ?? new Services.IdeScripts.IdeScriptPersonalFolderService();
            _interactiveDebuggerCoordinator = interactiveDebuggerCoordinator
                ?? new InteractiveDebuggerCoordinator();
            // The debugger coordinator's StateChanged event is subscribed whether it was injected
            // or made by default.
            _interactiveDebuggerCoordinator.StateChanged += OnInteractiveDebuggerCoordinatorStateChanged;

            // Tab-marker refresh when test glyphs change.
            TestExplorer.GlyphsChanged += OnTestGlyphsChanged;

            // The chat panel is built with this view model.
            ChatPanel = new ChatPanelViewModel(this);

            // Preferences are loaded once here. The mobile host, navigator, AI and crash recovery
            // lines below all read from this snapshot.
            _preferences = PreferencesService.Load();
            // Xcode and .NET paths are copied into mobile host readiness after its ReportChanged
            // subscription.
            MobileHostReadiness.ReportChanged += PublishMobileSetupReportChanged;
            MobileHostReadiness.StudioXcodeDeveloperPath = _preferences.MobileHostXcodeDeveloperPath;
            MobileHostReadiness.StudioDotnetRoot = _preferences.MobileHostDotnetRoot;
            NavigatorTab.ShowHoverInfo = _preferences.ShowHoverInfo;
            NavigatorTab.ShowGitChangeIndicators = _preferences.ShowGitIndicatorsInSolutionNavigator;
            // A missing AiSettings section counts as enabled.
            IsAiAssistantEnabled = _preferences.AiSettings?.Enabled ?? true;
            _crashRecoveryEnabled = _preferences.EnableCrashRecovery;
            // The handler is kept in a field and is subscribed to PreferencesService.Changed only
            // after the remaining preference-driven setup has run.
            _preferencesChangedHandler = HandlePreferencesChanged;
            // This lambda is kept in a field so the exact delegate attached to
            // RunTargets.CollectionChanged can be referred to later. Any add, replace or remove
            // then calls RefreshRemoteRunTargets.
            _runTargetsChangedHandler = (_, _) => RefreshRemoteRunTargets();
            RunTargets.CollectionChanged += _runTargetsChangedHandler;
            _undoManager.StateChanged += NotifyUndoRedoAvailabilityChanged;
            // Any change to the selected results re-evaluates whether ReplaceSelectedCommand can
            // run.
            SelectedSearchResults.CollectionChanged += (_, _) => ReplaceSelectedCommand.NotifyCanExecuteChanged();
            // Run targets are built from preferences after the CollectionChanged subscription, so
            // those changes also reach RefreshRemoteRunTargets.
            RefreshRunTargets(_preferences);

            // Continuous discovery: runnable Telsaren remote agent instances appear in the list
            // while they advertise and are removed again when they stop.
            _agentDiscovery.AgentFound += (agent) =>
            {
                // Post queues the update on the UI thread, so the bound RunTargets and
                // SelectedRunTarget change there.
                Dispatcher.UIThread.Post(() =>
                {
                    var remoteTarget = new RemoteTarget
                    {
                        Name = agent.InstanceName,
                        Host = agent.Host,
                        Port = agent.Port
                    };
                    var item = new RunTargetItem(agent.DisplayName, remoteTarget)
                    {
                        IsDiscovered = true,
                        DiscoveredInstanceName = agent.InstanceName
                    };

                    // Entries are matched by instance name. A re-advertised agent replaces its old
                    // entry in place and keeps its position. For example, a match at index 2
                    // becomes RunTargets[2] with the new host and port, and the selection moves to
                    // the new item if the old one was selected.
                    var existing = RunTargets.FirstOrDefault(t => t.DiscoveredInstanceName == agent.InstanceName);
                    if (existing != null)
                    {
                        var idx = RunTargets.IndexOf(existing);
                        var wasSelected = SelectedRunTarget == existing;
                        RunTargets[idx] = item;
                        if (wasSelected) SelectedRunTarget = item;
                    }
                    else
                    {
                        RunTargets.Add(item);
                    }
                });
            };

            // A lost agent is looked up by instance name, and nothing happens when no discovered
            // entry matches.
            _agentDiscovery.AgentLost += (instanceName) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    var existing = RunTargets.FirstOrDefault(t => t.DiscoveredInstanceName == instanceName);
                    if (existing != null)
                    {
                        // Don't remove the target of a run that is still busy.
                        if (_currentRunTarget == existing && IsRunBusy)
                            return;
                        // This is reached only when the entry is not the target of a busy run.
                        // Removing the selected entry puts the selection back on Local, so it
                        // never points at a removed item.
                        RunTargets.Remove(existing);
                        if (SelectedRunTarget == existing)
                            SelectedRunTarget = RunTargetItem.Local;
                    }
                });
            };

            // Any exception from Start is swallowed. The constructor still completes and
            // RunTargets simply gets no discovered entries.
            try
            {
                _agentDiscovery.Start();
            }
            catch { } // Fail silently if we can't open the mDNS browser

            // Inspector callbacks.
            Inspector.ItemNameChanged = OnInspectorItemNameChanged;
            Inspector.SourceMetadataChanged = OnInspectorSourceMetadataChanged;
            Inspector.SourceNameTextChanged = OnInspectorSourceNameTextChanged;
            Inspector.UncommittedSourceTextChanged = NotifyEditorTextChanged;
            Inspector.GetAvailableInterfaces = CollectAvailableInterfaces;
            Inspector.InterfacesEditRequested = GenerateInterfaceMembersAsync;
            Inspector.GetAvailableSuperclasses = CollectAvailableSuperclasses;
            Inspector.CanShowAvailableInDesigner = ShouldShowAvailableInDesigner;
            Inspector.CanEnableAvailableInDesigner = CanShowAvailableInDesigner;
            Inspector.SuperclassEditCommitted = OnInspectorSuperclassEditCommitted;
            Inspector.SourceNameEdited = OnInspectorSourceNameEdited;
            Inspector.RenameCommitted = OnInspectorRenameCommitted;
            Inspector.SolutionNameEdited = OnInspectorSolutionNameEdited;
            Inspector.SolutionNameChanged = OnInspectorSolutionNameChanged;
            Inspector.SolutionRenameCommitted = OnInspectorSolutionRenameCommitted;
            Inspector.ProjectNameEdited = OnInspectorProjectNameEdited;
            // The inspector's preview request passes the node straight to PreviewImageCommand.
            Inspector.PreviewImageRequested = node => PreviewImageCommand.Execute(node);
            Inspector.ImageAssetNameEdited = OnInspectorImageAssetNameEdited;
            Inspector.ImageAssetRenameCommitted = OnInspectorImageAssetRenameCommitted;
            Inspector.ProjectResourceNameEdited = OnInspectorProjectResourceNameEdited;
            Inspector.ProjectResourceRenameCommitted = OnInspectorProjectResourceRenameCommitted;
            Inspector.BuildSettingsChanged = OnBuildSettingsChanged;
            Inspector.BuildSettingsEditCommitted = OnBuildSettingsEditCommitted;
            Inspector.FolderRenameCommitted = OnInspectorFolderRenameCommitted;
            Inspector.FolderNameEdited = OnInspectorFolderNameEdited;
            // This lambda adapts the inspector's three arguments to CommitProjectRename.
            Inspector.ProjectRenameCommitted = (project, oldName, newName) =>
                CommitProjectRename(project, oldName, newName);
            // Editing is allowed exactly when BlockReadOnlyMutation returns false for this action
            // description.
            Inspector.ProjectSettingsEditAllowed = () => !BlockReadOnlyMutation("change project settings");
            Inspector.ProjectSettingsCommitted = OnProjectSettingsCommitted;

            // OLTStudio17: push type-check results into the completion provider
            _backgroundCompiler.TypeCheckCompleted += (generation, result) =>
            {
                // Results from an older generation are dropped. A slower, superseded compile
                // cannot overwrite the newer type-check state.
                if (!IsCurrentBackgroundCompilationGeneration(generation))
                {
                    return;
                }

                _latestApplicationTypeCheckResult = result;
                CompletionProvider.UpdateTypeCheckResult(result, _latestNestedSegments);
                RebuildCanonicalTypeNames(result);
                RebuildCanonicalMemberNames(result);
                // _latestSources is read once into a local, so the null check and
                // BuildDescriptionMap see the same reference.
                var sources = _latestSources;
                // The generation is checked again after the rebuilds. If it is no longer current
                // by then, descriptions from this result are skipped.
                if (!IsCurrentBackgroundCompilationGeneration(generation))
                {
                    return;
                }
                if (sources != null)
                {
                    // The background compile always covers the whole solution, so its results
                    // feed the completion types, names and descriptions whatever tab is active.
                    CompletionProvider.UpdateDescriptions(BuildDescriptionMap(sources));
                }
            };

            // OLTStudio17: push diagnostics into the Message panel
            _backgroundCompiler.DiagnosticsUpdated += OnBackgroundDiagnosticsUpdated;
            // Canvas results only replace the stored canvas type-check result, and stale
            // generations are dropped the same way.
            _canvasBackgroundCompiler.TypeCheckCompleted += (generation, result) =>
            {
                if (!IsCurrentBackgroundCompilationGeneration(generation))
                {
                    return;
                }

                _latestCanvasTypeCheckResult = result;
            };
            _canvasBackgroundCompiler.DiagnosticsUpdated += OnCanvasBackgroundDiagnosticsUpdated;

            // Register StdLib metadata if it hasn't been registered yet.
            if (!BuiltInTypeRegistry.Instance.HasType("Object"))
            {
                // Registration runs only when "Object" is not yet a known built-in type, so
                // building a second view model does not register the standard library again.
                Telsaren.StdLib.StdLibMetadata.Register();
            }

            // Seed the canonical names from the background compiler's latest result.
            var lazyResult = _backgroundCompiler.LatestResult ?? new Telsaren.Compiler.TypeCheckResult();
            // Before any compile has finished, LatestResult can be null. The canonical names are
            // then built from an empty TypeCheckResult.
            RebuildCanonicalTypeNames(lazyResult);
            RebuildCanonicalMemberNames(lazyResult);
            // The live error checking default of true gives way to the preference here.
            _liveErrorChecking = _preferences.LiveErrorChecking;
            // The subscription comes after the initial preference values have been applied.
            PreferencesService.Changed += _preferencesChangedHandler;
            // The bottom panel index is derived from the saved preference through
            // GetInitialBottomPanelIndex.
            _selectedBottomPanelIndex = GetInitialBottomPanelIndex(_preferences.BottomPanelIndex);
            // The navigator is the first tab and also the one that starts active.
            OpenTabs.Add(NavigatorTab);
            ActiveTab = NavigatorTab;

            // The current update is copied first, and only then is the change event subscribed.
            // Later changes go through ApplyAvailableUpdate.
            AvailableUpdate = _updateSession.AvailableUpdate;
            _updateSession.AvailableUpdateChanged += ApplyAvailableUpdate;
        }
    }
}
