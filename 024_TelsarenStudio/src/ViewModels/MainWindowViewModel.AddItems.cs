/*
 * Adds new sources to a project, changes build scope and the default web page, and applies
 * assistant-written test classes. Most Add commands share one sequence: refuse when the solution
 * is read-only, resolve an insert target, pick a name the target collection does not already use,
 * build a dirty SourceFile with starter code or layout, add it, subscribe to it, mark the
 * structure dirty, rebuild the Navigator, select the new node and push an AddItemAction.
 * ApplyTestClassFromAssistantAsync wraps a compile validation between two rounds of edit flushing
 * and revision checks, so that it never writes over a draft or a solution that changed while
 * validation ran. The unique-name helpers all compare names case-insensitively.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
    : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// True when any open item tab, or the Inspector, holds an unsaved editor draft. A null
    /// documentId checks every document; otherwise only the tab whose source Id matches is
    /// considered.
    /// </summary>
    internal bool HasUncommittedSourceDraft(string? documentId = null)
    {
        return OpenTabs
            .OfType<ItemTabViewModel>()
            .Any(tab => (documentId is null || tab.SourceFile.Id == documentId) &&
                tab.HasUncommittedSourceDraft) ||
            Inspector.HasUncommittedSourceDraft(documentId);
    }

    /// <summary>
    /// Returns a result with a success flag, a machine-readable code, a message and a RetrySafe
    /// hint. Every early return happens before the project is touched. Cancellation is reported by
    /// throwing, not by returning a result.
    /// </summary>
    internal async Task<AiTestClassApplicationResult> ApplyTestClassFromAssistantAsync(
        string? projectId,
        string sourceName,
        string sourceCode,
        long expectedSolutionRevision,
        CancellationToken cancellationToken)
    {
        // With no solution there is nothing to change, so the caller may retry once a solution is
        // loaded.
        if (CurrentSolution is null)
            return new AiTestClassApplicationResult(
                false,
                "solution_unavailable",
                "No solution is loaded. No project changes were made.",
                RetrySafe: true);

        // Unlike the other early failures, this one does not pass RetrySafe explicitly.
        if (IsSolutionReadOnly)
            return new AiTestClassApplicationResult(
                false,
                "solution_read_only",
                "The solution is read-only. No project changes were made.");

        // Both the target name and the full class text are required. A blank value in either one
        // fails here.
        if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(sourceCode))
        {
            return new AiTestClassApplicationResult(
                false,
                "test_class_arguments_required",
                "sourceName and the complete sourceCode are required. No project changes were made.",
                RetrySafe: true);
        }

        // The solution reference is captured so the check after validation can use ReferenceEquals
        // to detect that a different solution was loaded in the meantime.
        var solution = CurrentSolution;
        // A blank projectId falls back to the active project. Otherwise the Id must match exactly,
        // and no match gives null.
        var project = string.IsNullOrWhiteSpace(projectId)
            ? ActiveProject
            : solution.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        if (project is null)
            return new AiTestClassApplicationResult(
                false,
                "project_unavailable",
                "The conversation's project is no longer available. No project changes were made.",
                RetrySafe: true);

        // Flush before checking the revision.
        FlushAllEdits();
        // A negative revision is always rejected. The draft check runs after the flush, so it
        // catches any editor text the flush did not commit, and the apply fails rather than
        // overwriting it.
        if (expectedSolutionRevision < 0 ||
            expectedSolutionRevision != solution.SolutionRevision ||
            HasUncommittedSourceDraft())
        {
            return new AiTestClassApplicationResult(
                false,
                "version_conflict",
                "The solution changed after it was read. Read the current source and tests, " +
                "review the developer's changes, then retry with the new solutionRevision. " +
                "No project changes were made.",
                RetrySafe: true);
        }

        // The name is trimmed and compared case-insensitively. If two sources match, the first in
        // project order wins.
        var source = project.Sources.FirstOrDefault(candidate =>
            candidate.Name.Equals(sourceName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (source is null)
            return new AiTestClassApplicationResult(
                false,
                "test_source_not_found",
                $"No source named '{sourceName.Trim()}' exists in project '{project.Name}'. " +
                "Use GetProjectStructure, then call ApplyTestClass with a production Class, " +
                "Module, or existing Test-scoped Class. No project changes were made.",
                RetrySafe: true);

        // Allowed targets are an Application-scoped Class or Module (tests are written for it) and
        // an existing Test-scoped Class (it is updated).
        if ((source.BuildScope == SourceBuildScope.Application &&
             source.Kind is not (SourceKind.Class or SourceKind.Module)) ||
            (source.BuildScope == SourceBuildScope.Test && source.Kind is not SourceKind.Class))
        {
            return new AiTestClassApplicationResult(
                false,
                "unsupported_test_source",
                $"'{source.Name}' is not an application Class or Module, or an existing Test-scoped " +
                "Class. No project changes were made.",
                RetrySafe: true);
        }

        // The context supplies the destination source Id when a test class already exists, the
        // preferred name for a new one, and the solution revision it was built from.
        var context = _testClassApplicationContextBuilder.Build(solution, project, source);
        // "\r\n" must be replaced before lone "\r"; in the other order "a\r\nb" would become
        // "a\n\nb". After trimming, the code has no leading or trailing blank lines.
        var normalizedCode = sourceCode
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();
        // When no destination exists, a new GUID in "D" format becomes the Id, and IsNewSource is
        // set to true so the apply step creates the source instead of looking it up.
        var proposal = new AiTestClassProposal(
            context.ExistingDestinationSourceId ?? Guid.NewGuid().ToString("D"),
            context.PreferredDestinationName,
            normalizedCode,
            context.ExistingDestinationSourceId is null);
        var validate = _aiTestClassValidator.Prepare(solution, project, context, proposal);
        // Validation is awaited and may take a long time. The solution can change while it runs,
        // which is why everything is checked again afterwards.
        var validation = await TestClassValidationRunner.Invoke(validate, cancellationToken);
        // An OperationCanceledException propagates to the caller here. No result object is built
        // for a cancelled run.
        cancellationToken.ThrowIfCancellationRequested();
        if (!validation.Succeeded)
        {
            // On failure the validator's diagnostic text goes back to the caller as the message,
            // so the class can be corrected and sent again.
            StatusText = "The AI test class did not pass TestBuild validation.";
            return new AiTestClassApplicationResult(
                false,
                "test_class_validation_failed",
                validation.DiagnosticText,
                RetrySafe: true);
        }

        // A long validation must not overwrite work or race another apply.
        cancellationToken.ThrowIfCancellationRequested();
        FlushAllEdits();
        // Four conditions are checked again: read-only mode, new drafts, a replaced solution, and
        // a revision that moved past the one the context was built from. Any of them aborts before
        // the project is mutated.
        if (IsSolutionReadOnly || HasUncommittedSourceDraft() ||
            !ReferenceEquals(CurrentSolution, solution) ||
            solution.SolutionRevision != context.SolutionRevision)
        {
            return new AiTestClassApplicationResult(
                false,
                "test_class_context_changed",
                "The solution changed after TestBuild validation. Read the current source and call " +
                "ApplyTestClass again. No project changes were made.",
                RetrySafe: true);
        }

        string operation;
        SourceFile target;
        if (proposal.IsNewSource)
        {
            operation = "Created";
            // The new test class takes its folder and namespace from the source under test. It is
            // always a Class in Test scope and starts dirty.
            target = new SourceFile
            {
                Id = proposal.DestinationSourceId,
                Name = proposal.DestinationSourceName,
                Kind = SourceKind.Class,
                BuildScope = SourceBuildScope.Test,
                Folder = source.Folder,
                Namespace = source.Namespace,
                Code = proposal.ProposedCode,
                IsDirty = true
            };
            // AddTestScopedSource handles the Navigator rebuild, selection and undo entry for the
            // new source.
            AddTestScopedSource(project, target);
        }
        else
        {
            operation = "Updated";
            // First, not FirstOrDefault, is used because the destination Id comes from the context
            // and is expected to be in project.Sources. A missing Id throws.
            target = project.Sources.First(candidate => candidate.Id == proposal.DestinationSourceId);
            var oldCode = target.Code;
            target.Code = proposal.ProposedCode;
            target.IsDirty = true;
            // The undo entry keeps both the old and the new code, so undo restores the previous
            // class text exactly.
            _undoManager.Push(new ReplaceSourceCodeAction(target, oldCode, target.Code));
            RebuildNavigator(preserveExpansion: true);
            // The node is selected without switching to the code editor, which keeps the user's
            // current editor in place.
            SelectAndEditNewNode(target, activateCodeEditor: false);
            UpdateDirtyState();
            NotifySourceChanged();
        }

        // Test Explorer discovery is updated only when validation produced a manifest.
        if (validation.Manifest is not null)
            TestExplorer.UpdateDiscovery(validation.Manifest);

        var count = validation.DiscoveredTests.Count;
        // The plural suffix depends on count: 1 gives "1 discoverable test", while 0 or 3 give
        // "tests".
        StatusText = $"{operation} compile-validated Test class {target.Name} with {count} " +
            $"discoverable test{(count == 1 ? "" : "s")}.";
        // Success is not retry-safe because the project has now changed. The document Id, version
        // and solution revision are returned so the caller can read the source back or make
        // another revision-checked call.
        return new AiTestClassApplicationResult(
            true,
            "test_class_applied",
            $"{operation} Test-scoped Class '{target.Name}' in project '{project.Name}' " +
            $"with {count} discoverable test{(count == 1 ? "" : "s")}. " +
            "Studio compile-validated the complete class before changing the project, and the class " +
            "is now selected in the Navigator.\n" +
            $"documentId={target.Id}; documentVersion={target.DocumentVersion}; " +
            $"solutionRevision={solution.SolutionRevision}",
            RetrySafe: false);
    }

    /// <summary>
    /// kindName is parsed case-insensitively. Unknown names, kinds that cannot be Test-scoped, or
    /// having no project all return without any status message.
    /// </summary>
    [RelayCommand]
    private void AddTestHelper(string kindName)
    {
        if (BlockReadOnlyMutation("add a test helper")) return;

        // The selected node's project is preferred, and the active project is the fallback.
        var project = SelectedNavigatorNode?.Project ?? ActiveProject;
        if (project is null ||
            !Enum.TryParse(kindName, ignoreCase: true, out SourceKind kind) ||
            !SourceFile.SupportsTestScope(kind))
        {
            return;
        }

        // Uniqueness is checked against every source in the project, not only the target folder.
        // For example, a second Module helper becomes "TestHelpers1".
        var name = GenerateUniqueName(kind switch
        {
            SourceKind.Module => "TestHelpers",
            SourceKind.Interface => "TestContract",
            SourceKind.Enum => "TestValues",
            _ => "TestHelper"
        }, project.Sources);
        var definitionKind = kind switch
        {
            SourceKind.Module => "Module",
            SourceKind.Interface => "Interface",
            SourceKind.Enum => "Enum",
            _ => "Class"
        };
        // An Enum gets one starter member. For example, a Module produces "Module
        // TestHelpers\n\nEnd Module".
        var body = kind == SourceKind.Enum
            ? "\n    Value1"
            : "\n";
        // The selected folder is kept only when the selected node is in Test scope. Otherwise the
        // helper goes to the root folder "".
        var folder = SelectedNavigatorNode?.BuildScope == SourceBuildScope.Test
            ? SelectedNavigatorNode.FolderPath
            : "";
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = kind,
            BuildScope = SourceBuildScope.Test,
            Folder = folder,
            Code = $"{definitionKind} {name}{body}\nEnd {definitionKind}",
            IsDirty = true
        };

        AddTestScopedSource(project, sourceFile);
    }

    /// <summary>
    /// Shared by both test-source paths. The source must be added and the Navigator rebuilt before
    /// SelectAndEditNewNode, or the new node would not yet exist to select. NotifySourceChanged is
    /// called here, which the other Add commands do not do.
    /// </summary>
    private void AddTestScopedSource(TelsarenProject project, SourceFile sourceFile)
    {
        project.Sources.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sourceFile, project));
        NotifySourceChanged();
    }

    /// <summary>
    /// Does nothing when the solution is read-only or the scope is already the requested one. Kinds
    /// that cannot be Test-scoped, and any source named "App" in any casing, are refused with a
    /// status message, even when the conversion is away from Test scope.
    /// </summary>
    internal void ConvertSourceBuildScope(SourceFile source, SourceBuildScope scope)
    {
        if (IsSolutionReadOnly || source.BuildScope == scope)
            return;
        if (!SourceFile.SupportsTestScope(source.Kind) ||
            source.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "This source kind cannot be converted to the Test build scope.";
            return;
        }
        var previousScope = source.BuildScope;
        // The scope is changed first and the undo entry pushed afterwards.
        // SetSourceBuildScopeForUndo itself never records history.
        SetSourceBuildScopeForUndo(source, scope);
        _undoManager.Push(new ChangeBuildScopeAction(this, source, previousScope, scope));
    }

    /// <summary>
    /// Changes the scope, marks the file and the project structure dirty, rebuilds the Navigator,
    /// and reselects the source without opening the code editor.
    /// </summary>
    internal void SetSourceBuildScopeForUndo(SourceFile source, SourceBuildScope scope)
    {
        source.BuildScope = scope;
        source.IsDirty = true;
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        SelectAndEditNewNode(source, activateCodeEditor: false);
        UpdateDirtyState();
        NotifySourceChanged();
    }

    [RelayCommand]
    private void AddEnumerationSource()
    {
        if (BlockReadOnlyMutation("add an enumeration")) return;
        // Enumerations use their own target lookup, and no parent module is assigned to them.
        var target = GetEnumerationSourceInsertTarget();
        if (target is null) return;

        // The first enum is "MyEnum". If that name is taken, GenerateUniqueName appends numbers:
        // "MyEnum1", then "MyEnum2".
        var name = GenerateUniqueName("MyEnum", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Enum,
            BuildScope = target.Value.BuildScope,
            Code = $"Enum {name}\n    Value1\nEnd Enum",
            Folder = target.Value.FolderPath,
            Namespace = target.Value.Namespace,
            IsDirty = true
        };
        // Same order as the other Add commands: add, subscribe to changes, mark the structure
        // dirty, rebuild, update dirty state, select, then push undo.
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand]
    private void AddInterface()
    {
        if (BlockReadOnlyMutation("add an interface")) return;
        // GetInsertTarget also provides a parent module, so an interface can be nested under a
        // module.
        var target = GetInsertTarget();
        if (target is null) return;

        var name = GenerateUniqueName("MyInterface", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Interface,
            BuildScope = target.Value.BuildScope,
            Code = $"Interface {name}\n\nEnd Interface",
            Folder = target.Value.FolderPath,
            ParentModule = target.Value.ParentModule,
            ParentModuleId = target.Value.ParentModuleId,
            Namespace = target.Value.Namespace,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand]
    private void AddModule()
    {
        if (BlockReadOnlyMutation("add a module")) return;
        // Uses the same target lookup as AddInterface, including the parent module fields.
        var target = GetInsertTarget();
        if (target is null) return;

        var name = GenerateUniqueName("MyModule", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Module,
            BuildScope = target.Value.BuildScope,
            Code = $"Module {name}\n\nEnd Module",
            Folder = target.Value.FolderPath,
            ParentModule = target.Value.ParentModule,
            ParentModuleId = target.Value.ParentModuleId,
            Namespace = target.Value.Namespace,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddWindow()
    {
        if (BlockReadOnlyMutation("add a window")) return;
        var target = GetDesktopSourceInsertTarget();
        if (target is null) return;

        // GenerateUniqueNumberedName always adds a number, even to the first name: the first
        // window is "Window1", not "Window".
        var name = GenerateUniqueNumberedName("Window", target.Value.Collection);
        // Windows get no explicit BuildScope. The starter layout is 800×600, with the window name
        // as its title.
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Window,
            Code = $"Class {name} Inherits Window\n\nEnd Class",
            Layout = $"<Window width=\"800\" height=\"600\" title=\"{name}\" />",
            Folder = target.Value.FolderPath,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        // Windows and web items can appear as app startup choices, so open app tabs are refreshed
        // to list the new source.
        RefreshOpenAppStartupChoicesForSource(sf, target.Value.Project);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand(CanExecute = nameof(CanAddWebPage))]
    private void AddWebPage()
    {
        if (BlockReadOnlyMutation("add a web page")) return;
        var target = GetWebPageInsertTarget();
        if (target is null) return;

        // Pages are numbered the same way as windows: "Page1", "Page2", and so on.
        var name = GenerateUniqueNumberedName("Page", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.WebPage,
            Code = $"Class {name} Inherits WebPage\n\nEnd Class",
            Layout = WebPageLayoutFactory.CreateEmpty(name),
            Folder = target.Value.FolderPath,
            BuildScope = target.Value.BuildScope,
            ParentModule = target.Value.ParentModule,
            ParentModuleId = target.Value.ParentModuleId,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        RefreshOpenAppStartupChoicesForSource(sf, target.Value.Project);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand(CanExecute = nameof(CanAddWebPage))]
    private void AddWebContainer()
    {
        if (BlockReadOnlyMutation("add a web container control")) return;
        var target = GetWebPageInsertTarget();
        if (target is null) return;

        // Web containers share the web-page insert target and the web-page command availability.
        var name = GenerateUniqueNumberedName("WebContainer", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.WebContainer,
            Code = $"Class {name} Inherits ContainerControl\n\nEnd Class",
            Layout = WebContainerDefinition.CreateLayout(),
            Folder = target.Value.FolderPath,
            BuildScope = target.Value.BuildScope,
            ParentModule = target.Value.ParentModule,
            ParentModuleId = target.Value.ParentModuleId,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        RefreshOpenAppStartupChoicesForSource(sf, target.Value.Project);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand(CanExecute = nameof(CanAddWebPage))]
    private void AddNavigationBar()
    {
        if (BlockReadOnlyMutation("add a navigation bar")) return;
        var target = GetWebPageInsertTarget();
        if (target is null) return;

        // The NavigationBar layout comes from WebNavigationDefinition, using the generated name.
        var name = GenerateUniqueNumberedName("Navigation", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.NavigationBar,
            Code = $"Class {name} Inherits NavigationBar\n\nEnd Class",
            Layout = WebNavigationDefinition.CreateLayout(name),
            Folder = target.Value.FolderPath,
            BuildScope = target.Value.BuildScope,
            ParentModule = target.Value.ParentModule,
            ParentModuleId = target.Value.ParentModuleId,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        RefreshOpenAppStartupChoicesForSource(sf, target.Value.Project);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand(CanExecute = nameof(CanAddWebRequestHandler))]
    private void AddWebRequestHandler()
    {
        if (BlockReadOnlyMutation("add an HTTP request handler")) return;
        var target = GetWebPageInsertTarget();
        if (target is null) return;

        // The handler is a plain Class that inherits WebRequestHandler. Its stub event returns
        // Nothing, and it is named "Api", then "Api1".
        var name = GenerateUniqueName("Api", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Class,
            Code = $"Class {name} Inherits WebRequestHandler\n" +
                   "    Event RequestReceived(request As WebRequest) As WebResponse\n" +
                   "        Return Nothing\n" +
                   "    End Event\nEnd Class",
            Folder = target.Value.FolderPath,
            BuildScope = target.Value.BuildScope,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    /// <summary>
    /// Designates the selected web page as its project's default page.
    /// </summary>
    public bool SetDefaultWebPage(NavigatorNodeViewModel? node)
    {
        // Only WebPage nodes qualify. Null nodes, sourceless nodes and other kinds return false.
        var page = node?.SourceFile;
        if (page is null || page.Kind != SourceKind.WebPage)
            return false;

        // The node's own project is used first. Otherwise the project containing the page is
        // searched for.
        var project = node?.Project ?? FindProjectContainingSource(page);
        if (project is null)
            return false;

        return SetDefaultWebPage(project, page.Name);
    }

    private bool SetDefaultWebPage(TelsarenProject project, string pageName)
    {
        if (BlockReadOnlyMutation("change the default web page"))
            return false;

        var previousPage = project.BuildSettings.DefaultWebPage;
        // TrySetDefaultPage decides whether the page name is accepted. On failure, its error
        // message (or a generic one) is shown, and open tabs are still refreshed so they show the
        // unchanged value.
        if (!WebLayoutModelEditor.TrySetDefaultPage(project, pageName, out var error))
        {
            StatusText = error ?? "Cannot set the default web page.";
            RefreshOpenAppDefaultWebPageTabs(project);
            return false;
        }

        var newPage = project.BuildSettings.DefaultWebPage;
        // A case-insensitive match counts as no change. It returns true without marking anything
        // dirty or adding an undo entry.
        if (previousPage.Equals(newPage, StringComparison.OrdinalIgnoreCase))
        {
            RefreshOpenAppDefaultWebPageTabs(project);
            return true;
        }

        _structureDirty = true;
        UpdateDirtyState();
        RebuildNavigator(preserveExpansion: true);
        RefreshOpenAppDefaultWebPageTabs(project);
        // While undo or redo is being replayed, no new entry is pushed; otherwise the replay would
        // record itself.
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new SetDefaultWebPageAction(this, project, previousPage, newPage));
        StatusText = $"'{newPage}' is now the default web page.";
        return true;
    }

    /// <summary>Restores a default-page choice without creating a new undo entry.</summary>
    internal void ApplyDefaultWebPage(TelsarenProject project, string defaultWebPage)
    {
        // Unlike SetDefaultWebPage, this assigns the value directly, without TrySetDefaultPage
        // validation or a status message.
        if (BlockReadOnlyMutation("change the default web page"))
            return;

        project.BuildSettings.DefaultWebPage = defaultWebPage;
        _structureDirty = true;
        UpdateDirtyState();
        RebuildNavigator(preserveExpansion: true);
        RefreshOpenAppDefaultWebPageTabs(project);
    }

    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddContainer()
    {
        if (BlockReadOnlyMutation("add a container control")) return;
        var target = GetDesktopSourceInsertTarget();
        if (target is null) return;

        // The first container is "MyContainer", unnumbered. The starter layout is 300×200.
        var name = GenerateUniqueName("MyContainer", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Container,
            Code = $"Class {name} Inherits ContainerControl\n\nEnd Class",
            Layout = "<Container width=\"300\" height=\"200\" />",
            Folder = target.Value.FolderPath,
            ParentModule = target.Value.ParentModule,
            ParentModuleId = target.Value.ParentModuleId,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddMenuBar()
    {
        if (BlockReadOnlyMutation("add a menu bar")) return;
        var target = GetDesktopSourceInsertTarget();
        if (target is null) return;

        // A menu bar has empty code. Its whole definition is the layout from SolutionFactory.
        var name = GenerateUniqueName("MainMenuBar", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.MenuBar,
            Code = "",
            Layout = DefaultMenuBarLayout(name),
            Folder = target.Value.FolderPath,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddToolbar()
    {
        if (BlockReadOnlyMutation("add a toolbar")) return;
        var target = GetDesktopSourceInsertTarget();
        if (target is null) return;

        // A toolbar also has empty code, and its layout names only the toolbar.
        var name = GenerateUniqueName("MainToolbar", target.Value.Collection);
        var sf = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Toolbar,
            Code = "",
            Layout = $"<Toolbar name=\"{name}\" />",
            Folder = target.Value.FolderPath,
            IsDirty = true
        };
        target.Value.Collection.Add(sf);
        SubscribeToSourceFile(sf);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sf, activateCodeEditor: true);
        _undoManager.Push(new AddItemAction(this, sf, target.Value.Project));
    }

    private static string DefaultMenuBarLayout(string name)
        => SolutionFactory.CreateDefaultMenuBarLayout(name);

    /// <summary>
    /// Collects every source name in the project into a case-insensitive set, then uses the shared
    /// numbering rule.
    /// </summary>
    private static string GenerateUniqueName(string baseName, TelsarenProject project)
    {
        var existing = new HashSet<string>(
            project.Sources.Select(s => s.Name),
            StringComparer.OrdinalIgnoreCase);
        return GenerateUniqueName(baseName, existing);
    }

    /// <summary>
    /// Same as the project overload, but uniqueness covers only the given collection.
    /// </summary>
    private static string GenerateUniqueName(string baseName, ObservableCollection<SourceFile> collection)
    {
        var existing = new HashSet<string>(
            collection.Select(s => s.Name),
            StringComparer.OrdinalIgnoreCase);
        return GenerateUniqueName(baseName, existing);
    }

    /// <summary>
    /// Tries prefix1, prefix2 and so on until a name is free, compared case-insensitively. With
    /// "Window1" and "window2" taken, it returns "Window3".
    /// </summary>
    private static string GenerateUniqueNumberedName(string prefix, ObservableCollection<SourceFile> collection)
    {
        var existing = new HashSet<string>(
            collection.Select(s => s.Name),
            StringComparer.OrdinalIgnoreCase);

        for (var i = 1; ; i++)
        {
            var candidate = $"{prefix}{i}";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Returns baseName unchanged if it is free. Otherwise, a trailing number is incremented while
    /// keeping its width: "Item07" becomes "Item08", and "Item99" becomes "Item100" because the
    /// width is only a minimum. A name with no trailing number gets 1, 2, … appended.
    /// </summary>
    private static string GenerateUniqueName(string baseName, HashSet<string> existing)
    {
        if (!existing.Contains(baseName))
            return baseName;

        // Find the trailing numeric suffix on the base name
        var numStart = baseName.Length;
        // Walks back over trailing digits. numStart ends at the first digit of the suffix, or at
        // Length when there is none.
        while (numStart > 0 && char.IsDigit(baseName[numStart - 1]))
            numStart--;

        // NumberStyles.None accepts digits only. A suffix too long to fit in a long fails to parse
        // and falls through to the plain-append loop below.
        if (numStart < baseName.Length &&
            long.TryParse(baseName[numStart..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var startNum))
        {
            var prefix = baseName[..numStart];
            var digits = baseName.Length - numStart;
            for (var i = startNum + 1; ; i++)
            {
                // The "D{digits}" format pads with leading zeros to the original suffix width, so
                // "007" is followed by "008".
                var candidate = prefix + i.ToString(
                    $"D{digits}",
                    CultureInfo.InvariantCulture);
                if (!existing.Contains(candidate))
                    return candidate;
            }
        }

        // Bare name with no numeric suffix — append incrementing numbers
        for (var i = 1; ; i++)
        {
            var candidate = $"{baseName}{i}";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Returns null for blank text. Navigator clipboard text is tried first. Other text goes
    /// through SourceMemberParser, and it gives a definition only when a source kind can be
    /// inferred from it. The definition keeps the trimmed text as its code.
    /// </summary>
    private static ClipboardSourceDefinition? ParseClipboardSourceDefinition(string? clipboardText)
    {
        if (string.IsNullOrWhiteSpace(clipboardText))
            return null;

        var text = clipboardText.Trim();
        if (TryParseNavigatorClipboardText(text, out var navigatorClipboard))
            return navigatorClipboard;

        var parsed = new SourceMemberParser().Parse(text);
        if (parsed is null)
            return null;

        var inferredKind = InferClipboardSourceKind(parsed);
        return inferredKind is null
            ? null
            : new ClipboardSourceDefinition(
                inferredKind.Value,
                parsed.TypeName,
                text,
                null,
                null,
                null);
    }
}
