/*
 * Turns editor, test-explorer, run and debugger UI actions into calls on the rest of the view
 * model. Declaration commands insert snippets into the document through AddNativeDecl, and
 * RemoveWatch deletes the matching declaration text. Test commands turn the selected or caret test
 * into TestPlanItem records and hand them to StartTestRunAsync, sometimes writing a report
 * afterwards without awaiting it. Stepping commands drain queued UI-thread work before calling the
 * Debugger. Many commands share one state pair: ShowBottomPanel is set to true, then
 * SelectedBottomPanel picks the tab by a string key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Runtime;
using Telsaren.Studio;
using Telsaren.Studio.Automation;
using Telsaren.Testing;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Each of these passes a kind keyword and a source snippet to AddNativeDecl; the container,
	/// menu bar and toolbar commands share the CanAddDesktopSource guard.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanAddWebRequestHandler))] private void AddWebRequestHandler() => AddNativeDecl("webrequesthandler", ".DeclareWebRequestHandler()");
	[RelayCommand(CanExecute = nameof(CanAddDesktopSource))] private void AddContainer() => AddNativeDecl("container", ".DeclareContainer(\"Name\")");
	[RelayCommand(CanExecute = nameof(CanAddDesktopSource))] private void AddMenuBar() => AddNativeDecl("menubar", ".DeclareMenu(\"Name\")");
	[RelayCommand(CanExecute = nameof(CanAddDesktopSource))] private void AddToolbar() => AddNativeDecl("toolbar", ".DeclareToolbar(\"Name\")");
	[RelayCommand(CanExecute = nameof(CanAddWatch))] private void AddWatch() => AddNativeDecl("watch", ".DeclareWatch(nil, Label: \"Watch\")");

	/// <summary>
	/// Deletes a watch by removing its declaration from the document text, not just from the list;
	/// it needs a parse result because the declaration records it searches come from parsing.
	/// </summary>
	[RelayCommand]
	private void RemoveWatch(WatchExpressionEntry? watch)
	{
		if (watch is null || !HasParseResult) return;
		// The scan runs from the end and returns after the first hit, so if several watch
		// declarations share the name, only the last record is removed; with no hit, neither the
		// text nor ExpressionWatches changes.
		for (int i = _declRecords.Count - 1; i >= 0; i--)
		{
			var d = _declRecords[i];
			if (d.NativeDeclInfo?.Kind != NativeDeclKind.Watch) continue;
			if (d.Name != watch.Name) continue;
			// The removed length is end minus start, so a range of 120 to 150 deletes 30
			// characters.
			var (start, end) = GetDeclTextRange(d);
			Document.Remove(start, end - start);
			ExpressionWatches.Remove(watch);
			// Runs after both the text edit and the list removal, so the watch list is rebuilt
			// against the already-shortened document.
			SyncWatchesFromDeclarations();
			return;
		}
	}

	/// <summary>
	/// Unlike RemoveWatch, this empties only the in-memory watch list and cached values; watch
	/// declarations in the document text stay.
	/// </summary>
	[RelayCommand] private void ClearWatches() { ExpressionWatches.Clear(); _lastWatchValues.Clear(); }

	/// <summary>
	/// These three differ only in the string key that selects the bottom-panel tab.
	/// </summary>
	[RelayCommand] private void ShowDebuggerVariables() { ShowBottomPanel = true; SelectedBottomPanel = "Variables"; }
	[RelayCommand] private void ShowDebuggerWatches() { ShowBottomPanel = true; SelectedBottomPanel = "Watches"; }
	[RelayCommand] private void ShowDebuggerWatchpoints() { ShowBottomPanel = true; SelectedBottomPanel = "Watchpoints"; }

	/// <summary>
	/// Only User or Output variables qualify, and any name starting with "self" is excluded; the
	/// check is ordinal, so "selfish" is rejected while "Self" passes.
	/// </summary>
	private bool CanAddWatchpoint => CanDebug
		&& SelectedVariable != null
		&& SelectedVariable.Classification is VariableClassification.User or VariableClassification.Output
		&& !SelectedVariable.Name.StartsWith("self", StringComparison.Ordinal);

	[RelayCommand(CanExecute = nameof(CanAddWatchpoint))]
	private void AddWatchpoint()
	{
		// Re-checked because executing a RelayCommand does not re-evaluate its CanExecute, so the
		// selection may have been cleared since.
		if (SelectedVariable is null) return;
		Debugger.SetWatchpoint(SelectedVariable.Name);
		ShowBottomPanel = true;
		SelectedBottomPanel = "Watchpoints";
	}

	/// <summary>
	/// Watchpoints are removed by variable name, so any entry carrying the same VarName targets the
	/// same watchpoint.
	/// </summary>
	[RelayCommand]
	private void RemoveWatchpoint(WatchpointEntry? wp)
	{
		if (wp is null) return;
		Debugger.RemoveWatchpoint(wp.VarName);
	}

	/// <summary>
	/// Despite its name this never hides anything; it does the same as ShowAllBreakpoints.
	/// </summary>
	[RelayCommand]
	private void ToggleBreakpointMenu()
	{
		ShowBottomPanel = true;
		SelectedBottomPanel = "Breakpoints";
	}

	[RelayCommand]
	private void ClearAllBreakpoints()
	{
		_externalBreakpoints.Clear();
		// Only the current document's entry in the per-file map is dropped, looked up by its
		// normalized path; other files keep theirs, and with no DocPath the map is left alone.
		if (DocPath is not null) _externalBreakpointLinesByFile.Remove(NormalizeDocPath(DocPath));
		// Pushes the now-empty set to the debugger so it stops on none of the cleared lines.
		SyncBreakpointsToDebugger();
	}

	[RelayCommand]
	private void ShowAllBreakpoints()
	{
		ShowBottomPanel = true;
		SelectedBottomPanel = "Breakpoints";
	}

	#region Test explorer commands

	[RelayCommand]
	private async Task RunAllTestsActiveProjectAsync()
	{
		var cfg = ActiveTestProjectConfig;
		// Delegates to DiscoverAndShowTestsAsync for the active project's file only.
		if (cfg is null || string.IsNullOrEmpty(cfg.FilePath)) { AppendOutput("No active test project."); return; }
		await DiscoverAndShowTestsAsync(cfg.FilePath, TestScope.ActiveProject);
	}

	[RelayCommand]
	private async Task RunAllTestsSolutionAsync()
	{
		// Projects are handled one at a time in order, each awaited; only Test-type projects with
		// a file path are included.
		if (TestOrder?.SoftwareTestProjects is null || TestOrder.SoftwareTestProjects.Count == 0)
		{ AppendOutput("No test projects in solution."); return; }
		foreach (var p in TestOrder.SoftwareTestProjects)
			if (p.ProjectType == ProjectType.Test && !string.IsNullOrEmpty(p.FilePath))
				await DiscoverAndShowTestsAsync(p.FilePath, TestScope.Solution);
	}

	/// <summary>
	/// Runs the test declaration whose name literal sits at the cursor in the active editor.
	/// Searches discovered tests across all loaded test projects.
	/// </summary>
	[RelayCommand]
	private async Task RunTestAtCaretAsync()
	{
		// A null name means the caret is not on a test declaration, so nothing runs.
		var name = TestNameAtCaret();
		if (name is null)
		{
			AppendOutput("No test declaration at cursor.");
			return;
		}

		// Wait for discovery to settle if the panel just got focused.
		if (ShowTestsPanel && (TestProjects.Count == 0 && !TestDiscoveryInProgress))
			RequestTestsRefresh();
		while (TestDiscoveryInProgress) await Task.Delay(50);

		// The first ordinal name match across all projects wins, so if two projects declare a test
		// with the same name, the one earlier in TestProjects runs.
		var match = TestProjects
			.SelectMany(p => p.Tests)
			.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal));
		if (match is null)
		{
			AppendOutput($"No discovered test matching '{name}'. Try Run All Tests first.");
			return;
		}

		// The type name of the declaration doubles as the fully qualified name of the plan item.
		var run = new TestPlanItem
		{
			FilePath = match.ProjectPath,
			FullyQualifiedName = match.DeclTypeName,
			DisplayName = match.Name,
		};
		var results = await StartTestRunAsync(TestScope.SingleTest, new[] { run });
		// The report write is started but not awaited, so the command finishes without waiting for
		// it; an empty result list writes no report.
		if (results.Count > 0) _ = WriteTestReportIfConfiguredAsync(results);
	}

	[RelayCommand]
	private async Task DebugTestAtCaretAsync()
	{
		var name = TestNameAtCaret();
		if (name is null)
		{
			AppendOutput("No test declaration at cursor.");
			return;
		}
		while (TestDiscoveryInProgress) await Task.Delay(50);
		var match = TestProjects.SelectMany(p => p.Tests)
			.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal));
		if (match is null) { AppendOutput($"No discovered test matching '{name}'."); return; }
		var debugItem = new TestPlanItem
		{
			FilePath = match.ProjectPath,
			FullyQualifiedName = match.DeclTypeName,
			DisplayName = match.Name,
		};
		// Runs the single test under the debugger; the results are not used and no report is
		// written.
		await StartTestRunAsync(TestScope.SingleTest, new[] { debugItem }, inDebugger: true);
	}

	/// <summary>
	/// Re-runs every test that the previous run reported as failed.
	/// </summary>
	[RelayCommand]
	private async Task RerunFailedTestsAsync()
	{
		// Every Failed test from every project is collected and sent in one StartTestRunAsync
		// call, still under the SingleTest scope.
		var failed = TestProjects
			.SelectMany(p => p.Tests)
			.Where(t => t.State == TestNodeState.Failed)
			.ToList();
		if (failed.Count == 0)
		{
			AppendOutput("No failed tests to re-run. Run the suite first.");
			return;
		}
		var items = failed.Select(t => new TestPlanItem
		{
			FilePath = t.ProjectPath,
			FullyQualifiedName = t.DeclTypeName,
			DisplayName = t.Name,
		}).ToList();
		var results = await StartTestRunAsync(TestScope.SingleTest, items);
		if (results.Count > 0) _ = WriteTestReportIfConfiguredAsync(results);
	}

	[RelayCommand]
	private async Task RunSelectedTestAsync()
	{
		// Dispatch on the selection kind:
		//   * DeclNode -> run the test if its inner kind is Test, otherwise just
		//                 reveal its definition in the editor.
		//   * Test     -> run it now (fast path).
		var sel = SelectedTest;
		// A null selection or a node that is already Running does nothing, so repeated clicks do
		// not start a second run of it.
		if (sel is null || sel.State == TestNodeState.Running) return;

		if (sel is DeclNode decl)
		{
			// A declaration that is not a test, or has no project path, is opened in the editor
			// instead of run.
			if (decl.Kind != DeclKind.Test || decl.ProjectPath is null)
			{
				OpenSelectedTestDeclaration();
				return;
			}
			// A null DeclTypeName becomes an empty string here, unlike the leaf and case branches,
			// which pass the value as it is.
			var directItem = new TestPlanItem
			{
				FilePath = decl.ProjectPath,
				FullyQualifiedName = decl.DeclTypeName ?? "",
				DisplayName = decl.Name,
			};
			var results = await StartTestRunAsync(TestScope.SingleTest, new[] { directItem });
			if (results.Count > 0) _ = WriteTestReportIfConfiguredAsync(results);
			return;
		}

		// Leaf nodes and case nodes are run the same way, each as a one-item plan with a report
		// when results come back.
		if (sel is TestLeafNode leaf)
		{
			var leafItem = new TestPlanItem
			{
				FilePath = leaf.ProjectPath,
				FullyQualifiedName = leaf.DeclTypeName,
				DisplayName = leaf.Name,
			};
			var leafResults = await StartTestRunAsync(TestScope.SingleTest, new[] { leafItem });
			if (leafResults.Count > 0) _ = WriteTestReportIfConfiguredAsync(leafResults);
			return;
		}

		if (sel is TestCaseNode t)
		{
			var legacyItem = new TestPlanItem
			{
				FilePath = t.ProjectPath,
				FullyQualifiedName = t.DeclTypeName,
				DisplayName = t.Name,
			};
			var legacyResults = await StartTestRunAsync(TestScope.SingleTest, new[] { legacyItem });
			if (legacyResults.Count > 0) _ = WriteTestReportIfConfiguredAsync(legacyResults);
		}
	}

	[RelayCommand]
	private async Task DebugSelectedTestAsync()
	{
		// Mirrors RunSelectedTestAsync but spawns the .oxb under nativedbg so
		// the user can stop at breakpoints inside the test body.
		var sel = SelectedTest;
		// Unlike RunSelectedTestAsync, there is no Running check, and a non-test declaration does
		// nothing rather than opening its source.
		if (sel is DeclNode decl)
		{
			if (decl.Kind != DeclKind.Test || decl.ProjectPath is null) return;
			var directItem = new TestPlanItem
			{
				FilePath = decl.ProjectPath,
				FullyQualifiedName = decl.DeclTypeName ?? "",
				DisplayName = decl.Name,
			};
			await StartTestRunAsync(TestScope.SingleTest, new[] { directItem }, inDebugger: true);
			return;
		}
		if (sel is TestLeafNode leaf)
		{
			var leafItem = new TestPlanItem
			{
				FilePath = leaf.ProjectPath,
				FullyQualifiedName = leaf.DeclTypeName,
				DisplayName = leaf.Name,
			};
			await StartTestRunAsync(TestScope.SingleTest, new[] { leafItem }, inDebugger: true);
			return;
		}
		// Any other selection, including null, returns without starting anything.
		if (sel is not TestCaseNode t) return;
		var item = new TestPlanItem
		{
			FilePath = t.ProjectPath,
			FullyQualifiedName = t.DeclTypeName,
			DisplayName = t.Name,
		};
		await StartTestRunAsync(TestScope.SingleTest, new[] { item }, inDebugger: true);
	}

	[RelayCommand]
	private void StopTests() => StopTestRun();

	[RelayCommand]
	private void OpenSelectedTestDeclaration()
	{
		// Declaration and leaf nodes count only with a project path, while a TestCaseNode is taken
		// as it is; anything else yields a null path.
		var slot = SelectedTest switch
		{
			DeclNode d when d.ProjectPath is not null => (ProjectPath: (string?)d.ProjectPath, Column: d.Column, Line: d.Line),
			TestLeafNode l when l.ProjectPath is not null => (ProjectPath: (string?)l.ProjectPath, Column: l.Column, Line: l.Line),
			TestCaseNode t => (ProjectPath: (string?)t.ProjectPath, Column: t.Column, Line: t.Line),
			_ => (ProjectPath: (string?)null, Column: 0, Line: 0)
		};
		if (slot.ProjectPath is { Length: > 0 } path)
		{
			OpenDocument(path, queueJumpToDefinition: false, caret: new EditorCaretRecord
			{
				Line = Math.Max(0, slot.Line - 1),
				Column = Math.Max(0, slot.Column - 1)
			});
		}
	}

	/// <summary>
	/// These commands differ only in which field the picker reads from the selected test.
	/// </summary>
	[RelayCommand] private async Task CopySelectedTestFailureAsync() => await CopySelectedTestFieldAsync(t => t.ErrorText);
	[RelayCommand] private async Task CopySelectedTestNameAsync() => await CopySelectedTestFieldAsync(t => t.Name);
	[RelayCommand] private async Task CopySelectedTestCliFilterAsync() => await CopySelectedTestFieldAsync(t => t.FullyQualifiedName);

	/// <summary>
	/// Only a TestCaseNode can be copied; declaration and leaf selections get the prompt message,
	/// and empty text or a missing clipboard ends the copy silently.
	/// </summary>
	private async Task CopySelectedTestFieldAsync(Func<TestCaseNode, string> picker)
	{
		if (SelectedTest is not TestCaseNode t) { AppendOutput("Select a test row first."); return; }
		var text = picker(t);
		if (string.IsNullOrEmpty(text)) return;
		var topLevel = TopLevel.GetTopLevel(_mainWindow);
		if (topLevel?.Clipboard is null) return;
		await topLevel.Clipboard.SetTextAsync(text);
		AppendOutput($"Copied: {text}");
	}

	#endregion

	/// <summary>
	/// CanRun, CanBuild and CanPublish use the same condition: nothing running, nothing building,
	/// and an active project.
	/// </summary>
	private bool CanRun => !IsRunning && !IsBuilding && ActiveProject != null;
	[RelayCommand(CanExecute=nameof(CanRun))] private async Task RunAsync() => await RunAsync(null);
	[RelayCommand] private async Task RunRemotelyAsync(RunTargetItem? target) => await RunRemotelyAsync(target, null);
	[RelayCommand] private async Task ProfileAppAsync() => await ProfileAppAsync(null);
	[RelayCommand] private async Task ProfileRemotelyAsync(RunTargetItem? target) => await ProfileRemotelyAsync(target, null);
	[RelayCommand] private void Stop() => StopProcess();
	/// <summary>
	/// Opening the web app needs a running local-web target with a non-blank URL.
	/// </summary>
	private bool CanOpenWebApp => IsRunning && RunTargetMode == RunTargetModes.LocalWeb && !string.IsNullOrWhiteSpace(WebAppUrlText);
	[RelayCommand(CanExecute = nameof(CanOpenWebApp))] private void OpenWebApp() => OpenWebApp(null);
	/// <summary>
	/// Cancelling needs an active build and its cancellation source, since CancelBuildCore is
	/// expected to use it.
	/// </summary>
	private bool CanCancelBuild => IsBuilding && _buildCts is not null;
	[RelayCommand(CanExecute=nameof(CanCancelBuild))] private void CancelBuild() => CancelBuildCore();
	private bool CanBuild => !IsRunning && !IsBuilding && ActiveProject is not null;
	[RelayCommand(CanExecute=nameof(CanBuild))] private async Task BuildAsync() => await BuildCommandAsync();
	private bool CanPublish => !IsRunning && !IsBuilding && ActiveProject is not null;
	[RelayCommand(CanExecute=nameof(CanPublish))] private async Task PublishAsync() => await PublishCoreAsync();

	// Debug/run control commands
	[RelayCommand]
	private void ContinueExecution()
	{
		// Let the control channel clear the active tab's snapshot AFTER the
		// VM acknowledges resume, so the editor marker survives the UI call
		// and the next stop repaints.
		Debugger.Continue();
	}

	/// <summary>
	/// Breakpoints are synced first so edits made while stopped reach the debugger before it
	/// resumes or pauses.
	/// </summary>
	[RelayCommand]
	private void ResumePauseDebugging()
	{
		SyncBreakpointsToDebugger();

		// While the debug-run dialog is active, this finishes that flow instead of toggling pause,
		// then returns.
		if (_debugRunDialogActive)
		{
			RunStatus = "Resuming";
			if (!Debugger.Attached)
			{
				_debugRunDialogActive = false;
				Debugger.Continue();
				if (!Debugger.IsPaused)
				{
					// After continuing, the status is Running if the process is still alive and
					// Completed otherwise, and the statement marker is cleared.
					RunStatus = IsRunning ? "Running" : "Completed";
					SetNoSelectedStatement();
				}
				else
					RunStatus = "Paused";
			}
			else
			{
				if (Debugger.Attached)
				{
					_debugRunDialogActive = false;
					// When attached, the run goes to the temporary breakpoints, and the temporary
					// list is emptied after the call so later runs start without them.
					Debugger.RunToBreakpoint(Debugger.Config.TemporaryBreakpoints);
					Debugger.Config.TemporaryBreakpoints.Clear();
				}

				RunStatus = Debugger.IsPaused ? "Paused" : "Running";
			}

			return;
		}

		// Resume when paused, otherwise pause
		if (Debugger.IsPaused)
			Debugger.Continue();
		else
			Debugger.Pause();
	}

	[RelayCommand]
	private void Pause() => Debugger.Pause();

	/// <summary>
	/// The same drain-then-step order is used by StepInto, StepOut and RunToCursorAsync below.
	/// </summary>
	[RelayCommand]
	private void StepOver()
	{
		// Work around a race between AvalonEdit's scroll layout and the
		// UI-thread continuation of the toolbar/Debug-menu click: by the
		// time the VM-thread reply lands and bumps _stepToken (which drives
		// ScrollTabToLine through the binding chain), the UI sync context
		// can still be carrying a pending pre-step layout pass. Pumping an
		// Idle-priority job before the VM enqueues the step guarantees the
		// prior iteration's layout is settled, so the token-driven scroll
		// sees a stable ViewportHeight.
		//
		// Only do this on the UI thread — tests call Debugger.StepOver()
		// directly and never hit this path.
		if (Dispatcher.UIThread.CheckAccess())
			Dispatcher.UIThread.RunJobs(DispatcherPriority.Loaded);
		// Called after the drain, so the step is queued only once earlier layout jobs have run.
		Debugger.StepOver();
	}

	[RelayCommand]
	private void StepInto()
	{
		// Same UI-thread drain as StepOver, skipped off the UI thread.
		if (Dispatcher.UIThread.CheckAccess())
			Dispatcher.UIThread.RunJobs(DispatcherPriority.Loaded);
		Debugger.StepInto();
	}

	[RelayCommand]
	private void StepOut()
	{
		if (Dispatcher.UIThread.CheckAccess())
			Dispatcher.UIThread.RunJobs(DispatcherPriority.Loaded);
		Debugger.StepOut();
	}

	[RelayCommand]
	private async Task RunToCursorAsync()
	{
		if (Dispatcher.UIThread.CheckAccess())
			Dispatcher.UIThread.RunJobs(DispatcherPriority.Loaded);
		// Awaited, unlike the other step commands, because the debugger call is asynchronous.
		await Debugger.RunToCursorAsync();
	}

	[RelayCommand]
	private void SelectBottomPanel(string? panel)
	{
		// A null or empty key is ignored, leaving the panel visibility and tab unchanged.
		if (string.IsNullOrEmpty(panel)) return;
		ShowBottomPanel = true;
		SelectedBottomPanel = panel;
	}

	[RelayCommand] private void ShowOutputPanel() { ShowBottomPanel = true; SelectedBottomPanel = "Output"; }
	[RelayCommand] private void ShowErrorsPanel() { ShowBottomPanel = true; SelectedBottomPanel = "Errors"; }
	[RelayCommand] private void ShowDebuggerPanel() { ShowBottomPanel = true; SelectedBottomPanel = "Debugger"; }
	[RelayCommand] private void ShowBreakpointsPanel() { ShowBottomPanel = true; SelectedBottomPanel = "Breakpoints"; }
	/// <summary>
	/// The key is the type name "SearchPanelViewModel" rather than a short label like the other
	/// tabs.
	/// </summary>
	[RelayCommand] private void ShowSearchPanel() { ShowBottomPanel = true; SelectedBottomPanel = nameof(SearchPanelViewModel); }
	[RelayCommand] private void ShowSymbolInfoPanel() { ShowBottomPanel = true; SelectedBottomPanel = "SymbolInfo"; }
	[RelayCommand] private void ShowPragmasPanel() { ShowBottomPanel = true; SelectedBottomPanel = "Pragmas"; }
	[RelayCommand] private void ShowProfilerPanel() { ShowBottomPanel = true; SelectedBottomPanel = "Profiler"; }
	/// <summary>
	/// Besides showing the tab, this selects the Explorer sub-tab and asks for a test refresh each
	/// time.
	/// </summary>
	[RelayCommand] private void FocusTestExplorer()
	{
		ShowBottomPanel = true;
		SelectedBottomPanel = "TestExplorer";
		TestActiveTab = TestActiveTabChoice.Explorer;
		RequestTestsRefresh();
	}
	#region Profiler panel commands

	/// <summary>
	/// Rows are rebuilt only if a session is still selected after the list is emptied.
	/// </summary>
	[RelayCommand] private void ClearProfileSessions() { ProfileSessions.Clear(); if (SelectedProfileSession != null) RebuildSelectedProfileRows(); }

	#endregion
}
