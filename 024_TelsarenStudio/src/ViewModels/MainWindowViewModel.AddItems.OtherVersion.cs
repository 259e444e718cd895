/*
 * Creates new source items in the open project and handles related editing tasks: changing a
 * file's build scope, choosing the default web page, generating unique names, and copying source
 * files to and from the clipboard. Most add commands follow the same steps. They check the
 * read-only guard, find an insert target, pick a unique name, and build a dirty SourceFile from a
 * code template. They then add it, subscribe to it, set _structureDirty, rebuild the navigator,
 * update the dirty state, select the new node and push an undo action.
 * FormatNavigatorClipboardText writes an XML envelope that TryParseNavigatorClipboardText reads
 * back. ParseClipboardSourceDefinition tries that envelope first and falls back to parsing plain
 * code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Creates a test-scoped helper whose kind comes from the command parameter, parsed
    /// case-insensitively. It returns silently when there is no project, the name is not a
    /// SourceKind, or the kind cannot be test-scoped.
    /// </summary>
    [RelayCommand]
    private void AddTestHelper(string kindName)
    {
        // The read-only guard runs before anything is read or changed, so a blocked call leaves
        // the project untouched.
        if (BlockReadOnlyMutation("add a test helper")) return;
        // The selected navigator node's project wins; the active project is used only when nothing
        // is selected.
        var project = SelectedNavigatorNode?.Project ?? ActiveProject;
        if (project == null || !Enum.TryParse<SourceKind>(kindName, true, out var kind)
            || !SourceFile.SupportsTestScope(kind)) return;

        // Chooses the template per kind; every other test-capable kind falls through to a Class.
        // For example, "enum" gives base name TestValues and code "Enum TestValues\n
        // Value1\nEnd Enum".
        var (baseName, typeWord, memberBody) = kind switch
        {
            SourceKind.Module => ("TestHelpers", "Module", "\n"),
            SourceKind.Interface => ("TestContract", "Interface", "\n"),
            SourceKind.Enum => ("TestValues", "Enum", "\n    Value1"),
            _ => ("TestHelper", "Class", "\n"),
        };
        // Uniqueness is checked against every source in the project, not just one folder. A second
        // helper therefore becomes TestHelper1 rather than clashing with TestHelper.
        var name = GenerateUniqueName(baseName, project.Sources);
        // The selected folder is reused only when that node is already in the Test scope;
        // otherwise the helper goes in the root folder (empty path).
        var folder = SelectedNavigatorNode?.BuildScope == SourceBuildScope.Test
            ? SelectedNavigatorNode.FolderPath
            : string.Empty;
        // With name TestHelper1 and the default case, the code is "Class TestHelper1\n\nEnd
        // Class".
        var item = new SourceFile
        {
            Name = name, Kind = kind, BuildScope = SourceBuildScope.Test, Folder = folder,
            Code = $"{typeWord} {name}{memberBody}\nEnd {typeWord}", IsDirty = true,
        };
        AddTestScopedSource(project, item);
    }

    /// <summary>
    /// Adds a finished source to the project and records it for undo. The file is added before the
    /// navigator is rebuilt so that SelectAndEditNewNode can find its node. NotifySourceChanged
    /// runs last, after the undo entry exists.
    /// </summary>
    private void AddTestScopedSource(TelsarenProject project, SourceFile sourceFile)
    {
        project.Sources.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        // _structureDirty marks a change to the project's structure, separate from the file's own
        // IsDirty flag.
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);
        // AddItemAction keeps both the file and its project so an undo can remove the file from
        // the right place.
        _undoManager.Push(new AddItemAction(this, sourceFile, project));
        NotifySourceChanged();
    }

    /// <summary>
    /// Changes a file's build scope and records one undo entry. It does nothing in a read-only
    /// solution or when the scope would not change.
    /// </summary>
    internal void ConvertSourceBuildScope(SourceFile source, SourceBuildScope scope)
    {
        if (IsSolutionReadOnly || source.BuildScope == scope) return;
        // This check applies whatever the target scope is. Kinds without test support, and any
        // file named App (any letter case), are refused with a status message.
        if (!SourceFile.SupportsTestScope(source.Kind)
            || source.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "This source kind cannot be converted to the Test build scope.";
            return;
        }
        // The old scope is captured before it is overwritten so the undo action can restore it.
        var previous = source.BuildScope;
        // SetSourceBuildScopeForUndo pushes no undo entry itself, so the single entry is pushed
        // here.
        SetSourceBuildScopeForUndo(source, scope);
        _undoManager.Push(new ChangeBuildScopeAction(this, source, previous, scope));
    }

    /// <summary>
    /// Applies a scope change with no read-only check and no undo push. It marks the file and the
    /// structure dirty, rebuilds the navigator, reselects the file with false as the second
    /// argument, and then refreshes dirty state and change listeners.
    /// </summary>
    internal void SetSourceBuildScopeForUndo(SourceFile source, SourceBuildScope scope)
    {
        source.BuildScope = scope;
        source.IsDirty = true;
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        SelectAndEditNewNode(source, false);
        UpdateDirtyState();
        NotifySourceChanged();
    }

    /// <summary>
    /// Adds an enum named MyEnum, MyEnum1 and so on, using its own insert-target lookup. Unlike
    /// interfaces and modules it copies the namespace but no parent module fields.
    /// </summary>
    [RelayCommand]
    private void AddEnumerationSource()
    {
        if (BlockReadOnlyMutation("add an enumeration")) return;
        var insertTarget = GetEnumerationSourceInsertTarget();
        if (insertTarget == null)
            return;

        // Uniqueness is checked only within the target collection, so the same name may exist
        // elsewhere in the project.
        var name = GenerateUniqueName("MyEnum", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Enum,
            BuildScope = insertTarget.Value.BuildScope,
            Code = $"Enum {name}\n    Value1\nEnd Enum",
            Folder = insertTarget.Value.FolderPath,
            Namespace = insertTarget.Value.Namespace,
            IsDirty = true
        };

        // The steps below follow the shared order: add, subscribe, mark the structure dirty,
        // rebuild, update dirty state, select, then push undo.
        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Adds an interface at the general insert target, inheriting its build scope, folder, parent
    /// module (name and id) and namespace.
    /// </summary>
    [RelayCommand]
    private void AddInterface()
    {
        if (BlockReadOnlyMutation("add an interface")) return;
        var insertTarget = GetInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueName("MyInterface", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Interface,
            BuildScope = insertTarget.Value.BuildScope,
            Code = $"Interface {name}\n\nEnd Interface",
            Folder = insertTarget.Value.FolderPath,
            ParentModule = insertTarget.Value.ParentModule,
            ParentModuleId = insertTarget.Value.ParentModuleId,
            Namespace = insertTarget.Value.Namespace,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Adds a module the same way as an interface. If MyModule exists the new one is MyModule1; if
    /// that exists too, MyModule2.
    /// </summary>
    [RelayCommand]
    private void AddModule()
    {
        if (BlockReadOnlyMutation("add a module")) return;
        var insertTarget = GetInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueName("MyModule", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Module,
            BuildScope = insertTarget.Value.BuildScope,
            Code = $"Module {name}\n\nEnd Module",
            Folder = insertTarget.Value.FolderPath,
            ParentModule = insertTarget.Value.ParentModule,
            ParentModuleId = insertTarget.Value.ParentModuleId,
            Namespace = insertTarget.Value.Namespace,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Only enabled when CanAddDesktopSource allows it. No BuildScope is set, so the new window
    /// keeps the SourceFile default.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddWindow()
    {
        if (BlockReadOnlyMutation("add a window")) return;
        var insertTarget = GetDesktopSourceInsertTarget();
        if (insertTarget == null)
            return;

        // Numbered naming always appends a number, so the first window is Window1 even when the
        // name "Window" is free.
        var name = GenerateUniqueNumberedName("Window", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.DesktopWindow,
            Code = $"Class {name} Inherits Window\n\nEnd Class",
            Layout = $"<Window width=\"800\" height=\"600\" title=\"{name}\" />",
            Folder = insertTarget.Value.FolderPath,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);
        // The open app's startup choices are refreshed for the new source before the undo entry is
        // pushed.
        RefreshOpenAppStartupChoicesForSource(sourceFile, insertTarget.Value.Project);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Adds a web page with an empty layout from WebPageLayoutFactory. It inherits build scope and
    /// parent module from the web insert target.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddWebPage))]
    private void AddWebPage()
    {
        if (BlockReadOnlyMutation("add a web page")) return;
        var insertTarget = GetWebPageInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueNumberedName("Page", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.WebPage,
            Code = $"Class {name} Inherits WebPage\n\nEnd Class",
            Layout = WebPageLayoutFactory.CreateEmpty(name),
            Folder = insertTarget.Value.FolderPath,
            BuildScope = insertTarget.Value.BuildScope,
            ParentModule = insertTarget.Value.ParentModule,
            ParentModuleId = insertTarget.Value.ParentModuleId,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);
        RefreshOpenAppStartupChoicesForSource(sourceFile, insertTarget.Value.Project);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Uses the same enable check and insert target as web pages. Its layout comes from
    /// WebContainerDefinition and does not depend on the name.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddWebPage))]
    private void AddWebContainer()
    {
        if (BlockReadOnlyMutation("add a web container control")) return;
        var insertTarget = GetWebPageInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueNumberedName("WebContainer", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.WebContainer,
            Code = $"Class {name} Inherits ContainerControl\n\nEnd Class",
            Layout = WebContainerDefinition.CreateLayout(),
            Folder = insertTarget.Value.FolderPath,
            BuildScope = insertTarget.Value.BuildScope,
            ParentModule = insertTarget.Value.ParentModule,
            ParentModuleId = insertTarget.Value.ParentModuleId,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);
        RefreshOpenAppStartupChoicesForSource(sourceFile, insertTarget.Value.Project);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Adds a navigation bar named Navigation1, Navigation2 and so on. Its layout is built from the
    /// chosen name.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddWebPage))]
    private void AddNavigationBar()
    {
        if (BlockReadOnlyMutation("add a navigation bar")) return;
        var insertTarget = GetWebPageInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueNumberedName("Navigation", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.NavigationBar,
            Code = $"Class {name} Inherits NavigationBar\n\nEnd Class",
            Layout = WebNavigationDefinition.CreateLayout(name),
            Folder = insertTarget.Value.FolderPath,
            BuildScope = insertTarget.Value.BuildScope,
            ParentModule = insertTarget.Value.ParentModule,
            ParentModuleId = insertTarget.Value.ParentModuleId,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);
        RefreshOpenAppStartupChoicesForSource(sourceFile, insertTarget.Value.Project);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Has its own enable check but shares the web page insert target. The file is stored with the
    /// plain Class kind; its code inherits WebRequestHandler with a RequestReceived event that
    /// returns Nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddWebRequestHandler))]
    private void AddWebRequestHandler()
    {
        if (BlockReadOnlyMutation("add an HTTP request handler")) return;
        var insertTarget = GetWebPageInsertTarget();
        if (insertTarget == null)
            return;

        // Uses unnumbered naming, so the first handler is Api, then Api1.
        var name = GenerateUniqueName("Api", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Class,
            Code = $"Class {name} Inherits WebRequestHandler\n    Event RequestReceived(request As WebRequest) As WebResponse\n        Return Nothing\n    End Event\nEnd Class",
            Folder = insertTarget.Value.FolderPath,
            BuildScope = insertTarget.Value.BuildScope,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// "Make Default Web Page": binds <see cref="BuildSettings.DefaultWebPage"/>
    /// to the selected page's name.
    /// </summary>
    public bool SetDefaultWebPage(NavigatorNodeViewModel? node)
    {
        // Only a web page node qualifies; anything else returns false without a status message.
        var source = node?.SourceFile;
        if (source == null || source.Kind != SourceKind.WebPage) return false;
        // node is not null here because source was read from it. If the node has no project, the
        // project is found by searching for the source.
        var project = node!.Project ?? FindProjectContainingSource(source);
        if (project == null) return false;
        return SetDefaultWebPage(project, source.Name);
    }

    /// <summary>
    /// Returns true both when the default changes and when it already named this page, and false
    /// when blocked or rejected.
    /// </summary>
    private bool SetDefaultWebPage(TelsarenProject project, string pageName)
    {
        if (BlockReadOnlyMutation("change the default web page")) return false;
        // The old value is read before TrySetDefaultPage writes the new one into BuildSettings.
        var previous = project.BuildSettings.DefaultWebPage;
        if (!WebLayoutModelEditor.TrySetDefaultPage(project, pageName, out var failure))
        {
            // Shows the editor's own failure message, or a generic one if none is given. The open
            // tabs are still refreshed.
            StatusText = failure ?? "Cannot set the default web page.";
            RefreshOpenAppDefaultWebPageTabs(project);
            return false;
        }
        var next = project.BuildSettings.DefaultWebPage;
        // A change in letter case only counts as no change: no dirty flag, no undo entry and no
        // status message, but the tabs are refreshed.
        if (previous.Equals(next, StringComparison.OrdinalIgnoreCase))
        {
            RefreshOpenAppDefaultWebPageTabs(project);
            return true;
        }
        _structureDirty = true;
        UpdateDirtyState();
        RebuildNavigator(preserveExpansion: true);
        RefreshOpenAppDefaultWebPageTabs(project);
        // Skipped while undo or redo is replaying, so replaying does not record a new entry.
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new SetDefaultWebPageAction(this, project, previous, next));
        StatusText = $"'{next}' is now the default web page.";
        return true;
    }

    /// <summary>
    /// Writes the default page name directly, without the validation TrySetDefaultPage does and
    /// without an undo entry. It is blocked only by the read-only guard.
    /// </summary>
    internal void ApplyDefaultWebPage(TelsarenProject project, string defaultWebPage)
    {
        if (BlockReadOnlyMutation("change the default web page")) return;
        project.BuildSettings.DefaultWebPage = defaultWebPage;
        _structureDirty = true;
        UpdateDirtyState();
        RebuildNavigator(preserveExpansion: true);
        RefreshOpenAppDefaultWebPageTabs(project);
    }

    /// <summary>
    /// Adds a container with a fixed 300 by 200 layout. Unlike windows it uses unnumbered naming
    /// (MyContainer, MyContainer1) and copies the parent module fields.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddContainer()
    {
        if (BlockReadOnlyMutation("add a container control")) return;
        var insertTarget = GetDesktopSourceInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueName("MyContainer", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Container,
            Code = $"Class {name} Inherits ContainerControl\n\nEnd Class",
            Layout = "<Container width=\"300\" height=\"200\" />",
            Folder = insertTarget.Value.FolderPath,
            ParentModule = insertTarget.Value.ParentModule,
            ParentModuleId = insertTarget.Value.ParentModuleId,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// A menu bar has empty code; its whole definition is the layout from SolutionFactory.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddMenuBar()
    {
        if (BlockReadOnlyMutation("add a menu bar")) return;
        var insertTarget = GetDesktopSourceInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueName("MainMenuBar", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.MenuBar,
            Code = "",
            Layout = DefaultMenuBarLayout(name),
            Folder = insertTarget.Value.FolderPath,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Adds a toolbar with empty code and a one-element layout carrying its name.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddDesktopSource))]
    private void AddToolbar()
    {
        if (BlockReadOnlyMutation("add a toolbar")) return;
        var insertTarget = GetDesktopSourceInsertTarget();
        if (insertTarget == null)
            return;

        var name = GenerateUniqueName("MainToolbar", insertTarget.Value.Collection);
        var sourceFile = new SourceFile
        {
            Name = name,
            Kind = SourceKind.Toolbar,
            Code = "",
            Layout = $"<Toolbar name=\"{name}\" />",
            Folder = insertTarget.Value.FolderPath,
            IsDirty = true
        };

        insertTarget.Value.Collection.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);

        _undoManager.Push(new AddItemAction(this, sourceFile, insertTarget.Value.Project));
    }

    /// <summary>
    /// Delegates to SolutionFactory so menu bars created here match its default layout.
    /// </summary>
    private static string DefaultMenuBarLayout(string name)
    {
        return SolutionFactory.CreateDefaultMenuBarLayout(name);
    }

    // -----------------------------------------------------------------------
    // Naming helpers
    // -----------------------------------------------------------------------

    private static string GenerateUniqueName(string baseName, TelsarenProject project)
    {
        // Collects every name in the project and compares names ignoring letter case.
        var existing = new HashSet<string>(project.Sources.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        return GenerateUniqueName(baseName, existing);
    }

    private static string GenerateUniqueName(string baseName, ObservableCollection<SourceFile> collection)
    {
        var existing = new HashSet<string>(collection.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        return GenerateUniqueName(baseName, existing);
    }

    /// <summary>
    /// Counts up from 1 and returns the first free name, comparing without regard to letter case.
    /// Gaps are filled: with Page2 present but not Page1, it returns Page1.
    /// </summary>
    private static string GenerateUniqueNumberedName(string prefix, ObservableCollection<SourceFile> collection)
    {
        var existing = new HashSet<string>(collection.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        for (var i = 1; ; i++)
        {
            var candidate = $"{prefix}{i}";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Returns baseName when it is free. Otherwise it continues a trailing number if there is one,
    /// or appends 1, 2, 3 and so on.
    /// </summary>
    private static string GenerateUniqueName(string baseName, HashSet<string> existing)
    {
        if (!existing.Contains(baseName))
            return baseName;

        var baseLength = baseName.Length;
        // Walks back over trailing digits. For "Item09", baseLength ends at 4; a name made only of
        // digits, like "123", leaves an empty stem and continues as "124".
        while (baseLength > 0 && char.IsDigit(baseName[baseLength - 1]))
            baseLength--;

        // NumberStyles.None accepts only plain digits. Digits that char.IsDigit accepts but
        // long.TryParse rejects, or a number too large for long, fall through to the appending
        // loop below.
        if (baseLength < baseName.Length &&
            long.TryParse(baseName[baseLength..], NumberStyles.None, CultureInfo.InvariantCulture, out var numericSuffix))
        {
            var stem = baseName[..baseLength];
            var digitCount = baseName.Length - baseLength;
            for (var suffix = numericSuffix + 1; ; suffix++)
            {
                // The original width is kept as a minimum. "Item09" gives "Item10", and "Item9"
                // also gives "Item10" because D1 only sets a minimum width.
                var candidate = stem + suffix.ToString($"D{digitCount}", CultureInfo.InvariantCulture);
                if (!existing.Contains(candidate))
                    return candidate;
            }
        }

        // With no trailing number, "MyEnum" becomes MyEnum1, then MyEnum2, until a name is free.
        for (var suffix = 1; ; suffix++)
        {
            var candidate = $"{baseName}{suffix}";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Returns null for blank text, for code the parser cannot read, and for code whose kind cannot
    /// be inferred. The navigator envelope is tried before plain-code parsing.
    /// </summary>
    private static ClipboardSourceDefinition? ParseClipboardSourceDefinition(string? clipboardText)
    {
        if (string.IsNullOrWhiteSpace(clipboardText))
            return null;

        var trimmedText = clipboardText.Trim();
        if (TryParseNavigatorClipboardText(trimmedText, out var navigatorSource))
            return navigatorSource;

        // The trimmed text itself is kept as the code, and the parsed type name becomes the source
        // name.
        var parsedSource = new SourceMemberParser().Parse(trimmedText);
        if (parsedSource == null)
            return null;

        var inferredKind = InferClipboardSourceKind(parsedSource);
        return inferredKind == null
            ? null
            : new ClipboardSourceDefinition(inferredKind.Value, parsedSource.TypeName, trimmedText);
    }

    /// <summary>
    /// Decides whether a copy needs the XML envelope rather than plain code. UI kinds need it, and
    /// so does any file carrying state that plain code would lose: Test scope, a namespace, notes,
    /// inspector behaviour or designer settings.
    /// </summary>
    private static bool ShouldUseNavigatorClipboardEnvelope(SourceFile sourceFile)
    {
        if (sourceFile.Kind is SourceKind.DesktopWindow or SourceKind.WebPage or SourceKind.WebContainer
            or SourceKind.NavigationBar or SourceKind.WebRequestHandler or SourceKind.Container
            or SourceKind.MenuBar or SourceKind.Toolbar
            || sourceFile.BuildScope == SourceBuildScope.Test
            || sourceFile.Namespace.Length > 0
            || sourceFile.Notes.Count > 0
            || sourceFile.InspectorBehaviour.Count > 0
            || sourceFile.AvailableInDesigner
            || sourceFile.DesignerDefaultWidth != null
            || sourceFile.DesignerDefaultHeight != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a single-line XML envelope: a versioned root holding one SourceFile element. That
    /// element has kind and name attributes, Code and Layout in CDATA, and a JSON snapshot of the
    /// file's authored state.
    /// </summary>
    private static string FormatNavigatorClipboardText(SourceFile sourceFile)
    {
        var payload = new System.Xml.Linq.XElement(
            "SourceFile",
            new System.Xml.Linq.XAttribute("kind", sourceFile.Kind.ToString()),
            new System.Xml.Linq.XAttribute("name", sourceFile.Name));
        // Default Source scope stays implicit so the envelope doesn't change
        // for the common case; Test is recorded explicitly so a paste
        // round-trip restores the classification.
        if (sourceFile.BuildScope == SourceBuildScope.Test)
            payload.Add(new System.Xml.Linq.XAttribute(
                "buildScope", sourceFile.BuildScope.ToString()));

        // Empty code or layout is left out entirely rather than written as an empty element.
        if (!string.IsNullOrEmpty(sourceFile.Code))
        {
            payload.Add(new System.Xml.Linq.XElement(
                "Code",
                new System.Xml.Linq.XCData(sourceFile.Code)));
        }

        // UI files are portable only with their authored composition state.
        // Plain helper files remain ordinary text snippets.
        if (!string.IsNullOrEmpty(sourceFile.Layout))
        {
            payload.Add(new System.Xml.Linq.XElement(
                "Layout",
                new System.Xml.Linq.XCData(sourceFile.Layout)));
        }

        // The snapshot is captured with an empty parent id and folder path, so the copied file is
        // not tied to its original location.
        payload.Add(new System.Xml.Linq.XElement(
            "AuthoredState",
            System.Text.Json.JsonSerializer.Serialize(
                NavigatorSourceSnapshot.Capture(
                    sourceFile,
                    parentId: "",
                    folderPath: "",
                    preservedName: sourceFile.Name))));
        var envelope = new System.Xml.Linq.XElement(
            "TelsarenStudioNavigatorClipboard",
            new System.Xml.Linq.XAttribute("version", "1"),
            payload);
        return envelope.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Returns false rather than throwing for anything that is not a valid envelope. Malformed XML
    /// or JSON, and exceptions from snapshot validation, all end in the catch block.
    /// </summary>
    private static bool TryParseNavigatorClipboardText(
        string clipboardText,
        out ClipboardSourceDefinition clipboardSource)
    {
        clipboardSource = default;
        // Text that does not start with "<" is rejected quickly, so ordinary code never reaches
        // the XML parser.
        if (!clipboardText.TrimStart().StartsWith("<", StringComparison.Ordinal))
            return false;

        try
        {
            var envelope = System.Xml.Linq.XElement.Parse(
                clipboardText,
                System.Xml.Linq.LoadOptions.PreserveWhitespace);
            // The root element name must match exactly, including letter case.
            if (!envelope.Name.LocalName.Equals("TelsarenStudioNavigatorClipboard", StringComparison.Ordinal))
                return false;

            var sourceFile = envelope.Element("SourceFile");
            if (sourceFile == null)
                return false;

            // A missing kind attribute gives null to TryParse, which fails, so the envelope is
            // rejected.
            if (!Enum.TryParse<SourceKind>(sourceFile.Attribute("kind")?.Value, true, out var kind))
                return false;

            // A missing Code element means empty code; a missing Layout element stays null.
            var code = sourceFile.Element("Code")?.Value ?? "";
            var layout = sourceFile.Element("Layout")?.Value;
            var name = sourceFile.Attribute("name")?.Value.Trim() ?? "";

            // The build scope stays unset when absent. An unknown value, or
            // Test on a kind that cannot be test-scoped, fails closed.
            var buildScope = (SourceBuildScope?)null;
            // An unknown scope name, or Test on a kind that cannot be test-scoped, rejects the
            // whole envelope rather than ignoring the attribute.
            if (!string.IsNullOrWhiteSpace(sourceFile.Attribute("buildScope")?.Value))
            {
                if (!Enum.TryParse<SourceBuildScope>(
                        sourceFile.Attribute("buildScope")!.Value.Trim(), true, out var parsedScope))
                    return false;
                if (parsedScope == SourceBuildScope.Test && !SourceFile.SupportsTestScope(kind))
                    return false;
                buildScope = parsedScope;
            }

            // When the name attribute is blank, the type name parsed from the code is used; code
            // that cannot be parsed rejects the envelope.
            if (string.IsNullOrWhiteSpace(name))
            {
                var parsed = new SourceMemberParser().Parse(code);
                if (parsed == null)
                    return false;
                name = parsed.TypeName;
            }

            // Empty code is allowed only for menu bars and toolbars, whose add commands also
            // create them with empty code.
            if (string.IsNullOrWhiteSpace(code)
                && kind is not (SourceKind.MenuBar or SourceKind.Toolbar))
                return false;

            NavigatorSourceSnapshot? snapshot = null;
            var snapshotElement = sourceFile.Element("AuthoredState");
            if (snapshotElement != null)
            {
                snapshot = System.Text.Json.JsonSerializer.Deserialize<NavigatorSourceSnapshot>(
                    snapshotElement.Value);
                // The snapshot must agree with the envelope's kind and name, compared exactly, or
                // the envelope is rejected.
                if (snapshot == null || snapshot.Kind != kind || snapshot.Name != name)
                    return false;
                // Only Validate's checks matter here; its result is not kept, and any exception it
                // raises is turned into a false return by the catch below.
                new NavigatorTransferSnapshot(
                        name,
                        preserveName: false,
                        [snapshot.Id],
                        [],
                        [snapshot])
                    .Validate();
            }

            // buildScope stays null when the envelope carried none, leaving the choice of scope to
            // whoever uses the result.
            clipboardSource = new ClipboardSourceDefinition(kind, name, code, layout, buildScope, snapshot);
            return true;
        }
        catch
        {
            // Every failure during parsing is reported the same way, as text that is not a
            // navigator envelope.
            return false;
        }
    }
}
