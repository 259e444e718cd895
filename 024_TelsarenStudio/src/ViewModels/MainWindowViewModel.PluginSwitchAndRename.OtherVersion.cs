/*
 * Runs a semantic symbol rename across the open solution. Every entry point goes through
 * StartSemanticRename, which stores a true-or-false task in SemanticRenameTask and returns the
 * detailed result. RenameSymbolCoreAsync allows one rename at a time, synchronises pending tab
 * edits, builds previews on a background task, and lets a dialog pick only among previews it
 * produced itself. It applies the chosen candidate as one transaction, and only while the solution
 * revision, configuration fingerprint, disk generation and tab state still match what was
 * captured. The dialog delegate and the AutomaticRefactoring preference together decide whether
 * the inspector and tab rename hooks are wired.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ColorDocument.Avalonia;
using Markdown.Avalonia.Models;
using Telsaren.AppThemes;
using Telsaren.CompiledRuntime;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Printing;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Compiler;
using Telsaren.Profiler;
using Telsaren.WorkerProtocol;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Raised at the start and end of RenameSymbolCoreAsync; it also needs the active item tab to
    /// have a document or a member selected.
    /// </summary>
    public bool CanRenameSymbol => !_isRenamingSymbol && !IsSolutionReadOnly && CurrentSolution != null &&
      ActiveTab is ItemTabViewModel tab && (tab.ActiveDocument != null || tab.CurrentMemberInfo != null);
    internal Func<RenameWorkspaceCandidate, Func<string, CancellationToken, Task<RenameWorkspaceResult>>,
      Task<RenameWorkspaceCandidate>> RequestSemanticRenameDialog
    {
        get => _requestSemanticRenameDialog;
        set
        {
            _requestSemanticRenameDialog = value;
            // Removing the dialog cancels a running rename, since without a dialog no candidate
            // can be chosen; the hooks are then rewired.
            if (value == null)
                _semanticRenameLifetime?.Cancel();
            RefreshAutomaticRefactoring();
        }
    }
    private void RefreshAutomaticRefactoring()
    {
        // Turning the preference off cancels only an automatic rename; a rename started by hand
        // keeps running.
        if (!_preferences.AutomaticRefactoring && _isAutomaticRename)
            _semanticRenameLifetime?.Cancel();
        Inspector.SemanticRenameRequested = _preferences.AutomaticRefactoring &&
          RequestSemanticRenameDialog != null ? RenameAutomaticSymbolAsync : null;
        foreach (ItemTabViewModel tab in OpenTabs.OfType<ItemTabViewModel>())
            ConfigureAutomaticRefactoring(tab);
    }
    /// <summary>
    /// Uses the same condition as the inspector hook and is applied to every open item tab by
    /// RefreshAutomaticRefactoring.
    /// </summary>
    private void ConfigureAutomaticRefactoring(ItemTabViewModel tab)
    {
        bool enabled = _preferences.AutomaticRefactoring && RequestSemanticRenameDialog != null;
        tab.SemanticRenameRequested = enabled ? RenameDeclarationSymbolAsync : null;
        tab.SemanticDesignerRenameRequested = enabled ? RenameDesignerSymbolAsync : null;
    }
    /// <summary>
    /// StartSemanticRename has just replaced SemanticRenameTask, so the task returned here belongs
    /// to this call.
    /// </summary>
    internal Task<bool> RenameSymbolAsync(SourceFile source, int sourceOffset, string proposedName = null)
    {
        StartSemanticRename(source, sourceOffset, proposedName, null);
        return SemanticRenameTask;
    }
    internal Task<bool> RenameDesignerSymbolAsync(SourceFile source, string original, string proposed)
    {
        // A designer rename passes offset -1 and the original name; a negative offset skips the
        // token remapping in RenameSymbolCoreAsync.
        StartSemanticRename(source, -1, proposed, original, true);
        return SemanticRenameTask;
    }
    private Task<bool> RenameAutomaticSymbolAsync(SourceFile source, int sourceOffset, string proposedName)
    {
        StartSemanticRename(source, sourceOffset, proposedName, null, true);
        return SemanticRenameTask;
    }
    private Task<SemanticRenameResult> RenameDeclarationSymbolAsync(SourceFile source, int sourceOffset,
      string proposedName)
    {
        return StartSemanticRename(source, sourceOffset, proposedName, null, true);
    }

    /// <summary>
    /// SemanticRenameTask is overwritten on each call, so it reflects only the most recently
    /// started rename.
    /// </summary>
    private Task<SemanticRenameResult> StartSemanticRename(SourceFile source, int sourceOffset, string proposedName,
      string designerName, bool automatic = false)
    {
        Task<SemanticRenameResult> rename = RenameSymbolCoreAsync(source, sourceOffset, proposedName,
          designerName, automatic);
        SemanticRenameTask = ToRenameSucceededTask(rename);
        return rename;
    }
    /// <summary>
    /// Serialises each project's id, type, build settings and metadata, and each source's inspector
    /// behaviour, to JSON; IsRenameStateCurrent compares two such strings to detect configuration
    /// edits made during the rename.
    /// </summary>
    private static string RenameConfigurationFingerprint(TelsarenSolution solution) =>
      JsonSerializer.Serialize(new
      {
          Projects = solution.Projects.Select(project => new
          {
              project.Id,
              project.Type,
              project.BuildSettings,
              project.Metadata
          }),
          Behaviours = SemanticRenameWorkspace.Sources(solution).Select(source => new
          {
              source.Id,
              source.InspectorBehaviour
          })
      });

    private async Task<SemanticRenameResult> RenameSymbolCoreAsync(SourceFile source, int sourceOffset,
      string proposedName, string designerName, bool automatic)
    {
        // Refusals are returned as failed results instead of being thrown, and nothing has been
        // set yet at this point.
        if (_isRenamingSymbol)
            return new(false, "Another symbol rename is already in progress.");
        if (IsSolutionReadOnly)
            return new(false, "The solution is read-only. Its symbols cannot be renamed.");
        if (CurrentSolution == null ||
          !SemanticRenameWorkspace.Sources(CurrentSolution).Any(current => current == source))
        {
            return new(false, "The source is no longer part of the open solution.");
        }

        _isRenamingSymbol = true;
        _isAutomaticRename = automatic;
        OnPropertyChanged(nameof(CanRenameSymbol));
        using var cancellation = new CancellationTokenSource();
        NotifyCollectionChangedEventHandler tabsChanged = null;
        try
        {
            _semanticRenameLifetime = cancellation;
            // The code is captured before tab synchronisation so that an offset into the old text
            // can be mapped into the new text.
            string originalCode = source.Code;
            foreach (ItemTabViewModel tab in OpenTabs.OfType<ItemTabViewModel>())
                tab.SynchroniseForSemanticRename();
            // The offset is remapped only when both token streams match in count, type and lexeme.
            // For example, with "a = b" and offset 4 on b, synchronising to "a  = b" keeps b at
            // index 2, so the new offset is 5.
            if (sourceOffset >= 0 && source.Code != originalCode)
            {
                List<Token> originalTokens = new Lexer(originalCode, "rename", null, false, null).Tokenize();
                List<Token> synchronizedTokens = new Lexer(source.Code, "rename", null, false, null).Tokenize();
                int tokenIndex = originalTokens.FindIndex(token => token.StartOffset == sourceOffset);
                if (tokenIndex < 0 || originalTokens.Count != synchronizedTokens.Count ||
                  originalTokens.Zip(synchronizedTokens).Any(pair =>
                    pair.First.Type != pair.Second.Type ||
                    !string.Equals(pair.First.Lexeme, pair.Second.Lexeme,
                      StringComparison.Ordinal)))
                {
                    return new(false, "Pending edits were synchronised. Select the identifier again to rename it.");
                }
                sourceOffset = synchronizedTokens[tokenIndex].StartOffset;
            }

            TelsarenSolution solution = CurrentSolution;
            // Falls back to the first project when no project lists the source; the result is null
            // only when the solution has no projects.
            TelsarenProject project = solution.Projects.FirstOrDefault(candidate =>
              candidate.SourceFiles.Contains(source)) ?? solution.Projects.FirstOrDefault();
            if (project == null)
                return new(false, "The source has no project in which its rename can be checked.");

            // These three values, together with the tab check, define what IsRenameStateCurrent
            // later treats as unchanged.
            var revision = solution.SolutionRevision;
            var settings = RenameConfigurationFingerprint(solution);
            long diskGeneration = _solutionDiskGeneration;
            ItemTabViewModel initiatingTab = OpenTabs.OfType<ItemTabViewModel>()
              .FirstOrDefault(tab => tab.SourceFile == source);
            // While the rename runs, new tabs are synchronised when the initiating source has an
            // open tab, and closed tabs reject irreversible changes; the finally block
            // unsubscribes this handler.
            tabsChanged = (_, e) =>
            {
                if (initiatingTab != null)
                    foreach (ItemTabViewModel newTab in e.NewItems?.OfType<ItemTabViewModel>() ?? Enumerable.Empty<ItemTabViewModel>())
                        newTab.SynchroniseForSemanticRename();
                foreach (ItemTabViewModel removedTab in e.OldItems?.OfType<ItemTabViewModel>() ??
                  Enumerable.Empty<ItemTabViewModel>())
                {
                    removedTab.RejectIrreversibleChanges();
                }
            };
            OpenTabs.CollectionChanged += tabsChanged;
            // One compilation snapshot covering all project sources is taken here and reused by
            // every preview.
            EditorCompilationSnapshot snapshot =
              EditorCompilationSnapshot.Capture(solution, project, includeAllProjectSources: true);
            // Reference equality means only the exact candidate objects that PreviewAsync produced
            // are accepted, even if another candidate is equal in value.
            var ownedCandidates = new HashSet<RenameWorkspaceCandidate>(ReferenceEqualityComparer.Instance);

            // The dialog calls this to preview other names; each call runs on the thread pool with
            // the given token and reads CurrentSolution at that moment.
            async Task<RenameWorkspaceResult> PreviewAsync(string name, CancellationToken token)
            {
                RenameWorkspaceResult result = await Task.Run(() =>
                    IdeFormattingHost.Instance.PrepareRenameWorkspace(CurrentSolution, project,
                      sourceOffset, name, snapshot),
                  token);
                if (result.Success)
                    ownedCandidates.Add(result.Candidate);
                return result;
            }

            StatusText = "Preparing symbol rename...";
            RenameWorkspaceResult initial = await PreviewAsync(proposedName, cancellation.Token);
            // A cancellation during preparation ends up in the OperationCanceledException handler
            // as "Rename cancelled".
            cancellation.Token.ThrowIfCancellationRequested();
            if (!initial.Success)
                return new(false, initial.Error);
            if (RequestSemanticRenameDialog == null)
                return new(false, "The rename preview is unavailable.");

            RenameWorkspaceCandidate candidate = await RequestSemanticRenameDialog(initial.Candidate, PreviewAsync);
            if (candidate == null)
                return new(false, "Rename cancelled");
            cancellation.Token.ThrowIfCancellationRequested();
            if (!ownedCandidates.Contains(candidate))
                return new(false, "The preview does not belong to this rename operation.");

            // This check is run once here and handed to the transaction, so it can be evaluated
            // again while the changes are applied.
            bool IsRenameStateCurrent() => CurrentSolution.SolutionRevision == revision &&
              RenameConfigurationFingerprint(CurrentSolution) == settings &&
              _solutionDiskGeneration == diskGeneration &&
              !OpenTabs.OfType<ItemTabViewModel>().Any(tab => tab.HasPendingSemanticRenameChanges);
            if (!IsRenameStateCurrent())
            {
                return new(false, "The solution changed after the rename preview. No changes were applied.");
            }

            // Keys are source ids; a duplicate id makes ToDictionary throw, which the general
            // catch turns into a failure message.
            Dictionary<string, SourceFile> liveSources = SemanticRenameWorkspace.Sources(solution)
              .ToDictionary(source => source.Id);
            // When the candidate's source text differs from the live source with the same id, the
            // new text is the candidate's trimmed code; otherwise the text is rebuilt from the
            // snapshot header lines plus their terminators.
            var sourceMutations = candidate.Sources.Select(candidate => new RenameSourceMutation(
                candidate.Source, candidate.Source.Code, candidate.Snapshot, candidate.Source.StudioIgnore,
                candidate.Source.Code != liveSources[candidate.Source.Id].Code ? candidate.Code.Trim() :
                  string.Concat(candidate.Snapshot.Header.Lines.Select(line => line.Text + line.Terminator)),
                candidate.Source.StudioIgnore, candidate.TelsarenText, candidate.DesignerDocument,
                candidate.BehaviourAssignments))
              .ToArray();
            // Each setting change is bound to the project with the matching id and records that
            // project's current root namespace as the value before the change.
            RenameSettingMutation[] settingMutations = candidate.Settings.Select(setting => new RenameSettingMutation(
                solution.Projects.First(project => project.Id == setting.ProjectId),
                solution.Projects.First(project => project.Id == setting.ProjectId).RootNamespace,
                setting.Namespace, setting.Metadata)).ToArray();
            SourceFile[] affectedSources = sourceMutations.Select(mutation => mutation.Source).ToArray();

            // The transaction records its changes with the undo manager and calls
            // RefreshAfterSemanticRename with the affected sources.
            var transaction = new SemanticRenameTransaction(_undoManager, () =>
              RefreshAfterSemanticRename(affectedSources));
            DiagnosticFixApplicationResult result = transaction.Apply(sourceMutations, settingMutations,
              OpenTabs.OfType<ItemTabViewModel>().ToArray(), IsRenameStateCurrent);
            return new(result.Success, result.Success
              ? candidate.Plan.OriginalName == candidate.Plan.ProposedName
                ? "The name is unchanged"
                : "Renamed " + candidate.Plan.OriginalName + " to " + candidate.Plan.ProposedName
              : result.Error);
        }
        catch (OperationCanceledException)
        {
            return new(false, "Rename cancelled");
        }
        catch (Exception exception)
        {
            // Any other exception is reported as a failed result, so callers awaiting
            // SemanticRenameTask are not faulted by it.
            return new(false, "Rename could not be completed: " + exception.Message);
        }
        finally
        {
            // Cleanup runs on every path, so a later rename is never blocked by a stale flag or a
            // leftover handler.
            if (tabsChanged != null)
                OpenTabs.CollectionChanged -= tabsChanged;
            _semanticRenameLifetime = null;
            _isRenamingSymbol = false;
            _isAutomaticRename = false;
            OnPropertyChanged(nameof(CanRenameSymbol));
        }
    }

    private void RefreshAfterSemanticRename(IReadOnlyList<SourceFile> affectedSources)
    {
        // The selected node's source is captured before the navigator rebuild, and the first root
        // whose subtree contains it is selected again.
        SourceFile selectedSource = SelectedNavigatorNode?.SourceFile;
        Inspector.AcceptSemanticRenameState();
        RebuildNavigator(preserveSelection: true);
        if (selectedSource != null)
        {
            foreach (NavigatorNodeViewModel root in NavigatorNodes)
            {
                NavigatorNodeViewModel selected = FindNodeBySourceFile(root, selectedSource);
                if (selected != null)
                {
                    SelectedNavigatorNode = selected;
                    SelectNodeRequested?.Invoke(selected);
                    break;
                }
            }
        }
        Inspector.RefreshAfterSemanticRename(SelectedNavigatorNode, CurrentSolution);
        RefreshOpenDesignerLibraries();
        UpdateDirtyState();
        NotifyUndoRedoAvailabilityChanged();
        // Each renamed source gets an editor text-changed notification after the undo and dirty
        // state have been updated.
        foreach (SourceFile source in affectedSources)
            NotifyEditorTextChanged(source);
    }
}
