/*
 * Extends the main window view model with three workflows that share its current solution, undo
 * manager and open tabs. A missing plugin version is replaced by an installed one through graph
 * lookups, previews and confirmations, and every wait is followed by a check that nothing it
 * relied on has changed. Lexer tokens and parsed members are turned into a per-line map of
 * declaration text and value tokens for search. A semantic rename snapshots the solution, previews
 * on a background thread and lets a dialog review candidates. It then re-verifies the revision,
 * settings and disk state, applies everything through one undo transaction and refreshes the
 * views. Undo and redo are blocked while solution IDE script edits cannot be applied from the
 * active tab.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Does nothing when there are no options or no handler is attached. The handler's answer is
	/// acted on only if it is non-null and is contained in the offered list, so a foreign or stale
	/// option is ignored.
	/// </summary>
	public async Task OfferPluginVersionSwitchAsync(IReadOnlyList<PluginVersionSwitchOption> options)
	{
		if (options.Count == 0 || RequestPluginVersionSwitch == null)
			return;
		PluginVersionSwitchOption option = await RequestPluginVersionSwitch(options);
		if (option != null && options.Contains(option))
			await SwitchUnavailablePluginAsync(option);
	}
	/// <summary>
	/// Resolves the exact installed graph and previews the change, asking again if the preview
	/// raises compile conflicts. After the user confirms the graph change, it resolves the graph a
	/// second time and applies that result. A missing library argument gets a new
	/// PluginLibraryService.
	/// </summary>
	public async Task SwitchUnavailablePluginAsync(PluginVersionSwitchOption option, PluginLibraryService library = null)
	{
		if (library == null) library = new PluginLibraryService();
		// The plugin state reference is kept so ThrowIfChanged can detect that the state object
		// was replaced, not just edited.
		TelsarenSolution solution = option.Solution; var before = solution.PluginState;
		ThrowIfChanged();
		ResolvedPackageGraph graph = await library.GetExactGraphAsync(option.Installed.PackageId, option.Installed.Version);
		ThrowIfChanged();
		// The archive hash must equal the one the option was built from, so the switch installs
		// the archive the user chose and not a reinstalled one with the same id and version.
		if (graph.Root.ArchiveSha256 != option.Installed.ArchiveSha256)
			throw new InvalidOperationException("The installed plugin changed. Choose its version again.");
		// Every package in the graph except the root is passed as a supporting archive.
		byte[][] supporting = graph.Packages.Where(package => package.PackageId != graph.Root.PackageId).Select(package => package.Archive.ArchiveBytes).ToArray();
		bool waiveConflicts = false; SolutionPluginState candidate;
		// Previewing applies nothing; a project that fails to compile raises
		// PluginCompileConflictException instead of returning a state.
		try { candidate = SolutionPluginEditor.PreviewAddOrUpdate(solution, graph.Root.Archive.ArchiveBytes, option.Reference, supporting); }
		catch (PluginCompileConflictException ex)
		{
			// With no confirmation handler, or when the user declines, the method returns without
			// changing the solution.
			if (RequestPluginVersionSwitchConfirmation == null || !await RequestPluginVersionSwitchConfirmation(new PluginVersionSwitchConfirmation("Plugin Change Conflicts", $"Project '{ex.ProjectName}' has compile errors with {option.Installed.PackageId} {option.Installed.Version}. You can undo the change or fix the project code afterwards.", "Update Anyway", string.Join("\n", ex.Errors)))) return;
			ThrowIfChanged();
			// The waiver is remembered so the final AddOrUpdate below is also allowed to keep the
			// conflicts.
			waiveConflicts = true; candidate = SolutionPluginEditor.PreviewAddOrUpdate(solution, graph.Root.Archive.ArchiveBytes, option.Reference, supporting, true);
		}
		string references = string.Join(", ", option.MissingPackage.References.Select(reference => $"{reference.ProjectId}:{reference.Scope}"));
		// The dialog detail is the graph difference between the current solution and the previewed
		// candidate; declining ends the method with nothing applied.
		if (RequestPluginVersionSwitchConfirmation == null || !await RequestPluginVersionSwitchConfirmation(new PluginVersionSwitchConfirmation("Switch Plugin Version", $"Switch {option.MissingPackage.PackageId} from {option.MissingPackage.Version} to {option.Installed.Version} for {option.TargetName}?\n\n" + $"This solution uses one version of this plugin. References in {references} will use the selected version. " + "The change is undoable. Save the solution to keep it.", "Switch Version", SolutionPluginEditor.DescribeGraphChange(solution, candidate)))) return;
		ThrowIfChanged();
		// The graph is resolved again after the dialog because the library may have changed while
		// it was open. The applied archives come from this second lookup, not from the preview.
		ResolvedPackageGraph currentGraph = await library.GetExactGraphAsync(option.Installed.PackageId, option.Installed.Version);
		ThrowIfChanged(); if (currentGraph.Root.ArchiveSha256 != option.Installed.ArchiveSha256) throw new InvalidOperationException("The installed plugin changed. Choose its version again.");
		ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(solution, currentGraph.Root.Archive.ArchiveBytes, option.Reference, currentGraph.Packages.Where(package => package.PackageId != currentGraph.Root.PackageId).Select(package => package.Archive.ArchiveBytes).ToArray(), waiveConflicts));
		// Reached only if ApplyPluginEdit returned without throwing.
		StatusText = $"Switched {option.MissingPackage.PackageId} to {option.Installed.Version}.";
		// Checked again after each wait, because the solution, its plugin state or the missing
		// reference may have changed meanwhile. Any difference aborts with a request to choose again.
		void ThrowIfChanged()
		{
			// The option must still describe a real switch: same package id, a different version,
			// the missing package still listed in the captured state, and a reference matching
			// option.Reference by scope and project id.
			if (!ReferenceEquals(CurrentSolution, solution) || !ReferenceEquals(solution.PluginState, before) || IsSolutionReadOnly
				|| option.Installed.PackageId != option.MissingPackage.PackageId || option.Installed.Version == option.MissingPackage.Version
				|| !before.MissingLibraryPackages.Contains(option.MissingPackage)
				|| !option.MissingPackage.References.Any(reference => reference.Scope == option.Reference.Scope && reference.ProjectId == option.Reference.ProjectId))
				throw new InvalidOperationException("The unavailable plugin reference changed. Choose its version again.");
		}
	}
	private void PluginReferenceChanged()
	{
		// The flag is set before the refreshes and UpdateDirtyState run, so they all run after the
		// structure has been marked changed.
		_structureDirty = true;
		RefreshPluginTypeHintInventoryAsync();
		RebuildNavigator(true);
		RefreshEditorLanguageContext();
		UpdateDirtyState();
	}
	// Structural declaration lines for the search transform, from the same lexical rules used
	// by compilation. Missing entries keep their original relative line numbers.
	private static Dictionary<int, SearchDeclaration> BuildSearchDeclarations(string code, ParsedSourceFile parsed, IReadOnlySet<string> hiddenHandlerNames)
	{
		// Keys are line numbers. A null value marks a structural line with no declaration data,
		// and a parsed-out source returns an empty map.
		var declarations = new Dictionary<int, SearchDeclaration>();
		if (parsed == null) return declarations;
		// Newline and end tokens are dropped so per-line groups and index neighbours contain only
		// real tokens.
		var tokens = new Lexer(code, "<source>", null, true).Tokenize().Where(token => token.Type != TokenType.Newline && token.Type != TokenType.Eof).ToArray();
		// A lookup yields an empty sequence for a line with no tokens, which AddHeaderLines then
		// stores as null.
		var tokensByLine = tokens.ToLookup(token => token.Location.Line);
		Token first = tokens.FirstOrDefault(token => token.Type == TokenType.Class || token.Type == TokenType.Module || token.Type == TokenType.Interface);
		// Token is compared by Length because FirstOrDefault yields a zero-length default when no
		// class, module or interface keyword exists.
		if (first.Length > 0)
		{
			// The first type keyword line gets a header entry with no member. The backward scan
			// that follows can then overwrite that entry, or any other line's, with null. Because
			// it stops at its first hit from the end, only the last matching dot in the file is
			// cleared.
			AddHeaderLines(first.Location.Line, first.Location.Line, null);
			// Scans backward for a `.` directly before the keyword on the same line. That member
			// access line is then cleared to null.
			for (int i = tokens.Length - 2; i >= 0; i--)
				if (tokens[i].Type == TokenType.Dot && tokens[i + 1].Type == first.Type && tokens[i].Location.Line == tokens[i + 1].Location.Line) { declarations[tokens[i].Location.Line] = null; break; }
		}
		// Type declarations are skipped here because the keyword line was handled above. Later
		// assignments win, so a closer or accessor line overrides a header entry written for the
		// same line.
		foreach (MemberInfo member in parsed.Members)
		{
			if (!member.IsTypeDeclaration) AddHeaderLines(member.OpenerLine, member.GetHeaderEndLine(), member);
			// A member whose closer lies before its body start gets no closer entry.
			if (member.CloserLine >= member.GetBodyStartLine()) declarations[member.CloserLine] = null;
			if (member is ComputedPropertyMemberInfo computed)
			{
				AddAccessorLines(computed.GetterOpenerLine, computed.GetterBodyStartLine, computed.GetterCloserLine);
				AddAccessorLines(computed.SetterOpenerLine, computed.SetterBodyStartLine, computed.SetterCloserLine);
			}
		}
		return declarations;
		void AddHeaderLines(int start, int end, MemberInfo member)
		{
			int safeEnd = Math.Min(end, start + 9);
			for (int line = start; line <= safeEnd; line++)
			{
				var lineTokens = tokensByLine[line].ToList();
				// A line made only of value tokens (or of none) gets no declaration entry data, only null.
				if (lineTokens.All(IsSearchDeclarationValue))
				{
					declarations[line] = null;
					continue;
				}
				// Value tokens are computed per line, so initializer tracking restarts on each
				// line of a multi-line header.
				var values = GetSearchDeclarationValueTokens(lineTokens).ToArray();
				// The line is non-empty here because All returns true for an empty list. The
				// stored text spans the first token's start to the last token's end, leaving out
				// indentation and trailing whitespace.
				int lineStart = lineTokens[0].StartOffset, lineEnd = lineTokens[^1].EndOffset;
				declarations[line] = new SearchDeclaration(line, member, code[lineStart..lineEnd], values, lineStart, lineEnd);
			}
		}
		void AddAccessorLines(int opener, int bodyStart, int closer)
		{
			// A negative opener means the accessor is absent; a closer before the opener is
			// ignored.
			if (opener < 0 || closer < opener) return;
			var keyword = tokens.FirstOrDefault(token => token.Location.Line == opener && (token.Type == TokenType.Get || token.Type == TokenType.Set));
			// The keyword found on the opener line decides the label. Without a recognised get or
			// set keyword the opener line is stored as null.
			string context = keyword.Type == TokenType.Get ? "getter" : keyword.Type == TokenType.Set ? "setter" : null;
			declarations[opener] = context == null ? null : new SearchDeclaration(opener, null, context, Array.Empty<Token>(), keyword.StartOffset, keyword.EndOffset);
			for (int line = bodyStart + 1; line <= closer; line++)
				declarations[line] = null;
		}
	}
	// Yields the declaration tokens that count as values. Tokens inside a member's initializer
	// are values: `var value: String = "x"` keeps `"x"` as a value; the initializer ends at a
	// comma or a closing bracket of its own depth.
	private static IEnumerable<Token> GetSearchDeclarationValueTokens(IReadOnlyList<Token> tokens)
	{
		// Depth counts open brackets on this line only, so a line starting with a closing bracket
		// from an earlier header line drops it below zero.
		int depth = 0;
		int? initializerDepth = null;
		foreach (Token token in tokens)
		{
			bool closesGroup = token.Type == TokenType.RightParen || token.Type == TokenType.RightBracket || token.Type == TokenType.RightBrace;
			// Termination is checked before yielding, so the ending comma or bracket is not
			// yielded. For `a = (1, 2), b` the inner comma and `)` sit deeper than the `=` and are
			// yielded, while the outer comma ends the initializer.
			if (initializerDepth == depth && (token.Type == TokenType.Comma || closesGroup)) initializerDepth = null;
			if (initializerDepth != null || IsSearchDeclarationValue(token)) yield return token;
			// The initializer depth is set after the yield, so `=` itself is never yielded. Depth
			// is updated last, so a bracket right after `=` counts as part of the initializer.
			if (token.Type == TokenType.Equal && initializerDepth == null) initializerDepth = depth;
			if (token.Type == TokenType.LeftParen || token.Type == TokenType.LeftBracket || token.Type == TokenType.LeftBrace) depth++;
			else if (closesGroup) depth--;
		}
	}
	// Literals and the type-list tokens are values exempt from the search transform; only the
	// declared names keep plain foreground.
	private static bool IsSearchDeclarationValue(Token token)
	{
		// Identifiers and `=` fall to the default branch and are not values.
		switch (token.Type)
		{
			// Literals; interpolated strings.
			case TokenType.IntegerLiteral:
			case TokenType.DoubleLiteral:
			case TokenType.DecimalLiteral:
			case TokenType.StringLiteral:
			case TokenType.InterpolatedStringStart:
			case TokenType.InterpolatedStringMiddle:
			case TokenType.InterpolatedStringEnd:
			case TokenType.InterpolatedStringFull:
			case TokenType.True:
			case TokenType.False:
			case TokenType.Nothing:
			// Type-list tokens.
			case TokenType.As:
			case TokenType.Of:
			case TokenType.Colon:
			case TokenType.Dot:
				return true;
			default:
				return false;
		}
	}
	/// <summary>True when a symbol rename can currently start.</summary>
	public bool CanRenameSymbol => !_isRenamingSymbol && !IsSolutionReadOnly && CurrentSolution != null && ActiveTab is ItemTabViewModel tab && (tab.ActiveDocument != null || tab.CurrentMemberInfo != null);
	/// <summary>
	/// The dialog receives the first candidate and a callback that previews another name. It
	/// returns the chosen candidate, or null when cancelled. Clearing the dialog cancels any
	/// running rename, and every assignment rewires automatic refactoring.
	/// </summary>
	internal Func<RenameWorkspaceCandidate, Func<string, CancellationToken, Task<RenameWorkspaceResult>>, Task<RenameWorkspaceCandidate>> RequestSemanticRenameDialog
	{
		get => _requestSemanticRenameDialog;
		set { _requestSemanticRenameDialog = value; if (value == null) _semanticRenameLifetime?.Cancel(); RefreshAutomaticRefactoring(); }
	}
	private void RefreshAutomaticRefactoring()
	{
		// Turning the preference off cancels only an automatic rename; an interactive one keeps
		// running.
		if (!_preferences.AutomaticRefactoring && _isAutomaticRename) _semanticRenameLifetime?.Cancel();
		// The inspector gets a handler only when the preference is on and a dialog exists;
		// otherwise it gets null.
		Inspector.SemanticRenameRequested = _preferences.AutomaticRefactoring && RequestSemanticRenameDialog != null ? RenameAutomaticSymbolAsync : null;
		foreach (ItemTabViewModel tab in OpenTabs.OfType<ItemTabViewModel>()) ConfigureAutomaticRefactoring(tab);
	}
	private void ConfigureAutomaticRefactoring(ItemTabViewModel tab)
	{
		// Uses the same condition as the inspector so tabs and inspector are always enabled
		// together.
		bool enabled = _preferences.AutomaticRefactoring && RequestSemanticRenameDialog != null;
		tab.SemanticRenameRequested = enabled ? RenameDeclarationSymbolAsync : null;
		tab.SemanticDesignerRenameRequested = enabled ? RenameDesignerSymbolAsync : null;
	}
	// Names the identifier under a source offset, reviews the affected sources, and atomically
	// applies the complete preview or restores the initial snapshots.
	internal Task<bool> RenameSymbolAsync(SourceFile source, int sourceOffset, string proposedName = null)
	{
		// The typed result is discarded; callers await the stored SemanticRenameTask instead.
		_ = StartSemanticRename(source, sourceOffset, designerName: null, proposedName: proposedName);
		return SemanticRenameTask;
	}
	internal Task<bool> RenameDesignerSymbolAsync(SourceFile source, string original, string proposed)
	{
		// Positionally, proposed becomes proposedName and original becomes designerName. The
		// offset of -1 skips token re-alignment, and automatic is true so disabling the preference
		// can cancel it.
		_ = StartSemanticRename(source, -1, proposed, original, true);
		return SemanticRenameTask;
	}
	private Task<bool> RenameAutomaticSymbolAsync(SourceFile source, int sourceOffset, string proposedName)
	{
		_ = StartSemanticRename(source, sourceOffset, designerName: null, proposedName: proposedName, automatic: true);
		return SemanticRenameTask;
	}
	/// <summary>
	/// Returns the typed result task directly instead of the stored SemanticRenameTask.
	/// </summary>
	private Task<SemanticRenameResult> RenameDeclarationSymbolAsync(SourceFile source, int sourceOffset, string proposedName) => StartSemanticRename(source, sourceOffset, designerName: null, proposedName: proposedName, automatic: true);
	// Stores the task as the replayable interactive owner before its synchronous validation
	// can fault. The public fire-and-forget wrapper retains the same stored task.
	private Task<SemanticRenameResult> StartSemanticRename(SourceFile source, int sourceOffset, string proposedName, string designerName, bool automatic = false)
	{
		var result = RenameSymbolCoreAsync(source, sourceOffset, proposedName, designerName, automatic);
		// The stored task is replaced on every start, including one rejected at once because
		// another rename is running.
		SemanticRenameTask = AwaitResultAsync(result);
		return result;
	}
	private async Task<SemanticRenameResult> RenameSymbolCoreAsync(SourceFile source, int sourceOffset, string proposedName, string designerName, bool automatic)
	{
		// These guards return before any flag is set, so they need no cleanup.
		if (_isRenamingSymbol) return RenameResult(false, "Another symbol rename is already in progress.");
		if (IsSolutionReadOnly) return RenameResult(false, "The solution is read-only. Its symbols cannot be renamed.");
		// The source is matched by reference, so an equal copy that is not in the open solution is
		// rejected.
		if (CurrentSolution == null || !SemanticRenameWorkspace.Sources(CurrentSolution).Any(current => ReferenceEquals(current, source))) return RenameResult(false, "The source is no longer part of the open solution.");
		// Both flags are reset in the finally block, and CanRenameSymbol is notified on entry and
		// exit.
		_isRenamingSymbol = true; _isAutomaticRename = automatic;
		OnPropertyChanged(nameof(CanRenameSymbol));
		// The finally block clears the field and removes the tab handler before this source is
		// disposed at the end of the method.
		using var cancellation = new CancellationTokenSource();
		NotifyCollectionChangedEventHandler tabsChanged = null;
		try
		{
			_semanticRenameLifetime = cancellation;
			// The text is captured before the tabs push their edits, so the offset can be mapped
			// afterwards.
			string initialCode = source.Code;
			// Pending tab edits are pushed into their sources before the rename is analysed.
			foreach (ItemTabViewModel tab in OpenTabs.OfType<ItemTabViewModel>()) tab.SynchroniseForSemanticRename();
			// The offset is remapped only when both token streams match in count, types and
			// lexemes. For `x = foo` becoming `x  = foo`, foo moves from offset 4 to 5. A renamed
			// token or an offset that is not a token start refuses the rename.
			if (sourceOffset >= 0 && source.Code != initialCode)
			{
				var initialTokens = new Lexer(initialCode, "rename", null, false).Tokenize();
				var refreshedTokens = new Lexer(source.Code, "rename", null, false).Tokenize();
				int tokenIndex = initialTokens.FindIndex(token => token.StartOffset == sourceOffset);
				if (tokenIndex < 0 || initialTokens.Count != refreshedTokens.Count ||
					initialTokens.Zip(refreshedTokens).Any(pair => pair.First.Type != pair.Second.Type || pair.First.Lexeme != pair.Second.Lexeme))
					return RenameResult(false, "Pending edits were synchronised. Select the identifier again to rename it.");
				sourceOffset = refreshedTokens[tokenIndex].StartOffset;
			}
			TelsarenSolution solution = CurrentSolution;
			// Falls back to the first project when no project contains the source.
			TelsarenProject project = solution.Projects.FirstOrDefault(current => current.Sources.Contains(source)) ?? solution.Projects.FirstOrDefault();
			if (project == null) return RenameResult(false, "The source has no project in which its rename can be checked.");
			// Revision, settings fingerprint and disk generation are captured before any preview
			// and compared by VerifyBeforeApplying.
			long revision = solution.SolutionRevision;
			string settings = RenameConfigurationFingerprint(solution);
			long diskGeneration = _solutionDiskGeneration;
			ItemTabViewModel initiatingTab = OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(current => current.SourceFile == source);
			// Any change to the open tabs collection cancels the rename, which ends as "Rename
			// cancelled".
			tabsChanged = (_, __) => cancellation.Cancel();
			OpenTabs.CollectionChanged += tabsChanged;
			// compilation snapshots are private and immutable; they never alter the editor text.
			EditorCompilationSnapshot snapshot = EditorCompilationSnapshot.Capture(solution, project, includeAllProjectSources: true);
			// Reference equality means a candidate that merely equals one built here is still
			// rejected at the ownership check.
			var ownedCandidates = new HashSet<RenameWorkspaceCandidate>(ReferenceEqualityComparer.Instance);
			StatusText = "Preparing symbol rename...";
			// The token is passed both to Task.Run and to Build, so cancellation can stop the work
			// before or during the build.
			Task<RenameWorkspaceResult> PreviewAsync(string name, CancellationToken token) =>
				Task.Run(() => SemanticRenameWorkspace.Build(snapshot, source.Id, sourceOffset, name, token, designerName), token);
			RenameWorkspaceResult result = await PreviewAsync(proposedName, cancellation.Token);
			cancellation.Token.ThrowIfCancellationRequested();
			if (!result.Success) return RenameResult(false, result.Error);
			ownedCandidates.Add(result.Candidate);
			if (RequestSemanticRenameDialog == null) return RenameResult(false, "The rename preview is unavailable.");
			// Each dialog preview links the operation token with the dialog's own token, so either
			// source cancels it; only successful candidates are recorded.
			RenameWorkspaceCandidate reviewed = await RequestSemanticRenameDialog(result.Candidate, async (proposed, dialogCancellation) =>
			{
				using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, dialogCancellation);
				RenameWorkspaceResult next = await PreviewAsync(proposed, linked.Token);
				if (next.Success) ownedCandidates.Add(next.Candidate);
				return next;
			});
			if (reviewed == null) return RenameResult(false, "Rename cancelled");
			cancellation.Token.ThrowIfCancellationRequested();
			if (!ownedCandidates.Contains(reviewed)) return RenameResult(false, "The preview does not belong to this rename operation.");
			// Passed to the transaction as well, so the same checks can be repeated when it
			// applies the changes.
			bool VerifyBeforeApplying() =>
				CurrentSolution == solution && solution.SolutionRevision == revision && RenameConfigurationFingerprint(solution) == settings && _solutionDiskGeneration == diskGeneration;
			if (!VerifyBeforeApplying()) return RenameResult(false, "The solution changed after the rename preview. No changes were applied.");
			// ToDictionary throws on duplicate ids and the indexer throws for a missing id. Either
			// failure reaches the general catch and is reported as an incomplete rename.
			Dictionary<string, SourceFile> liveSources = SemanticRenameWorkspace.Sources(solution).ToDictionary(s => s.Id);
			RenameSourceMutation[] sourceMutations = reviewed.Sources.Select(candidate => new RenameSourceMutation(liveSources[candidate.Id], candidate.Before, candidate.After, candidate.Edits)).ToArray();
			// Single throws unless exactly one project has the candidate's id, which also ends in
			// the general catch.
			RenameSettingMutation[] settingMutations = reviewed.Settings.Select(candidate => new RenameSettingMutation(solution.Projects.Single(p => p.Id == candidate.ProjectId).BuildSettings, candidate.BeforeWindow, candidate.AfterWindow, candidate.BeforePage, candidate.AfterPage, candidate.BeforeHandler, candidate.AfterHandler)).ToArray();
			SourceFile[] affectedSources = sourceMutations.Select(mutation => mutation.Source).ToArray();
			// The refresh callback receives exactly the sources the transaction mutates.
			var transaction = new SemanticRenameTransaction(_undoManager, () => RefreshAfterSemanticRename(affectedSources));
			DiagnosticFixApplicationResult applied = transaction.Apply(sourceMutations, settingMutations, OpenTabs.OfType<ItemTabViewModel>().ToArray(), VerifyBeforeApplying);
			return RenameResult(applied.Success, applied.Success
				? reviewed.Plan.OriginalName == reviewed.Plan.ProposedName ? "The name is unchanged" : "Renamed " + reviewed.Plan.OriginalName + " to " + reviewed.Plan.ProposedName
				: applied.Error);
		}
		catch (OperationCanceledException) { return RenameResult(false, "Rename cancelled"); }
		catch (Exception ex) { return RenameResult(false, "Rename could not be completed: " + ex.Message); }
		finally
		{
			// Cleanup runs on every exit from the try block, including early returns and caught
			// exceptions.
			if (tabsChanged != null) OpenTabs.CollectionChanged -= tabsChanged;
			_semanticRenameLifetime = null; _isRenamingSymbol = false; _isAutomaticRename = false;
			OnPropertyChanged(nameof(CanRenameSymbol));
		}
	}
	/// <summary>
	/// Serialises project ids, types, build settings and metadata plus each source's id and
	/// inspector behaviour. Any difference in the resulting string between preview and apply fails
	/// verification.
	/// </summary>
	private static string RenameConfigurationFingerprint(TelsarenSolution solution) => JsonSerializer.Serialize(new
	{
		Projects = solution.Projects.Select(p => new { p.Id, p.Type, p.BuildSettings, p.Metadata }),
		Sources = SemanticRenameWorkspace.Sources(solution).Select(s => new { s.Id, s.InspectorBehaviour })
	});
	// Refreshes all metadata and editor-owning views from the reopened, compiled workspace.
	private void RefreshAfterSemanticRename(IReadOnlyList<SourceFile> affectedSources)
	{
		// The selection is remembered by source because rebuilding the navigator replaces its
		// nodes; the first root containing the source supplies the new node.
		SourceFile selected = SelectedNavigatorNode?.SourceFile;
		Inspector.AcceptSemanticRenameState();
		RebuildNavigator(true);
		if (selected != null)
			foreach (NavigatorNodeViewModel root in NavigatorNodes)
			{
				NavigatorNodeViewModel node = FindNodeBySourceFile(root, selected);
				if (node != null) { SelectedNavigatorNode = node; SelectNodeRequested?.Invoke(node); break; }
			}
		// The inspector is refreshed after the selection is restored so it sees the reselected
		// node. Editor text notifications come last, one per affected source.
		Inspector.RefreshAfterSemanticRename(SelectedNavigatorNode, CurrentSolution);
		RefreshOpenDesignerLibraries();
		UpdateDirtyState();
		NotifyUndoRedoAvailabilityChanged();
		foreach (SourceFile source in affectedSources) NotifyEditorTextChanged(source);
	}
	/// <summary>
	/// Whether the Undo/Redo command must be disabled: the next solution-owned script-edit action
	/// cannot be applied from the active tab, or a solution-owned IDE script is running.
	/// </summary>
	private bool IsSolutionScriptUndoBlocked(bool redo)
	{
		// The first check applies to a pending IDE script action bound to a tab that cannot
		// currently be applied.
		var action = (redo ? _undoManager.NextRedoAction : _undoManager.NextUndoAction) as ChangeSolutionIdeScriptAction;
		if (action != null && action.OwnershipTab != null && !action.CanApply(redo))
		{
			IdeScriptTabViewModel activeScript = ActiveTab as IdeScriptTabViewModel;
			// Local capability comes from the active script document's undo stack, or otherwise
			// from the active item tab.
			bool documentCanApply = activeScript != null
				? redo ? activeScript.Document.UndoStack.CanRedo : activeScript.Document.UndoStack.CanUndo
				: redo ? ActiveItemTabCanRedoDocument() : ActiveItemTabCanUndoDocument();
			// Blocked when global script undo is allowed or no script tab is active, and either
			// the last action was global or the active document has nothing to undo or redo.
			if ((activeScript == null || CanUseGlobalScriptUndo(activeScript, redo)) && (_undoManager.LastActionWasGlobal || !documentCanApply))
				return true;
		}
		// Without a running solution-owned script, nothing further blocks.
		if (_runningIdeScript == null || !_runningIdeScript.IsSolutionOwned) return false;
		// While such a script runs, only a script tab whose own document can undo or redo escapes
		// the block, and only when the last action was not global.
		if (ActiveTab is IdeScriptTabViewModel scriptTab && !_undoManager.LastActionWasGlobal)
			return !(redo ? scriptTab.Document.UndoStack.CanRedo : scriptTab.Document.UndoStack.CanUndo);
		return true;
	}
	/// <summary>True when an IDE script can currently be added.</summary>
	public bool CanAddSolutionIdeScript => _ideScriptsEnabled && CurrentSolution != null && !IsSolutionReadOnly;
}
