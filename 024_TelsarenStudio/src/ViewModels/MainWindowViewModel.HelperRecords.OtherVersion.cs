/*
 * Small helper classes nested in the main window view model. Each one holds state that the
 * enclosing view model fills in through public fields, and exposes short methods used as
 * predicates, callbacks or steps of a longer operation. The operations cover creating a simulator,
 * refreshing the plugin library, matching lock-file packages and references, and confirming that a
 * plugin version switch still applies. They also cover building one-line search declarations,
 * running a guarded semantic rename, and putting an IDE script back into its solution. Most of the
 * classes keep a reference back to the view model and read or write its state directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Holds the name, device type identifier and runtime for a new simulator, plus the view model
    /// that reports progress and owns the cancellation source.
    /// </summary>
    private sealed class SimulatorCreation
    {
        public string deviceTypeIdentifier;
        public MainWindowViewModel viewModel;
        public string name;
        public string runtime;

        internal bool MatchesDeviceType(string entry)
        {
            // Only an entry whose text ends with "=" followed by the exact identifier matches,
            // with ordinal comparison, so identifier "abc" matches "phone=abc" but not
            // "phone=xabc".
            return entry.EndsWith("=" + deviceTypeIdentifier, StringComparison.Ordinal);
        }

        internal Task<MobileSetupActionResult> CreateAsync(MobileOperationContext context)
        {
            // The cancellation token is read from the view model when this runs, so that source
            // must already exist; each progress line overwrites MobileSetupActionProgress.
            return viewModel.MobileHostReadiness.RunSimulatorCreateAsync(
                context,
                name,
                deviceTypeIdentifier,
                runtime,
                new Progress<string>(line => viewModel.MobileSetupActionProgress = line),
                viewModel._mobileSetupActionCancellation.Token);
        }
    }

    private sealed class PluginLibraryRefresh
    {
        public SolutionPluginState before;
        public TelsarenSolution snapshot;
        public PluginLibraryService library;

        internal SolutionPluginState Refresh()
        {
            // Builds a new plugin state from the earlier one, resolving packages against the
            // snapshot through the library's exact resolver.
            return before.RefreshLibrary(snapshot, library.ResolveExactForSolution);
        }
    }

    private sealed class PluginReferenceScope
    {
        public string scope;
        public string projectId;

        internal bool IsReferencedInScope(LockPackage package)
        {
            // True when at least one reference has both the same scope and the same project id; a
            // package with no references gives false.
            return package.References.Any(MatchesScope);
        }

        internal bool MatchesScope(LockReference reference)
        {
            return reference.Scope == scope && reference.ProjectId == projectId;
        }
    }

    private sealed class PackageMatch
    {
        public LockPackage package;

        internal bool IsSamePackage(LockPackage item)
        {
            return item.PackageId == package.PackageId;
        }
    }

    private sealed class PackageIdMatch
    {
        public string packageId;

        internal bool HasPackageId(LockPackage item)
        {
            // Compares the string value of the package id with ordinal string equality.
            return item.PackageId.Value == packageId;
        }
    }

    private sealed class PluginVersionSwitch
    {
        public MainWindowViewModel viewModel;
        public PluginVersionSwitchOption option;

        internal bool MatchesReference(LockReference reference)
        {
            // A reference matches when its scope and project id both equal those of the option's
            // reference.
            return reference.Scope == option.Reference.Scope && reference.ProjectId == option.Reference.ProjectId;
        }
    }

    private sealed class PluginVersionSwitchCheck
    {
        public ResolvedPackageGraph graph;
        public TelsarenSolution solution;
        public ResolvedPackageGraph currentGraph;
        public SolutionPluginState before;
        public PluginVersionSwitch versionSwitch;

        internal bool IsDependency(ResolvedPackage package)
        {
            // Every package except the graph's root counts as a dependency; IsCurrentDependency
            // applies the same rule to the current graph.
            return package.PackageId != graph.Root.PackageId;
        }

        internal string DescribeReference(LockReference reference)
        {
            if (reference.Scope == "shared")
            {
                return "Shared Code";
            }

            // Single throws if no project, or more than one, has the reference's project id.
            return solution.Projects.Single(project => project.Id == reference.ProjectId).Name;
        }

        internal bool IsCurrentDependency(ResolvedPackage package)
        {
            return package.PackageId != currentGraph.Root.PackageId;
        }

        internal void EnsureUnchanged()
        {
            PluginVersionSwitchOption option = versionSwitch.option;
            // Any of these means the switch no longer applies: the solution or its plugin state
            // was replaced (checked by reference, so an equal copy still counts as changed), the
            // solution is read-only, the ids differ, the versions are already equal, the missing
            // package left the list, or none of its references matches the chosen one.
            if (!ReferenceEquals(versionSwitch.viewModel.CurrentSolution, solution)
                || !ReferenceEquals(solution.PluginState, before)
                || versionSwitch.viewModel.IsSolutionReadOnly
                || option.Installed.PackageId != option.MissingPackage.PackageId
                || option.Installed.Version == option.MissingPackage.Version
                || !before.MissingLibraryPackages.Contains(option.MissingPackage)
                || !option.MissingPackage.References.Any(versionSwitch.MatchesReference))
            {
                throw new InvalidOperationException("The unavailable plugin reference changed. Choose its version again.");
            }
        }
    }

    private sealed class SearchDeclarationScan
    {
        public ParsedSourceFile parsed;
        /// <summary>
        /// Maps a line number to the declaration shown for it; a null value marks a line that has
        /// no declaration.
        /// </summary>
        public Dictionary<int, SearchDeclaration> declarations;
        public IReadOnlySet<string> hiddenHandlerNames;
        public ILookup<int, Token> tokensByLine;
        public string code;

        internal bool IsTypeKeyword(Token token)
        {
            bool keyword = token.Type is TokenType.Class or TokenType.Interface or TokenType.Module or TokenType.Structure;
            // The token must be one of the four type kinds and its text must equal the parsed type
            // keyword, ignoring case.
            return keyword && token.Lexeme.Equals(parsed.TypeKeyword, StringComparison.OrdinalIgnoreCase);
        }

        internal void ClearTypeLines(int opener, int bodyStart, int closer)
        {
            // A non-positive opener means there is no type header to clear.
            if (opener <= 0)
            {
                return;
            }

            for (int line = opener; line < Math.Max(opener + 1, bodyStart); line++)
            {
                declarations[line] = null;
            }

            if (closer > 0)
            {
                declarations[closer] = null;
            }
        }

        internal void RecordDeclaration(int firstLine, int lastLine, MemberInfo member)
        {
            SearchDeclaration declaration = null;
            // Members treated as fixed event handlers keep a null declaration, and so do spans
            // with no value token.
            if (member == null || !IsFixedEventHandler(member, hiddenHandlerNames))
            {
                // Collects the span's tokens in line order; a line with no tokens adds nothing,
                // because the lookup gives an empty sequence.
                Token[] tokens = Enumerable.Range(firstLine, lastLine - firstLine + 1)
                    .SelectMany(line => tokensByLine[line])
                    .ToArray();
                int valueIndex = Array.FindIndex(tokens, IsSearchDeclarationValue);
                if (valueIndex >= 0)
                {
                    // For events the text starts at the event keyword so the keyword is shown; if
                    // no such keyword is found, it starts at the first value token.
                    int eventIndex = member != null && member.Kind == MemberKind.Event
                        ? Array.FindIndex(tokens, token => token.Type == TokenType.Event)
                        : -1;
                    Token[] shown = tokens[(eventIndex >= 0 ? eventIndex : valueIndex)..];

                    var text = new StringBuilder();
                    int previousEnd = shown[0].StartOffset;
                    foreach (Token token in shown)
                    {
                        string gap = code.Substring(previousEnd, token.StartOffset - previousEnd);
                        // Gaps are copied as written unless they span lines, where they become one
                        // space, so "Foo(a,\n    b)" becomes "Foo(a, b)".
                        text.Append(gap.Contains('\n') ? " " : gap);

                        // In type headers, where no member is given, an Inherits or Implements
                        // keyword is shown as ":".
                        bool separator = member == null
                            && (token.Type == TokenType.Inherits || token.Type == TokenType.Implements);
                        text.Append(separator
                            ? ":"
                            : code.Substring(token.StartOffset, token.EndOffset - token.StartOffset).ReplaceLineEndings(" "));
                        previousEnd = token.EndOffset;
                    }

                    // The stored offsets run from the first shown token's start to the last one's
                    // end.
                    declaration = new SearchDeclaration(
                        firstLine,
                        member,
                        text.ToString(),
                        GetSearchDeclarationValueTokens(shown).ToArray(),
                        shown[0].StartOffset,
                        shown[^1].EndOffset);
                }
            }

            // Every line of the span points at the same declaration object, or at null.
            for (int line = firstLine; line <= lastLine; line++)
            {
                declarations[line] = declaration;
            }
        }
    }

    private sealed class SemanticRenameRequest
    {
        public MainWindowViewModel viewModel;
        public SourceFile source;
        public int sourceOffset;
        public CancellationTokenSource cancellation;
        public string designerName;

        internal SemanticRenameResult Finish(bool success, string message)
        {
            // The message is shown in the status bar and also returned in the result.
            viewModel.StatusText = message;
            return new SemanticRenameResult(success, message);
        }

        internal bool IsSource(SourceFile candidate)
        {
            return ReferenceEquals(candidate, source);
        }

        internal bool ContainsOffset(Token token)
        {
            // Half-open range: a token spanning 10–14 contains offsets 10 to 13, but not 14.
            return token.StartOffset <= sourceOffset && sourceOffset < token.EndOffset;
        }

        internal bool ContainsSource(TelsarenProject project)
        {
            return project.Sources.Contains(source);
        }

        internal bool ShowsSource(ItemTabViewModel tab)
        {
            return ReferenceEquals(tab.SourceFile, source);
        }
    }

    private sealed class SemanticRenamePreview
    {
        public ItemTabViewModel initiatingTab;
        public TelsarenSolution solution;
        /// <summary>
        /// The revision, disk generation and settings fingerprint are captured at preparation time
        /// and compared again by IsCurrent.
        /// </summary>
        public long revision;
        public long diskGeneration;
        public string settings;
        public EditorCompilationSnapshot snapshot;
        public HashSet<RenameWorkspaceCandidate> ownedCandidates;
        public Dictionary<string, SourceFile> liveSources;
        public SourceFile[] affectedSources;
        public SemanticRenameRequest request;

        internal void OnOpenTabsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Closing the tab that started the rename cancels the request; the event arguments are
            // not inspected.
            if (initiatingTab != null && !request.viewModel.OpenTabs.Contains(initiatingTab))
            {
                request.cancellation.Cancel();
            }
        }

        internal bool IsCurrent()
        {
            MainWindowViewModel viewModel = request.viewModel;
            // All checks must pass; when no initiating tab was recorded, the open-tab check is
            // skipped.
            return ReferenceEquals(viewModel.CurrentSolution, solution)
                && solution.SolutionRevision == revision
                && viewModel._solutionDiskGeneration == diskGeneration
                && RenameConfigurationFingerprint(solution) == settings
                && (initiatingTab == null || viewModel.OpenTabs.Contains(initiatingTab));
        }

        internal async Task<RenameWorkspaceResult> PrepareAsync(string name, CancellationToken token)
        {
            if (!IsCurrent())
            {
                return RenameWorkspaceResult.Reject(
                    "The solution changed after rename preparation. Close this preview and prepare a new rename.");
            }

            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, request.cancellation.Token);
            // Runs on the thread pool with a token linked to both the caller's token and the
            // request's, so closing the initiating tab also stops the build; if that token is
            // already cancelled, the await throws rather than returning a result.
            RenameWorkspaceResult result = await Task.Run(
                () => SemanticRenameWorkspace.Build(snapshot, request.source.Id, request.sourceOffset, name, linked.Token, request.designerName),
                linked.Token);
            if (result.Candidate != null)
            {
                // The candidate is recorded even if the freshness check below then rejects the
                // result.
                ownedCandidates.Add(result.Candidate);
            }

            // Checks again after the await, because the solution may have changed while the build
            // ran.
            return IsCurrent()
                ? result
                : RenameWorkspaceResult.Reject("The solution changed while rename was being checked. Prepare a new rename.");
        }

        internal RenameSourceMutation ToSourceMutation(RenameSourceCandidate change)
        {
            // The dictionary indexer throws if the change names a source id that is not among the
            // live sources.
            return new RenameSourceMutation(liveSources[change.Id], change.Before, change.After, change.Edits);
        }

        internal RenameSettingMutation ToSettingMutation(RenameSettingsCandidate change)
        {
            return new RenameSettingMutation(
                solution.Projects.Single(project => project.Id == change.ProjectId).BuildSettings,
                change.BeforeWindow,
                change.AfterWindow,
                change.BeforePage,
                change.AfterPage,
                change.BeforeHandler,
                change.AfterHandler);
        }

        internal void RefreshAffectedSources()
        {
            // Asks the view model to refresh only the sources the rename touched.
            request.viewModel.RefreshAfterSemanticRename(affectedSources);
        }
    }

    private sealed partial class IdeScriptAddition
    {
        /// <summary>
        /// Carries the tab, the owning solution, the script and the position where the script is
        /// reinserted.
        /// </summary>
        public MainWindowViewModel viewModel;
        public IdeScriptTabViewModel tab;
        public IdeScriptDocument.PersonalState personalState;
        public TelsarenSolution owner;
        public SolutionIdeScript script;
        public int index;

        internal void Attach()
        {
            // When the tab has been closed, a new tab is opened on a fresh document with the same
            // text and restored personal state, and it replaces the field so the later steps use
            // it.
            if (!viewModel.OpenTabs.Contains(tab))
            {
                var document = new IdeScriptDocument(tab.Document.Text, null);
                document.RestorePersonalState(DetachPersonalState(tab.ScriptDocument.CapturePersonalState()));
                tab = viewModel.OpenIdeScriptDocument(document, tab.DebuggerState);
            }

            // Captures the personal state of whichever tab is now used, before the document is
            // attached to the solution.
            personalState = tab.ScriptDocument.CapturePersonalState();
            viewModel.PersistIdeScriptDebuggerState(tab);
            tab.ScriptDocument.AttachToSolution(owner, script);
            // The index is capped at the list size, so index 5 with three scripts inserts at
            // position 3, the end of the list.
            owner.IdeScripts.Insert(Math.Min(index, owner.IdeScripts.Count), script);
            // Activates the tab first, then refreshes the script state and reports the addition in
            // the status bar.
            viewModel.ActiveTab = tab;
            viewModel.UpdateIdeScriptState();
            viewModel.StatusText = "Added " + script.Name + " to the solution.";
        }
    }
}
