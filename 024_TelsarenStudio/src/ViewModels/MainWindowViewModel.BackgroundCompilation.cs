/*
 * Runs background checking of the editor's sources and rebuilds the navigator tree. Each edit or
 * schedule starts a new generation, which cancels in-flight preparation and pending compiles;
 * results from preparation or test discovery are applied only while their generation, solution
 * object and solution revision are still current. Application, web canvas and test compilations
 * each keep their own latest diagnostics and sources, and these are merged into one analysis list.
 * A navigator rebuild captures expansion, selection and plugin details, recreates every node, then
 * restores them onto the new nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Stops both editor timers because their work is done at once here: metadata, a full compile
	/// schedule that flushes open edits by default, control icons and a git refresh.
	/// </summary>
	public void NotifySourceChanged()
	{
		_editorCompilationPreparationTimer.Stop();
		_editorGitRefreshTimer.Stop();
		RefreshDeferredSourceMetadata();
		ScheduleBackgroundCompilation(compilerDebounce: null);
		RefreshNavigatorControlIcons();
		BeginRefreshGitChangeState(debounce: false);
	}

	/// <summary>
	/// Per-keystroke path: starts a new generation so older work is abandoned, marks diagnostics of
	/// this file stale once its text differs from what they were computed on, cancels test
	/// discovery, and restarts both debounce timers.
	/// </summary>
	internal void NotifyEditorTextChanged(SourceFile sourceFile)
	{
		ArgumentNullException.ThrowIfNull(sourceFile);
		if (CurrentSolution is null)
			return;

		BeginBackgroundCompilationGeneration();
		// The check runs only while diagnostics are shown and this file is not already
		// invalidated, so later keystrokes in the same file skip the comparison.
		if (_diagnosticRawSourceByFile.Count > 0 && AnalysisErrors.Count > 0 &&
		    !_invalidatedEditorDiagnosticSources.Contains(sourceFile))
		{
			var diagnosticKey = GetSourceNavigationKey(sourceFile);
			if (!_diagnosticRawSourceByFile.TryGetValue(diagnosticKey, out var originalDiagnosticSource))
			{
				// No recorded diagnostic source for this key: the file is only marked, and nothing
				// is cleared.
				_invalidatedEditorDiagnosticSources.Add(sourceFile);
			}
			else if (!string.Equals(originalDiagnosticSource, sourceFile.Code, StringComparison.Ordinal))
			{
				_invalidatedEditorDiagnosticSources.Add(sourceFile);
				// Only a real change clears diagnostics; if the text still equals the diagnosed
				// source, the file stays unmarked and the next edit compares again.
				InvalidateDiagnosticsForSources(new HashSet<string>(
					[diagnosticKey],
					StringComparer.OrdinalIgnoreCase));
			}
		}

		_testDiscoveryCancellation?.Cancel();
		_editorCompilationPreparationTimer.Stop();
		// Stop followed by Start restarts the interval, so a burst of edits produces a single tick
		// after the last one.
		_editorCompilationPreparationTimer.Start();
		_editorGitRefreshTimer.Stop();
		_editorGitRefreshTimer.Start();
	}

	private void OnEditorCompilationPreparationTimerTick(object? sender, EventArgs e)
	{
		// The timer is one-shot in effect: each tick stops it until the next edit restarts it.
		_editorCompilationPreparationTimer.Stop();
		if (_disposed || CurrentSolution is null)
			return;

		// Metadata is refreshed here only when an earlier step left it pending.
		if (_editorSourceMetadataRefreshPending)
		{
			RefreshDeferredSourceMetadata();
			RefreshNavigatorControlIcons();
		}

		// Not awaited; the method catches its own failures and reports them through the status
		// text.
		PrepareEditorCompilationAsync();
	}

	private void OnEditorGitRefreshTimerTick(object? sender, EventArgs e)
	{
		_editorGitRefreshTimer.Stop();
		if (_disposed || CurrentSolution is null)
			return;

		BeginRefreshGitChangeState(debounce: false);
	}

	/// <summary>
	/// Same sequence as NotifySourceChanged, except open editor edits are not flushed before the
	/// compile is scheduled.
	/// </summary>
	internal void NotifyAutomationSourceChanged()
	{
		_editorCompilationPreparationTimer.Stop();
		_editorGitRefreshTimer.Stop();
		RefreshDeferredSourceMetadata();
		ScheduleBackgroundCompilation(
			flushOpenEdits: false,
			compilerDebounce: null);
		RefreshNavigatorControlIcons();
		BeginRefreshGitChangeState(debounce: false);
	}

	/// <summary>
	/// Incremented by both the synchronous and the background preparation paths, counting every
	/// attempt, including ones whose results are later discarded.
	/// </summary>
	internal int CompilationPreparationCount { get; private set; }

	/// <summary>
	/// Captures a snapshot on the calling thread, prepares its compilation on the thread pool, then
	/// applies it back here. The linked token source is stored so that the next
	/// BeginBackgroundCompilationGeneration call can cancel this run; the caller's openingToken
	/// cancels it too.
	/// </summary>
	private async Task PrepareEditorCompilationAsync(CancellationToken openingToken = default)
	{
		var solution = CurrentSolution;
		var project = ResolveEditorLanguageProject();
		if (solution is null || project is null)
			return;

		// Starting the generation first cancels the previous preparation's source before this one
		// is stored in the field.
		var generation = BeginBackgroundCompilationGeneration();
		var revision = solution.SolutionRevision;
		var snapshot = EditorCompilationSnapshot.Capture(solution, project, false);
		using var cancellation =
			CancellationTokenSource.CreateLinkedTokenSource(openingToken);
		_editorCompilationPreparationCancellation = cancellation;
		var token = cancellation.Token;
		var prepare = PrepareEditorCompilation;

		CompilationPreparationCount++;
		try
		{
			// WaitAsync lets the await end as soon as the token is cancelled, even while the pool
			// work keeps running; that late result is then dropped.
			var preparation = await Task.Run(
				() =>
				{
					// The snapshot's copy is prepared, so edits to the live model meanwhile do not
					// reach it; web projects also prepare their canvas client.
					var compilation = prepare(snapshot.Solution, snapshot.Project);
					return (
						Compilation: compilation,
						Prepared: snapshot.Project.Type == ProjectType.Web
							? WebCanvasClientCompiler.Prepare(snapshot.Solution, snapshot.Project, compilation)
							: null);
				},
				token).WaitAsync(token);
			// Results are discarded if anything moved on meanwhile: for example, preparation
			// started as generation 7, the user typed, the counter is now 8, so nothing is
			// applied.
			if (_disposed || token.IsCancellationRequested ||
			    !ReferenceEquals(solution, CurrentSolution) ||
			    revision != solution.SolutionRevision ||
			    !IsCurrentBackgroundCompilationGeneration(generation))
			{
				return;
			}

			var compilation = preparation.Compilation;
			ApplyPreparedApplicationCompilation(
				generation,
				solution,
				project,
				compilation,
				EditorCompilerDebounce);
			SchedulePreparedCanvasCompilation(
				generation,
				project,
				EditorCompilerDebounce,
				preparation.Prepared);
			ScheduleTestDiscovery(
				generation,
				solution,
				project);
			CompletionProvider.UpdateNestedTypeMap(BuildNestedTypeMap(project));
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
		catch (Exception ex)
		{
			// A failure is reported only for the current generation, so an abandoned run cannot
			// overwrite a newer status.
			if (!_disposed && IsCurrentBackgroundCompilationGeneration(generation))
				StatusText = "Background checking failed: " + ex.Message;
		}
		finally
		{
			// Cleared only if the field still holds this source, since a newer run may have
			// replaced it; the source is disposed when the method ends, and Cancel on a disposed
			// source throws.
			if (ReferenceEquals(_editorCompilationPreparationCancellation, cancellation))
				_editorCompilationPreparationCancellation = null;
		}
	}

	/// <summary>
	/// Synchronous path: reads the live solution directly. Returns 0 when nothing is scheduled (no
	/// solution, an opening being prepared, or no project); otherwise the new generation.
	/// </summary>
	private long ScheduleBackgroundCompilation(
		bool flushOpenEdits = true,
		TimeSpan? compilerDebounce = null)
	{
		if (CurrentSolution is null ||
		    _isPreparingSolutionOpening) return 0;

		var project = ResolveEditorLanguageProject();
		if (project is null) return 0;

		CompilationPreparationCount++;
		var generation = BeginBackgroundCompilationGeneration();
		// Flushing first makes the sources read on the next line include text still held in open
		// editors.
		if (flushOpenEdits)
			FlushAllEdits();
		var compilation = CurrentSolution.GetCompilationSourcesWithMap(project);
		ApplyPreparedApplicationCompilation(
			generation,
			CurrentSolution,
			project,
			compilation,
			compilerDebounce);
		ScheduleCanvasCompilation(
			generation,
			CurrentSolution,
			project,
			compilerDebounce,
			compilation);
		ScheduleTestDiscovery(generation, CurrentSolution, project);

		// Refresh nested type map (cheap structural data)
		CompletionProvider.UpdateNestedTypeMap(BuildNestedTypeMap(project));
		return generation;
	}

	/// <summary>
	/// Records the project and plugin graph signature that completion is built on, stores the
	/// latest application sources, and hands everything to the background compiler tagged with the
	/// generation. The context counts as changed when the project differs by reference or the
	/// signature differs.
	/// </summary>
	private void ApplyPreparedApplicationCompilation(
		long generation,
		TelsarenSolution solution,
		TelsarenProject project,
		CompilationSources compilation,
		TimeSpan? compilerDebounce)
	{
		var pluginState = solution.PluginState;
		var pluginGraphSignature = GetPluginGraphSignature(solution, project);
		var compilationContextChanged =
			!ReferenceEquals(project, _languageServiceProject) ||
			pluginGraphSignature != _languageServicePluginGraphSignature;
		_languageServiceProject = project;
		_languageServicePluginState = pluginState;
		_languageServicePluginGraphSignature = pluginGraphSignature;

		// Diagnostics of files whose raw text changed are invalidated before the new raw sources
		// replace the stored ones.
		InvalidateDiagnosticsForChangedSources(compilation.RawSourceByFile);
		_latestSources = compilation.Sources;
		_latestRawSources = compilation.RawSourceByFile;
		_latestNestedSegments = compilation.NestedSegments;
		var builtInApiCatalog = compilation.BuiltInApiCatalog;
		_latestApplicationBuiltInApiCatalog = builtInApiCatalog;

		if (compilationContextChanged)
		{
			// A new project or plugin graph invalidates previous TypeCheck
			// definitions and old diagnostics.
			_latestApplicationTypeCheckResult = null;
			_latestCanvasTypeCheckResult = null;
			_latestTestTypeCheckResult = null;
			_latestCanvasCompilationSources = null;
			_latestTestCompilationSources = null;
			_latestApplicationDiagnostics = Array.Empty<CompilationError>();
			_latestCanvasDiagnostics = Array.Empty<CompilationError>();
			_latestTestDiagnostics = Array.Empty<CompilationError>();
			_latestCanvasDiagnosticSources =
				new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			_latestTestDiagnosticSources =
				new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			CompletionProvider.ResetCompilationContext(builtInApiCatalog);
			ClearAnalysisDiagnostics();
			ClearPragmas(false);
		}
		else
		{
			// Built-ins can become available or disappear in an unchanged
			// plugin graph without changing project or plugin revisions.
			CompletionProvider.UpdateBuiltInApiCatalog(builtInApiCatalog);
		}
		// The compile target kind follows the project type, and compilerDebounce is passed through
		// unchanged, null included.
		_backgroundCompiler.NotifySourceChanged(
			generation,
			compilation.Sources,
			compilation.RawSourceByFile,
			compilation.NestedSegments,
			compilation.EventHandlerSources,
			builtInApiCatalog,
			compilation.WebLayoutDiagnostics,
			compilerDebounce,
			project.Type.ToCompilationTargetKind());
	}

	/// <summary>
	/// Only web projects produce a canvas preparation; every other type passes null, which clears
	/// any canvas state.
	/// </summary>
	private void ScheduleCanvasCompilation(
		long generation,
		TelsarenSolution solution,
		TelsarenProject project,
		TimeSpan? compilerDebounce,
		CompilationSources application)
	{
		var canvas = project.Type == ProjectType.Web
			? WebCanvasClientCompiler.Prepare(solution, project, application)
			: null;
		SchedulePreparedCanvasCompilation(generation, project, compilerDebounce, canvas);
	}

	private void SchedulePreparedCanvasCompilation(
		long generation,
		TelsarenProject project,
		TimeSpan? compilerDebounce,
		WebCanvasClientCompiler.PreparedCompilation? prepared)
	{
		// With no preparation or no pages, pending canvas compiles are cancelled and all canvas
		// state is cleared; the combined list is refreshed only if something was actually removed,
		// avoiding a redundant refresh.
		if (prepared is null || prepared.Pages.Count == 0)
		{
			var hadDiagnostics =
				_latestCanvasDiagnostics.Count > 0 ||
				_latestCanvasTypeCheckResult is not null ||
				_latestCanvasCompilationSources is not null ||
				_latestCanvasDiagnosticSources.Count > 0;
			_canvasBackgroundCompiler.CancelPending(generation);
			_latestCanvasDiagnostics = Array.Empty<CompilationError>();
			_latestCanvasTypeCheckResult = null;
			_latestCanvasCompilationSources = null;
			_latestCanvasDiagnosticSources =
				new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (hadDiagnostics)
				RefreshCombinedLiveDiagnostics();
			return;
		}

		// Wraps the prepared canvas output as compilation sources: raw sources are copied into a
		// case-insensitive map, nested segments and source info start empty, and the web canvas
		// client catalog serves as the built-in API catalog.
		var canvasSources = new CompilationSources(
			prepared.Sources.ToList(),
			new Dictionary<string, string>(
				prepared.RawSources,
				StringComparer.OrdinalIgnoreCase),
			new Dictionary<string, List<NestedSourceSegment>>(StringComparer.OrdinalIgnoreCase),
			new Dictionary<string, CompilationSourceInfo>(StringComparer.OrdinalIgnoreCase),
			prepared.EventHandlerSources,
			Telsaren.WebCanvas.Client.WebCanvasClientCatalog.Catalog,
			[],
			prepared.Errors);
		InvalidateDiagnosticsForChangedSources(canvasSources.RawSourceByFile);
		_latestCanvasCompilationSources = canvasSources;
		_latestCanvasDiagnosticSources = canvasSources.RawSourceByFile;
		_canvasBackgroundCompiler.NotifySourceChanged(
			generation,
			canvasSources.Sources,
			canvasSources.RawSourceByFile,
			canvasSources.NestedSegments,
			prepared.EventHandlerSources,
			canvasSources.BuiltInApiCatalog,
			prepared.Errors,
			compilerDebounce,
			CompilationTargetKind.Web);
	}

	/// <summary>
	/// Cancels any earlier discovery run first. A project without test-scoped sources clears test
	/// state and is removed from the test explorer; otherwise a compile runs on the thread pool and
	/// its results are posted back to the UI thread.
	/// </summary>
	private void ScheduleTestDiscovery(
		long generation, TelsarenSolution solution, TelsarenProject project)
	{
		_testDiscoveryCancellation?.Cancel();
		_testDiscoveryCancellation?.Dispose();
		_testDiscoveryCancellation = null;
		var hasTestScope =
			project.Sources.Any(source =>
				source.BuildScope == SourceBuildScope.Test);
		if (!hasTestScope)
		{
			var hadDiagnostics =
				_latestTestDiagnostics.Count > 0 ||
				_latestTestTypeCheckResult is not null ||
				_latestTestCompilationSources is not null ||
				_latestTestDiagnosticSources.Count > 0;
			if (hadDiagnostics)
			{
				_latestTestDiagnostics = [];
				_latestTestTypeCheckResult = null;
				_latestTestCompilationSources = null;
				_latestTestDiagnosticSources =
					new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}

			TestExplorer.RemoveProject(project.Id);
			if (hadDiagnostics)
				RefreshCombinedLiveDiagnostics();
			return;
		}

		_testDiscoveryCancellation = new CancellationTokenSource();
		var cancellationToken = _testDiscoveryCancellation.Token;
		_ = Task.Run(async () =>
		{
			try
			{
				// The delay acts as a debounce: a new schedule within 250 ms cancels this run
				// before the compile starts.
				await Task.Delay(250, cancellationToken);
				// The revision is read before compiling and compared after it, so an edit during
				// the compile discards the result.
				var revision = solution.SolutionRevision;
				var compilation = _testCompilationService.Compile(
					solution,
					project,
					cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();
				if (generation !=
					    Volatile.Read(ref _backgroundCompilationGeneration) ||
				    revision != solution.SolutionRevision)
				{
					return;
				}

				var diagnostics = compilation.Errors.Concat(compilation.Warnings).ToArray();
				// Generation and revision are checked again inside the posted callback, because
				// either may change between posting and running.
				Dispatcher.UIThread.Post(() =>
				{
					if (cancellationToken.IsCancellationRequested ||
					    generation !=
					    	Volatile.Read(ref _backgroundCompilationGeneration) ||
					    revision != solution.SolutionRevision)
					{
						return;
					}

					// Test errors and warnings are kept together; RefreshCombinedLiveDiagnostics
					// later filters out those for application files.
					_latestTestDiagnostics = diagnostics;
					_latestTestDiagnosticSources =
						compilation.CompilationSources.RawSourceByFile;
					_latestTestTypeCheckResult = compilation.TypeCheckResult;
					_latestTestCompilationSources = compilation.CompilationSources;
					if (compilation.Manifest is not null)
						TestExplorer.UpdateDiscovery(compilation.Manifest);
					// New test results can change which completion profile applies when a test
					// source is the active tab.
					ApplyCompletionProfileForActiveSource();
					RefreshCombinedLiveDiagnostics();
				});
			}
			catch (OperationCanceledException)
			{
			}
		}, cancellationToken);
	}

	/// <summary>
	/// Uses the test compilation's catalog, types and descriptions when the active tab is a
	/// test-scoped source and test results exist; otherwise uses the application results if
	/// present; with neither, completion is left unchanged.
	/// </summary>
	private void ApplyCompletionProfileForActiveSource()
	{
		if (ActiveTab is ItemTabViewModel { SourceFile: { BuildScope: SourceBuildScope.Test } }
		    && _latestTestTypeCheckResult is not null
		    && _latestTestCompilationSources is not null)
		{
			CompletionProvider.UpdateBuiltInApiCatalog(
				_latestTestCompilationSources.BuiltInApiCatalog);
			CompletionProvider.UpdateTypeCheckResult(
				_latestTestTypeCheckResult, _latestTestCompilationSources.NestedSegments);
			CompletionProvider.UpdateDescriptions(
				BuildDescriptionMap(_latestTestCompilationSources.Sources));
			RebuildCanonicalTypeNames(_latestTestTypeCheckResult);
			RebuildCanonicalMemberNames(_latestTestTypeCheckResult);
			return;
		}

		if (_latestApplicationTypeCheckResult is not null)
		{
			if (_latestApplicationBuiltInApiCatalog is not null)
				CompletionProvider.UpdateBuiltInApiCatalog(_latestApplicationBuiltInApiCatalog);
			CompletionProvider.UpdateTypeCheckResult(
				_latestApplicationTypeCheckResult, _latestNestedSegments);
			if (_latestSources is not null)
				CompletionProvider.UpdateDescriptions(BuildDescriptionMap(_latestSources));
			RebuildCanonicalTypeNames(_latestApplicationTypeCheckResult);
			RebuildCanonicalMemberNames(_latestApplicationTypeCheckResult);
		}
	}

	/// <summary>
	/// Does nothing while live error checking is off or a run is busy. Raw sources are merged in
	/// order application, test, canvas, so for a key present in more than one map (compared
	/// case-insensitively) the later map's text wins.
	/// </summary>
	private void RefreshCombinedLiveDiagnostics()
	{
		if (!_liveErrorChecking ||
		    IsRunBusy) return;

		var combinedRawSources = new Dictionary<string, string>(
			StringComparer.OrdinalIgnoreCase);

		if (_latestRawSources is not null)
		{
			foreach (var source in _latestRawSources)
				combinedRawSources[source.Key] = source.Value;
		}

		foreach (var source in _latestTestDiagnosticSources)
			combinedRawSources[source.Key] = source.Value;
		foreach (var source in _latestCanvasDiagnosticSources)
			combinedRawSources[source.Key] = source.Value;

		// The test compilation checks the application's sources again; their diagnostics are the
		// application compilation's, so only those of the other (test-scoped) sources are added.
		ReplaceAnalysisDiagnostics(
			_latestApplicationDiagnostics
				.Concat(_latestCanvasDiagnostics)
				.Concat(_latestTestDiagnostics.Where(diagnostic => _latestRawSources?.ContainsKey(diagnostic.File) != true)),
			combinedRawSources);
	}

	/// <summary>
	/// Cancels in-flight preparation, atomically increments the shared counter, and asks both
	/// background compilers to cancel pending work for the new generation. Every result path
	/// compares its captured value with this counter.
	/// </summary>
	private long BeginBackgroundCompilationGeneration()
	{
		_editorCompilationPreparationCancellation?.Cancel();
		var generation = Interlocked.Increment(ref _backgroundCompilationGeneration);
		_backgroundCompiler.CancelPending(generation);
		_canvasBackgroundCompiler.CancelPending(generation);
		return generation;
	}

	/// <summary>
	/// A generation of 0, as returned when nothing was scheduled, never counts as current.
	/// </summary>
	private bool IsCurrentBackgroundCompilationGeneration(long generation) =>
		generation > 0 && generation == Volatile.Read(ref _backgroundCompilationGeneration);

	private long InvalidateBackgroundCompilation() =>
		BeginBackgroundCompilationGeneration();

	internal void CancelBackgroundCompilationForTests() => InvalidateBackgroundCompilation();

	/// <summary>
	/// Maps each parent module name (case-insensitive) to the names of files that declare it,
	/// taking shared code first and then the project's sources. Files without a parent module are
	/// skipped, and a repeated name is listed twice. With no solution, the map is empty.
	/// </summary>
	private Dictionary<string, List<string>> BuildNestedTypeMap(TelsarenProject project)
	{
		var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		void CollectFromFiles(IEnumerable<SourceFile> files)
		{
			foreach (var f in files)
			{
				if (!string.IsNullOrEmpty(f.ParentModule))
				{
					if (!map.TryGetValue(f.ParentModule, out var list))
					{
						list = new List<string>();
						map[f.ParentModule] = list;
					}
					list.Add(f.Name);
				}
			}
		}

		if (CurrentSolution is null) return map;

		CollectFromFiles(CurrentSolution.SharedCode);
		CollectFromFiles(project.Sources);

		return map;
	}

	private void SelectAndEditNewNode(SourceFile sourceFile, bool initialNameEdit = false, bool activateCodeEditor = false)
	{
		// In this mode the new item opens in its editor and the navigator selection is left
		// untouched.
		if (activateCodeEditor)
		{
			// The new item opens in its code editor instead of the inspector's name field.
			OpenFile(sourceFile);
			if (ActiveTab is ItemTabViewModel tab)
				ShowCodeViewForCodeEditing(tab);
			return;
		}
		ActiveTab = NavigatorTab;
		// The first root containing the file wins; if none does, the navigator tab stays active
		// with the selection unchanged.
		foreach (var groupNode in NavigatorNodes)
		{
			var result = FindNodeBySourceFile(groupNode, sourceFile);
			if (result is not null)
			{
				SelectedNavigatorNode = result;
				if (initialNameEdit)
					Inspector.BeginInitialSourceNameEdit();
				SelectNodeRequested?.Invoke(result);
				Inspector.RequestFocusName();
				return;
			}
		}
	}

	private void RebuildNavigator(bool preserveExpansion = true, bool preserveSelection = false, bool preservePluginDetails = false)
	{
		var expansionState = preserveExpansion
			? CaptureNavigatorExpansionState()
			: new Dictionary<string, bool>();
		var selected = preserveSelection ? SelectedNavigatorNode : null;
		// Details are keyed by project and package id; if several leaves share a key, the first
		// one's details are kept.
		var pluginDetails = preservePluginDetails
			? NavigatorNodes.SelectMany(FlattenNavigator)
				.Where(node => node.NodeKind == NavigatorNodeKind.PluginLeaf && node.PluginPackageId is not null && node.PluginDetails is not null)
				.GroupBy(node => (node.Project, node.PluginPackageId))
				.ToDictionary(group => group.Key, group => group.First().PluginDetails)
			: null;
		NavigatorNodes.Clear();
		try
		{
			RebuildNavigatorNodes(expansionState);
		}
		finally
		{
			if (pluginDetails is not null)
			{
				foreach (var node in NavigatorNodes.SelectMany(FlattenNavigator))
				{
					if (node.NodeKind == NavigatorNodeKind.PluginLeaf &&
					    pluginDetails.TryGetValue((node.Project, node.PluginPackageId), out var details))
						node.PluginDetails = details;
				}
			}
			if (selected is not null)
			{
				// The rebuilt tree has new nodes: the one showing the same item takes the selection.
				SelectedNavigatorNode = NavigatorNodes.SelectMany(FlattenNavigator).FirstOrDefault(node =>
					node.NodeKind == selected.NodeKind &&
					ReferenceEquals(node.Project, selected.Project) &&
					(selected.SourceFile is not null
						? ReferenceEquals(node.SourceFile, selected.SourceFile)
						: selected.ImageAsset is not null
							? ReferenceEquals(node.ImageAsset, selected.ImageAsset)
							: selected.ProjectResourceFile is not null
								? ReferenceEquals(node.ProjectResourceFile, selected.ProjectResourceFile)
								: string.Equals(node.FolderPath, selected.FolderPath, StringComparison.OrdinalIgnoreCase) &&
								  string.Equals(node.Name, selected.Name, StringComparison.Ordinal)));
			}
		}
	}

	/// <summary>
	/// Pre-order walk: the node itself, then each child's subtree depth-first.
	/// </summary>
	private static IEnumerable<NavigatorNodeViewModel> FlattenNavigator(NavigatorNodeViewModel node) =>
		node.Children.SelectMany(FlattenNavigator).Prepend(node);

	/// <summary>
	/// Builds one solution root holding the Shared node, IDE scripts, then each project sorted
	/// case-insensitively by name. A project's Tests node appears only when it has test-scoped
	/// sources, and it lists no empty folders.
	/// </summary>
	private void RebuildNavigatorNodes(Dictionary<string, bool> expansionState)
	{
		if (CurrentSolution is null)
		{
			RefreshOpenTabIdentities();
			return;
		}

		var solutionNode = new NavigatorNodeViewModel
		{
			Name = CurrentSolution.Name,
			NodeKind = NavigatorNodeKind.SolutionRoot
		};

		var sharedNode = new NavigatorNodeViewModel
		{
			Name = "Shared",
			NodeKind = NavigatorNodeKind.SharedCodeFolder
		};
		// Shared icons are resolved against shared code alone, while each project's icons are
		// resolved against shared code plus its own sources.
		var sharedControlIcons = BuildNavigatorControlIconMap(
			CurrentSolution.SharedCode,
			CurrentSolution.SharedCode);
		BuildFolderTree(
			sharedNode,
			CurrentSolution.SharedCode,
			null,
			CurrentSolution.EmptySharedFolders,
			sharedControlIcons);
		BuildAssetTree(sharedNode, CurrentSolution.SharedImageAssets, null);
		BuildProjectResourceTree(sharedNode, CurrentSolution.SharedResourceFiles, null);
		BuildPluginTree(sharedNode, null);
		solutionNode.Children.Add(sharedNode);
		BuildSolutionIdeScriptTree(solutionNode);

		foreach (var project in CurrentSolution.Projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
		{
			var projectNode = new NavigatorNodeViewModel
			{
				Name = project.Name,
				NodeKind = NavigatorNodeKind.ProjectFolder,
				Project = project,
				IsActiveProject = ReferenceEquals(project, ActiveProject)
			};
			var projectControlIcons = BuildNavigatorControlIconMap(
				project.Sources,
				CurrentSolution.SharedCode.Concat(project.Sources));
			var applicationSources = project.Sources
				.Where(source => source.BuildScope == SourceBuildScope.Application)
				.ToArray();
			var testSources = project.Sources
				.Where(source => source.BuildScope == SourceBuildScope.Test)
				.ToArray();
			BuildFolderTree(
				projectNode,
				applicationSources,
				project,
				project.EmptyFolders,
				projectControlIcons);
			if (testSources.Length > 0)
			{
				var testsNode = new NavigatorNodeViewModel
				{
					Name = "Tests",
					NodeKind = NavigatorNodeKind.TestsRoot,
					Project = project,
					BuildScope = SourceBuildScope.Test
				};
				BuildFolderTree(
					testsNode,
					testSources,
					project,
					new List<string>(),
					projectControlIcons);
				projectNode.Children.Add(testsNode);
			}
			BuildAssetTree(projectNode, project.ImageAssets, project);
			BuildProjectResourceTree(projectNode, project.ResourceFiles, project);
			BuildPluginTree(projectNode, project);
			BuildApplicationThemeTree(projectNode, project);
			projectNode.Children.Add(new NavigatorNodeViewModel
			{
				Name = "Localisation",
				NodeKind = NavigatorNodeKind.Localisation,
				Project = project
			});
			solutionNode.Children.Add(projectNode);
		}

		// Defaults are applied first so that the captured expansion state overrides them.
		ApplyDefaultExpansion(solutionNode);
		RestoreExpansionState(solutionNode, expansionState);
		NavigatorNodes.Add(solutionNode);
		// One line per module or web page, sorted ordinally, so the text changes only when such an
		// item is added, removed, or changes id, name, namespace or parent module id; renaming a
		// module, for example, changes its line and refreshes open web designers.
		var definitionCatalogue = string.Join("\n", CurrentSolution.Projects
			.SelectMany(project => project.Sources
				.Where(source =>
					source.Kind is SourceKind.Module or SourceKind.WebPage)
				.Select(source =>
					project.Id + ":" + source.Id + ":" + source.Name +
					":" + source.Namespace + ":" + source.ParentModuleId))
			.OrderBy(identity => identity, StringComparer.Ordinal));
		if (_navigationDefinitionCatalogue != definitionCatalogue)
		{
			_navigationDefinitionCatalogue = definitionCatalogue;
			foreach (var webPage in OpenTabs.OfType<ItemTabViewModel>()
				         .Where(tab => tab.IsWebDesignerFile))
			{
				webPage.WebDesigner?.RefreshNavigationDefinitions();
			}
		}
		// The last git snapshot is applied to the new nodes at once, before the fresh git state is
		// requested.
		ApplyGitChangeSnapshotToNavigator();
		BeginRefreshGitChangeState(debounce: false);
		RefreshOpenTabIdentities();
	}

	/// <summary>
	/// Selects the active project's node, or clears the selection when there is no active project
	/// or no node for it; the view is asked to show it only on request.
	/// </summary>
	private void SelectActiveProjectNavigatorNode(bool requestViewSelection)
	{
		if (ActiveProject is null)
		{
			SelectedNavigatorNode = null;
			return;
		}

		foreach (var groupNode in NavigatorNodes)
		{
			var result = FindNodeByProject(groupNode, ActiveProject);
			if (result is not null)
			{
				SelectedNavigatorNode = result;
				if (requestViewSelection)
					SelectNodeRequested?.Invoke(result);
				return;
			}
		}

		SelectedNavigatorNode = null;
	}

	private Dictionary<string, bool> CaptureNavigatorExpansionState()
	{
		var state = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		foreach (var groupNode in NavigatorNodes)
			CaptureNavigatorExpansionState(groupNode, state);
		return state;
	}

	/// <summary>
	/// Each node is stored under its current key, overwriting any earlier entry, and under its
	/// legacy key only if that key is not already present, so the first node seen with a given
	/// legacy key wins.
	/// </summary>
	private static void CaptureNavigatorExpansionState(
		NavigatorNodeViewModel node,
		Dictionary<string, bool> state)
	{
		state[GetNavigatorExpansionKey(node)] = node.IsExpanded;
		state.TryAdd(GetLegacyNavigatorExpansionKey(node), node.IsExpanded);
		foreach (var child in node.Children)
			CaptureNavigatorExpansionState(child, state);
	}
}
