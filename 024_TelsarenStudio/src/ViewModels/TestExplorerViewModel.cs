/*
 * Keeps a project, class and method tree of discovered tests, rebuilt one project at a time from
 * discovery manifests, and updates the method nodes as run results arrive. _allRoots holds every
 * project node, while RootNodes mirrors only the visible ones, in the same order. Two dictionaries
 * keyed by stable test id index the method nodes and their parent nodes for lookups by id, by
 * source line and by failure status. Search text and the status filter set each node's visibility,
 * which drives RootNodes and the empty-state text. A run goes through BeginRun, then any number of
 * MarkStarted, ApplyResult or ApplyUpdates calls, and ends with CompleteRun or EndRunWithFailure.
 * GlyphsChanged is raised after changes that can alter the per-line glyphs returned by GetGlyph.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Testing;

namespace Telsaren.Studio.ViewModels {
    public partial class TestExplorerViewModel : ObservableObject {
        /// <summary>
        /// Holds every project node whether or not it passes the filters. It is kept sorted by
        /// name, and RootNodes is rebuilt from it in this order.
        /// </summary>
        private readonly List<TestExplorerNodeViewModel> _allRoots = new();
        /// <summary>
        /// Holds method nodes only, keyed case-sensitively by stable id. It is the single source
        /// for failure lists, descriptor lookups and glyphs.
        /// </summary>
        private readonly Dictionary<string, TestExplorerNodeViewModel> _methodsById = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Lets a single result update recompute the visibility of its class and project nodes
        /// without walking the whole tree.
        /// </summary>
        private readonly Dictionary<string, (
            TestExplorerNodeViewModel ClassNode,
            TestExplorerNodeViewModel ProjectNode
        )> _parentsByMethodId = new(System.StringComparer.Ordinal);

        public ObservableCollection<TestExplorerNodeViewModel> RootNodes { get; } = new();
        public IReadOnlyList<TestExplorerStatusFilter> StatusFilters { get; } = System.Enum
            .GetValues<TestExplorerStatusFilter>();
        /// <summary>
        /// Every property derived from the selection is listed here, so changing the selection
        /// refreshes all of them at once.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelection))]
        [NotifyPropertyChangedFor(nameof(SelectedResult))]
        [NotifyPropertyChangedFor(nameof(DetailsText))]
        [NotifyPropertyChangedFor(nameof(SelectedTestName))]
        [NotifyPropertyChangedFor(nameof(SelectedTestSummaryText))]
        [NotifyPropertyChangedFor(nameof(SelectedTestDetailsText))]
        [NotifyPropertyChangedFor(nameof(HasSelectedTestDetails))]
        private TestExplorerNodeViewModel? _selectedNode;
        [ObservableProperty] private string _searchText = "";
        [ObservableProperty] private TestExplorerStatusFilter _statusFilter =
            TestExplorerStatusFilter.All;
        [ObservableProperty] private string _summaryText = "No test run yet";
        [ObservableProperty] private string _emptyStateText =
            "Run tests or add a unit test to begin.";
        [ObservableProperty] private bool _showEmptyState;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasRunFailure))]
        private string _runFailureText = "";
        [ObservableProperty] private bool _isRunning;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasRunWarnings))]
        private string _runWarningsText = "";
        /// <summary>
        /// Controls whether an empty tree shows the empty-state panel. OpenExplicitly,
        /// ShowDiscoveryFailure and BeginRun set it, and Clear resets it.
        /// </summary>
        private bool _wasExplicitlyOpened;
        public event System.Action? GlyphsChanged;
        /// <summary>
        /// Project and class nodes are built here without a descriptor, so only a method node
        /// counts as a selection.
        /// </summary>
        public bool HasSelection => SelectedNode?.Descriptor is not null;
        public bool HasRunFailure => !string.IsNullOrWhiteSpace(RunFailureText);
        public TestResult? SelectedResult => SelectedNode?.Result;
        public string DetailsText => BuildDetails(SelectedNode);
        public string SelectedTestName => SelectedNode?.Descriptor is null
            ? ""
            : SelectedNode.QualifiedName;
        public string SelectedTestSummaryText => BuildSummary(SelectedNode);
        public string SelectedTestDetailsText => BuildDetailsBody(SelectedNode);
        public bool HasSelectedTestDetails => !string.IsNullOrWhiteSpace(SelectedTestDetailsText);

        /// <summary>
        /// Errored and timed-out tests count as failures here and in every other failure check in
        /// this class.
        /// </summary>
        public bool HasFailedTests => _methodsById.Values.Any(node =>
            node.Status is TestResultStatus.Failed or TestResultStatus.Error
                or TestResultStatus.TimedOut);

        /// <summary>
        /// The ordinal ThenBy breaks ties between names that differ only in case, so the order is
        /// fixed. For example, "Ab" and "ab" are equal ignoring case, and the ordinal comparison
        /// puts "Ab" first.
        /// </summary>
        public IReadOnlyList<string> FailedTestIds => _methodsById.Values
            .Where(node => node.Status is TestResultStatus.Failed or TestResultStatus.Error
                or TestResultStatus.TimedOut)
            .OrderBy(node => node.QualifiedName, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(node => node.QualifiedName, System.StringComparer.Ordinal)
            .Select(node => node.StableId)
            .ToArray();

        public void OpenExplicitly() {
            _wasExplicitlyOpened = true;
            RefreshEmptyState();
        }

        /// <summary>
        /// Replaces one project's subtree with the manifest's content and keeps earlier results for
        /// tests whose stable ids remain.
        /// </summary>
        public void UpdateDiscovery(TestManifest manifest) {
            System.ArgumentNullException.ThrowIfNull(manifest);
            // The snapshot covers every project and is taken before any removal, so a result is
            // carried over for any surviving stable id.
            var previousResults = _methodsById
                .Where(pair => pair.Value.Result is not null)
                .ToDictionary(pair => pair.Key, pair => pair.Value.Result!, System.StringComparer.Ordinal);
            var existingRoot = _allRoots.FirstOrDefault(root => root.ProjectId == manifest.ProjectId);
            if (existingRoot is not null)
                _allRoots.Remove(existingRoot);
            // ToArray copies the ids first, because removing entries while enumerating the
            // dictionary's values would throw.
            foreach (var methodId in _methodsById.Values
                .Where(node => node.ProjectId == manifest.ProjectId)
                .Select(node => node.StableId)
                .ToArray()) {
                _methodsById.Remove(methodId);
                _parentsByMethodId.Remove(methodId);
            }

            // An empty manifest only removes the project, so no root node is added for it.
            if (manifest.Tests.Count > 0) {
                var projectNode = new TestExplorerNodeViewModel(
                    TestExplorerNodeKind.Project,
                    manifest.ProjectName,
                    manifest.ProjectName,
                    manifest.ProjectId);

                // Grouping ignores case, so class names differing only in case merge into one
                // class node. The ordinal ThenBy keeps the order of the groups fixed.
                foreach (var classGroup in manifest.Tests
                    .GroupBy(test => test.DeclaringClassCanonicalName, System.StringComparer.OrdinalIgnoreCase)
                    .OrderBy(group => group.Key, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(group => group.Key, System.StringComparer.Ordinal)) {
                    // Uses the last dotted segment as the display name. For example,
                    // "Acme.Tests.MathTests" gives "MathTests", and a key with no dot is used
                    // whole.
                    var className = classGroup.Key.Split('.').Last();
                    var classNode = new TestExplorerNodeViewModel(
                        TestExplorerNodeKind.Class,
                        className,
                        classGroup.Key,
                        manifest.ProjectId);

                    foreach (var test in classGroup
                        .OrderBy(test => test.MethodName, System.StringComparer.OrdinalIgnoreCase)
                        .ThenBy(test => test.MethodName, System.StringComparer.Ordinal)) {
                        var methodNode = new TestExplorerNodeViewModel(
                            TestExplorerNodeKind.Method,
                            test.MethodName,
                            test.FullyQualifiedName,
                            manifest.ProjectId,
                            test);
                        // Restores the earlier result so that rediscovery does not wipe statuses
                        // shown in the tree.
                        if (previousResults.TryGetValue(test.StableId, out var result))
                            methodNode.ApplyResult(result);
                        classNode.Children.Add(methodNode);
                        // The indexer overwrites, so a repeated stable id leaves only its last
                        // node indexed, while both nodes stay in the tree.
                        _methodsById[test.StableId] = methodNode;
                        _parentsByMethodId[test.StableId] = (classNode, projectNode);
                    }

                    projectNode.Children.Add(classNode);
                }

                projectNode.IsExpanded = true;
                _allRoots.Add(projectNode);
            }

            // Sorts case-insensitively and uses an ordinal comparison only as a tie-break,
            // matching the ordering used elsewhere in this class.
            _allRoots.Sort((left, right) => {
                var comparison = System.StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
                return comparison == 0
                    ? System.StringComparer.Ordinal.Compare(left.Name, right.Name)
                    : comparison;
            });
            // ApplyFilter must run first: it sets visibility and syncs RootNodes, and the
            // empty-state check reads RootNodes.
            ApplyFilter();
            RefreshEmptyState();
            NotifyFailedTestsChanged();
            GlyphsChanged?.Invoke();
        }

        /// <summary>
        /// Mirrors the removal half of UpdateDiscovery and then refreshes the same derived state in
        /// the same order.
        /// </summary>
        public void RemoveProject(string projectId) {
            _allRoots.RemoveAll(root => root.ProjectId == projectId);
            foreach (var methodId in _methodsById.Values
                .Where(node => node.ProjectId == projectId)
                .Select(node => node.StableId)
                .ToArray()) {
                _methodsById.Remove(methodId);
                _parentsByMethodId.Remove(methodId);
            }

            ApplyFilter();
            RefreshEmptyState();
            NotifyFailedTestsChanged();
            GlyphsChanged?.Invoke();
        }

        public bool HasRunWarnings => !string.IsNullOrWhiteSpace(RunWarningsText);

        /// <summary>
        /// Resets the tree, the texts and the explicit-open flag. EmptyStateText keeps its last
        /// value until the next empty-state refresh.
        /// </summary>
        public void Clear() {
            _allRoots.Clear();
            _methodsById.Clear();
            _parentsByMethodId.Clear();
            RootNodes.Clear();
            SelectedNode = null;
            SummaryText = "No test run yet";
            RunWarningsText = "";
            RunFailureText = "";
            ShowEmptyState = false;
            _wasExplicitlyOpened = false;
            NotifyFailedTestsChanged();
            GlyphsChanged?.Invoke();
        }

        /// <summary>
        /// Leaves the tree untouched. Setting the explicit-open flag keeps later empty-state
        /// refreshes active.
        /// </summary>
        public void ShowDiscoveryFailure(string message) {
            _wasExplicitlyOpened = true;
            RunFailureText = message;
            EmptyStateText = message;
            ShowEmptyState = true;
            SummaryText = "Test discovery failed";
        }

        /// <summary>
        /// Ids not in the index are skipped. Each known test gets its result cleared, so
        /// CompleteRun later treats it as not yet streamed.
        /// </summary>
        public void BeginRun(IEnumerable<string> selectedIds) {
            _wasExplicitlyOpened = true;
            RunFailureText = "";
            IsRunning = true;
            foreach (var id in selectedIds) {
                if (!_methodsById.TryGetValue(id, out var node))
                    continue;
                node.IsStale = false;
                node.Status = TestResultStatus.NotRun;
                node.Duration = System.TimeSpan.Zero;
                node.Result = null;
            }
            SummaryText = "Running tests…";
            ShowEmptyState = false;
            ApplyFilter();
            NotifyFailedTestsChanged();
            GlyphsChanged?.Invoke();
        }

        /// <summary>
        /// Wraps a single result as a one-item batch so it takes the same path as streamed updates.
        /// </summary>
        public void ApplyResult(TestResult result) {
            ApplyUpdates([TestRunUiUpdate.Completed(result)]);
        }

        /// <summary>
        /// Flags one test as running, again through the batch path.
        /// </summary>
        public void MarkStarted(string stableId) {
            ApplyUpdates([TestRunUiUpdate.Started(stableId)]);
        }

        internal void ApplyUpdates(IReadOnlyList<TestRunUiUpdate> updates) {
            ApplyUpdates(updates, notifyGlyphsChanged: true);
        }

        /// <summary>
        /// Applies only the summary results that streaming did not already deliver, which are nodes
        /// whose Result is still null after BeginRun. Glyph notices are held back for the single
        /// invoke at the end. The counts come from summary.Results, not from the tree. For example,
        /// 5 results with 3 passed, 1 errored and 1 cancelled give "5 tests · 3 passed · 1 failed ·
        /// 0 skipped · 1 not run".
        /// </summary>
        public void CompleteRun(Telsaren.Studio.Services.TestRunSummary summary) {
            var withoutStreamedResults = summary.Results
                .Where(result => _methodsById.TryGetValue(result.StableId, out var node)
                    && node.Result is null)
                .Select(TestRunUiUpdate.Completed)
                .ToArray();
            ApplyUpdates(withoutStreamedResults, notifyGlyphsChanged: false);
            // A null infrastructure failure clears any earlier failure text.
            RunFailureText = summary.InfrastructureFailure ?? "";
            RunWarningsText = string.Join(System.Environment.NewLine, summary.Warnings);
            IsRunning = false;
            var passed = summary.Results.Count(result => result.Status == TestResultStatus.Passed);
            var failed = summary.Results.Count(result => result.Status is
                TestResultStatus.Failed or TestResultStatus.Error or TestResultStatus.TimedOut);
            var skipped = summary.Results.Count(result => result.Status == TestResultStatus.Skipped);
            var notRun = summary.Results.Count(result => result.Status is
                TestResultStatus.Cancelled or TestResultStatus.NotRun);
            SummaryText =
                $"{summary.Results.Count} tests · {passed} passed · {failed} failed · {skipped} skipped · {notRun} not run · {summary.Duration.TotalSeconds:0.00} s";
            RefreshEmptyState();
            GlyphsChanged?.Invoke();
        }

        /// <summary>
        /// Unlike RefreshEmptyState, this shows the empty panel whenever no roots are visible, even
        /// if the explorer was never explicitly opened.
        /// </summary>
        public void EndRunWithFailure(string message) {
            IsRunning = false;
            RunFailureText = message;
            SummaryText = "Test run failed: " + message;
            EmptyStateText = message;
            ShowEmptyState = RootNodes.Count == 0;
            GlyphsChanged?.Invoke();
        }

        /// <summary>
        /// Does not reapply filters, so visibility stays as it was. Only the selected details and
        /// the glyphs are refreshed.
        /// </summary>
        public void MarkProjectStale(string projectId) {
            foreach (var node in _methodsById.Values.Where(node => node.ProjectId == projectId))
                node.MarkStale();
            NotifySelectedTestDetailsChanged();
            GlyphsChanged?.Invoke();
        }

        public TestDescriptor? FindDescriptor(string stableId) {
            return _methodsById.TryGetValue(stableId, out var node)
                ? node.Descriptor
                : null;
        }

        /// <summary>
        /// A null sourceId matches every test in the project. ProjectId is compared
        /// case-sensitively, while the sort ignores case and uses an ordinal tie-break.
        /// </summary>
        public IReadOnlyList<TestDescriptor> GetDescriptors(string projectId,
            string? sourceId = null) {
            return _methodsById.Values
                .Select(node => node.Descriptor)
                .Where(descriptor => descriptor is not null
                    && descriptor.ProjectId == projectId
                    && (sourceId is null || descriptor.SourceId == sourceId))
                .Cast<TestDescriptor>()
                .OrderBy(descriptor => descriptor.FullyQualifiedName, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(descriptor => descriptor.FullyQualifiedName, System.StringComparer.Ordinal)
                .ToArray();
        }

        public TestDescriptor? FindAt(string sourceKey, int line) {
            return _methodsById.Values
                .Select(node => node.Descriptor)
                .Where(test => test is not null
                    && string.Equals(test.SourceKey, sourceKey, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(test => System.Math.Abs(test!.Line - line))
                .FirstOrDefault();
        }

        /// <summary>
        /// Works the same way as FindAt but matches on SourceId.
        /// </summary>
        public TestDescriptor? FindAtSource(string sourceId, int line) {
            return _methodsById.Values
                .Select(node => node.Descriptor)
                .Where(test => test is not null
                    && string.Equals(test.SourceId, sourceId, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(test => System.Math.Abs(test!.Line - line))
                .FirstOrDefault();
        }

        /// <summary>
        /// Matches only a test whose method line or class line equals the given line exactly.
        /// </summary>
        public TestDescriptor? FindDeclarationAtSource(string sourceId, int line) {
            return _methodsById.Values
                .Select(node => node.Descriptor)
                .Where(test => test is not null
                    && string.Equals(test.SourceId, sourceId, System.StringComparison.OrdinalIgnoreCase)
                    && (test.Line == line || test.ClassLine == line))
                // A method at this exact line takes precedence over its enclosing class.
                .OrderBy(test => test!.Line == line ? 0 : 1)
                .ThenBy(test => test!.FullyQualifiedName, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(test => test!.FullyQualifiedName, System.StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// The line can be either a method or a class declaration. Either way the result is every
        /// test in the same source whose declaring class matches, ignoring case, or an empty array
        /// when nothing is declared there.
        /// </summary>
        public IReadOnlyList<TestDescriptor> GetClassDescriptors(string sourceId,
            int declarationLine) {
            var declaration = FindDeclarationAtSource(sourceId, declarationLine);
            if (declaration is null)
                return System.Array.Empty<TestDescriptor>();
            return _methodsById.Values
                .Select(node => node.Descriptor)
                .Where(test => test is not null
                    && string.Equals(test.SourceId, sourceId, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(test.DeclaringClassCanonicalName,
                        declaration.DeclaringClassCanonicalName,
                        System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(test => test!.FullyQualifiedName, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(test => test!.FullyQualifiedName, System.StringComparer.Ordinal)
                .Cast<TestDescriptor>()
                .ToArray();
        }

        /// <summary>
        /// A method declared on the line takes priority. Otherwise all tests whose class is
        /// declared on the line are combined into one glyph, and null means no test is declared
        /// there.
        /// </summary>
        public TestGlyphInfo? GetGlyph(string sourceId, int line) {
            var method = _methodsById.Values.FirstOrDefault(node =>
                node.Descriptor?.SourceId == sourceId && node.Descriptor.Line == line);
            if (method is not null)
                return new TestGlyphInfo(method.Status, method.IsStale, method.IsRunningTest);

            var classTests = _methodsById.Values
                .Where(node => node.Descriptor?.SourceId == sourceId &&
                               node.Descriptor.ClassLine == line)
                .ToArray();
            if (classTests.Length == 0)
                return null;

            var running = classTests.Any(node => node.IsRunningTest);
            var stale = classTests.Any(node => node.IsStale);
            // A class glyph is Failed if any test failed, errored or timed out. It is
            // Passed or Skipped only when every test has that status; any other mix shows as
            // NotRun. For example, two passed tests and one skipped test give NotRun.
            var status = classTests.Any(node => node.Status is
                TestResultStatus.Failed or TestResultStatus.Error or
                TestResultStatus.TimedOut)
                ? TestResultStatus.Failed
                : classTests.All(node => node.Status == TestResultStatus.Passed)
                    ? TestResultStatus.Passed
                    : classTests.All(node => node.Status == TestResultStatus.Skipped)
                        ? TestResultStatus.Skipped
                        : TestResultStatus.NotRun;
            return new TestGlyphInfo(status, stale, running);
        }

        /// <summary>
        /// Only method nodes are tested against the filters. A class is visible when any of its
        /// methods is, and a project when any of its classes is.
        /// </summary>
        private void ApplyFilter() {
            foreach (var root in _allRoots) {
                var rootVisible = false;
                foreach (var classNode in root.Children) {
                    var classVisible = false;
                    foreach (var method in classNode.Children) {
                        method.IsVisible = MatchesFilters(method);
                        classVisible |= method.IsVisible;
                    }
                    classNode.IsVisible = classVisible;
                    rootVisible |= classVisible;
                }
                root.IsVisible = rootVisible;
            }

            SynchroniseVisibleRoots();
            RefreshEmptyState();
        }

        private void ApplyUpdates(IReadOnlyList<TestRunUiUpdate> updates,
            bool notifyGlyphsChanged) {
            if (updates.Count == 0)
                return;

            var changed = false;
            var failedSetChanged = false;
            var detailsChanged = false;
            var visibilityChanged = false;
            // Collects the ids that have a result in this batch. A start marker for such an id is
            // skipped, so a test is not flagged as running after its result arrived in the same
            // batch.
            var streamedResultIds = updates
                .Where(update => update.Result is not null)
                .Select(update => update.StableId)
                .ToHashSet(System.StringComparer.Ordinal);
            // Ids not in the index are ignored, and a batch made only of those ends early without
            // any notice.
            foreach (var update in updates) {
                if (!_methodsById.TryGetValue(update.StableId, out var method))
                    continue;
                if (update.Result is null) {
                    if (streamedResultIds.Contains(update.StableId))
                        continue;
                    method.IsRunningTest = true;
                } else {
                    method.ApplyResult(update.Result);
                    failedSetChanged = true;
                    // The details text is refreshed only when the updated test is the selected
                    // one.
                    detailsChanged |= ReferenceEquals(SelectedNode, method);
                    visibilityChanged |= RefreshResultVisibility(update.StableId, method);
                }
                changed = true;
            }
            if (!changed)
                return;
            if (failedSetChanged)
                NotifyFailedTestsChanged();
            if (detailsChanged)
                NotifySelectedTestDetailsChanged();
            if (visibilityChanged)
                RefreshEmptyState();
            if (notifyGlyphsChanged)
                GlyphsChanged?.Invoke();
        }

        /// <summary>
        /// Under the All filter a result cannot change a method's visibility, because the search
        /// text does not depend on the result, so nothing is recomputed. RootNodes needs syncing
        /// only when the project's visibility flips.
        /// </summary>
        private bool RefreshResultVisibility(string stableId, TestExplorerNodeViewModel method) {
            if (StatusFilter == TestExplorerStatusFilter.All ||
                !_parentsByMethodId.TryGetValue(stableId, out var parents))
                return false;

            var previousMethodVisibility = method.IsVisible;
            var previousClassVisibility = parents.ClassNode.IsVisible;
            var previousProjectVisibility = parents.ProjectNode.IsVisible;
            method.IsVisible = MatchesFilters(method);
            parents.ClassNode.IsVisible = parents.ClassNode.Children.Any(child => child.IsVisible);
            parents.ProjectNode.IsVisible = parents.ProjectNode.Children.Any(child => child.IsVisible);
            if (previousProjectVisibility != parents.ProjectNode.IsVisible)
                SynchroniseVisibleRoots();
            // Returns true if any of the three levels changed visibility, so the caller refreshes
            // the empty state.
            return previousMethodVisibility != method.IsVisible
                || previousClassVisibility != parents.ClassNode.IsVisible
                || previousProjectVisibility != parents.ProjectNode.IsVisible;
        }

        /// <summary>
        /// The search is trimmed and matched as a case-insensitive substring of the qualified name.
        /// Blank search text matches every test. Errored and timed-out tests count as Failed, and
        /// cancelled tests count as NotRun.
        /// </summary>
        private bool MatchesFilters(TestExplorerNodeViewModel method) {
            var matchesSearch = string.IsNullOrWhiteSpace(SearchText) ||
                                method.QualifiedName.Contains(SearchText.Trim(),
                                    System.StringComparison.OrdinalIgnoreCase);
            var matchesStatus = StatusFilter switch {
                TestExplorerStatusFilter.All => true,
                TestExplorerStatusFilter.Passed => method.Status == TestResultStatus.Passed,
                TestExplorerStatusFilter.Failed => method.Status is TestResultStatus.Failed
                    or TestResultStatus.Error or TestResultStatus.TimedOut,
                TestExplorerStatusFilter.Skipped => method.Status == TestResultStatus.Skipped,
                TestExplorerStatusFilter.NotRun => method.Status is TestResultStatus.Cancelled
                    or TestResultStatus.NotRun,
                _ => true
            };
            return matchesSearch && matchesStatus;
        }

        /// <summary>
        /// Edits RootNodes in place instead of rebuilding it. Matching items are left alone, others
        /// are moved or inserted at the current index, and the tail is trimmed. For example,
        /// RootNodes [B, C] with visible roots [A, C] becomes [A, B, C] after inserting A, then C
        /// moves to index 1 giving [A, C, B], and trimming gives [A, C].
        /// </summary>
        private void SynchroniseVisibleRoots() {
            var index = 0;
            foreach (var root in _allRoots.Where(root => root.IsVisible)) {
                if (index < RootNodes.Count && ReferenceEquals(RootNodes[index], root)) {
                    index++;
                    continue;
                }

                var existingIndex = RootNodes.IndexOf(root);
                if (existingIndex >= 0)
                    RootNodes.Move(existingIndex, index);
                else
                    RootNodes.Insert(index, root);
                index++;
            }

            while (RootNodes.Count > index)
                RootNodes.RemoveAt(RootNodes.Count - 1);
        }

        /// <summary>
        /// The text is rewritten only while the panel is shown, and the wording depends on whether
        /// any filter is active. A hidden panel keeps its earlier text.
        /// </summary>
        private void RefreshEmptyState() {
            ShowEmptyState = _wasExplicitlyOpened && RootNodes.Count == 0;
            if (ShowEmptyState && string.IsNullOrWhiteSpace(SearchText) &&
                StatusFilter == TestExplorerStatusFilter.All) {
                EmptyStateText =
                    "No tests were discovered. Add a Test-scoped class that inherits TestCase.";
            } else if (ShowEmptyState) {
                EmptyStateText = "No tests match the current filters.";
            }
        }

        private void NotifyFailedTestsChanged() {
            OnPropertyChanged(nameof(HasFailedTests));
            OnPropertyChanged(nameof(FailedTestIds));
        }

        /// <summary>
        /// Combines the qualified name, the summary line and, when there is one, the details body.
        /// </summary>
        private static string BuildDetails(TestExplorerNodeViewModel? node) {
            if (node?.Descriptor is null)
                return "Select a test to inspect its result.";
            var details = BuildDetailsBody(node);
            return string.IsNullOrWhiteSpace(details)
                ? node.QualifiedName + "\n" + BuildSummary(node)
                : $"{node.QualifiedName}\n{BuildSummary(node)}\n{details}";
        }

        /// <summary>
        /// Shows durations under a second in whole milliseconds and longer ones in seconds. For
        /// example, 250 ms gives "250 ms" and 1500 ms gives "1.50 s".
        /// </summary>
        private static string BuildSummary(TestExplorerNodeViewModel? node) {
            if (node?.Descriptor is null)
                return "";
            if (node.Result is null)
                return "Not run";
            var duration = node.Result.Duration.TotalMilliseconds < 1000
                ? $"{node.Result.Duration.TotalMilliseconds:0} ms"
                : $"{node.Result.Duration.TotalSeconds:0.00} s";
            return $"{node.StatusText} in {duration}";
        }

        /// <summary>
        /// Builds the sections in a fixed order: assertion failure, exception with stack frames,
        /// skip reason, captured output, warnings, then the secondary exception. A missing result
        /// gives an empty body.
        /// </summary>
        private static string BuildDetailsBody(TestExplorerNodeViewModel? node) {
            if (node?.Descriptor is null)
                return "Select a test to inspect its result.";
            var result = node.Result;
            if (result is null)
                return "";
            var builder = new StringBuilder();
            if (result.Failure is { } failure) {
                if (!string.IsNullOrWhiteSpace(failure.UserMessage))
                    builder.AppendLine(failure.UserMessage);
                builder.AppendLine($"Assertion: {failure.Kind}");
                if (failure.Expected is not null)
                    builder.AppendLine($"Expected: {failure.Expected} ({failure.ExpectedType})");
                if (failure.Actual is not null)
                    builder.AppendLine($"Actual: {failure.Actual} ({failure.ActualType})");
                if (!string.IsNullOrWhiteSpace(failure.Difference))
                    builder.AppendLine($"Difference: {failure.Difference}");
            }
            if (result.Exception is { } exception) {
                builder.AppendLine($"{exception.Type}: {exception.Message}");
                foreach (var frame in exception.StackFrames)
                    builder.AppendLine($"  at {frame.Name} ({frame.File}:{frame.Line})");
            }
            if (!string.IsNullOrWhiteSpace(result.SkipReason))
                builder.AppendLine($"Skipped: {result.SkipReason}");
            // Output chunks are appended as they are, after a blank line when other text comes
            // first. A final newline is added only when the text does not already end with one.
            if (result.Output is { Count: > 0 }) {
                if (builder.Length > 0)
                    builder.AppendLine();
                foreach (var chunk in result.Output)
                    builder.Append(chunk.Text);
                if (!builder.ToString().EndsWith('\n'))
                    builder.AppendLine();
            }
            foreach (var warning in result.Warnings ?? System.Array.Empty<TestWarning>())
                builder.AppendLine($"Warning: {warning.Message}");
            if (result.SecondaryException is { } secondary)
                builder.AppendLine($"Secondary error: {secondary.Type}: {secondary.Message}");
            // Trimming removes the trailing newline left by the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        private void NotifySelectedTestDetailsChanged() {
            OnPropertyChanged(nameof(SelectedResult));
            OnPropertyChanged(nameof(DetailsText));
            OnPropertyChanged(nameof(SelectedTestSummaryText));
            OnPropertyChanged(nameof(SelectedTestDetailsText));
            OnPropertyChanged(nameof(HasSelectedTestDetails));
        }

        /// <summary>
        /// Any change to the search text reapplies the filters to the whole tree.
        /// </summary>
        partial void OnSearchTextChanged(string value) {
            ApplyFilter();
        }

        /// <summary>
        /// A change of status filter also rebuilds the visibility of the whole tree.
        /// </summary>
        partial void OnStatusFilterChanged(TestExplorerStatusFilter value) {
            ApplyFilter();
        }
    }
}
