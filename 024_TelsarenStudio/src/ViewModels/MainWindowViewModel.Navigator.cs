using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.IO;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The navigator's item commands (rename, delete, duplicate), the inspector's rename callbacks and
/// the apply/undo members the undo actions call back into.
/// </summary>
public partial class MainWindowViewModel
{
    private static readonly SourceMemberParser ItemRenameParser = new();

    private ObservableCollection<SourceFile>? SourcesOf(TelsarenProject? project) =>
        project?.Sources ?? CurrentSolution?.SharedCode;

    /// <summary>
    /// Writes the solution to its file. Unless <paramref name="allowExternalChanges"/>, a solution
    /// that changed on disk since it was read is not overwritten. On success every source is clean
    /// and the disk baseline is taken anew; false when nothing was written.
    /// </summary>
    private async Task<bool> SaveCurrentSolutionCoreAsync(bool allowExternalChanges, CancellationToken cancellationToken)
    {
        if (CurrentSolution is not { } solution)
            return false;
        if (IsSolutionReadOnly)
        {
            StatusText = "This solution is read-only and cannot be saved.";
            return false;
        }
        var path = solution.FilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            // A new solution has no file yet: saving it asks where to put it, as Save As does.
            if (SaveSolutionAsDialogRequested is { } saveAs)
            {
                await saveAs();
                return !string.IsNullOrWhiteSpace(solution.FilePath) && !HasUnsavedChanges;
            }
            StatusText = "The solution has no file yet: use Save As.";
            return false;
        }
        // A pending inspector rename is committed first, so it is saved as one undo step.
        if (Inspector.HasPendingRename)
            Inspector.CommitPendingRename();
        if (!FlushApplicationThemeEdits() ||
            OpenTabs.OfType<ItemTabViewModel>().Any(tab => !tab.FlushEdits()))
        {
            StatusText = "Finish or correct the pending edit before saving.";
            return false;
        }
        if (!allowExternalChanges)
        {
            var diskState = await RefreshSolutionDiskStateAsync(showNotification: true, cancellationToken);
            if (diskState is not { IsUnchanged: true })
            {
                StatusText = "Save blocked because the solution changed on disk. Reload it or save a separate copy.";
                return false;
            }
        }
        try
        {
            // On the UI thread: the writer normalises the sources and clears their dirty flags,
            // whose change handlers update the window.
            SolutionWriter.Save(solution, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            WriteTerminalError?.Invoke($"Failed to save solution: {ex.Message}\n");
            StatusText = "Could not save solution";
            return false;
        }
        if (!ReferenceEquals(CurrentSolution, solution))
            return true;
        foreach (var file in solution.SharedCode.Concat(solution.Projects.SelectMany(project => project.Sources)))
            file.IsDirty = false;
        _breakpointsDirty = false;
        _structureDirty = false;
        UpdateDirtyState();
        BeginEstablishSolutionDiskBaseline(path);
        StatusText = "Solution saved";
        return true;
    }

    // ---- Navigator commands -------------------------------------------------------------

    /// <summary>Selects <paramref name="node"/> and puts the inspector's name field of its kind in edit.</summary>
    public void RenameNavigatorItem(NavigatorNodeViewModel node)
    {
        if (node.NodeKind == NavigatorNodeKind.Folder)
        {
            RenameNavigatorFolder(node);
            return;
        }
        if (BlockReadOnlyMutation("rename an item"))
            return;
        ActiveTab = NavigatorTab;
        SelectedNavigatorNode = node;
        SelectNodeRequested?.Invoke(node);
        switch (node.NodeKind)
        {
            case NavigatorNodeKind.SolutionRoot: Inspector.RequestFocusSolutionName(); break;
            case NavigatorNodeKind.ProjectFolder: Inspector.RequestFocusProjectName(); break;
            case NavigatorNodeKind.ImageAssetLeaf: Inspector.RequestFocusImageAssetName(); break;
            case NavigatorNodeKind.ResourceFileLeaf: Inspector.RequestFocusProjectResourceName(); break;
            default: Inspector.RequestFocusName(); break;
        }
    }

    [RelayCommand]
    private void RenameSolution(NavigatorNodeViewModel? node) => RenameNavigatorItem(node ?? NavigatorNodes.First());

    [RelayCommand]
    private void RenameProject(NavigatorNodeViewModel node) => RenameNavigatorItem(node);

    [RelayCommand]
    private void RenameImageAsset(NavigatorNodeViewModel node) => RenameNavigatorItem(node);

    [RelayCommand]
    private void RenameProjectResource(NavigatorNodeViewModel node) => RenameNavigatorItem(node);

    /// <summary>
    /// Removes the source file of <paramref name="node"/> (a folder node deletes the folder); the
    /// rejection checks run before the undo push, so a rejected delete changes nothing.
    /// </summary>
    public void DeleteNavigatorItem(NavigatorNodeViewModel node)
    {
        if (node.NodeKind == NavigatorNodeKind.Folder)
        {
            DeleteNavigatorFolder(node);
            return;
        }
        if (BlockReadOnlyMutation("delete an item"))
            return;
        if (CurrentSolution is null || node.SourceFile is not { } sourceFile)
            return;
        var project = node.Project ?? FindProjectContainingSource(sourceFile);
        if (project is not null && RejectReferencedMobilePageRemoval(sourceFile, project))
            return;
        if (RejectFolderDeleteContainingDefaultWebPage(sourceFile.Folder, project, [sourceFile]))
            return;
        SelectedNavigatorNode = null;
        UndoRemoveSourceFile(sourceFile, project);
        _undoManager.Push(new RemoveItemAction(this, sourceFile, project));
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>
    /// Adds a copy of the source file of <paramref name="node"/> beside it under the next free
    /// name, with its type declaration renamed, and selects it for a name edit.
    /// </summary>
    public void DuplicateNavigatorItem(NavigatorNodeViewModel node)
    {
        if (BlockReadOnlyMutation("duplicate an item"))
            return;
        if (CurrentSolution is null || node.SourceFile is not { } original)
            return;
        var project = node.Project ?? FindProjectContainingSource(original);
        var sources = SourcesOf(project);
        if (sources is null)
            return;
        var name = GenerateUniqueName(original.Name + "Copy", sources);
        var copy = new SourceFile
        {
            Name = original.Name,
            Namespace = original.Namespace,
            Kind = original.Kind,
            BuildScope = original.BuildScope,
            Folder = original.Folder,
            ParentModule = original.ParentModule,
            ParentModuleId = original.ParentModuleId,
            Code = original.Code,
            Layout = original.Layout,
            Notes = original.Notes.ToList(),
            InspectorBehaviour = original.InspectorBehaviour.ToList(),
            AvailableInDesigner = original.AvailableInDesigner,
            DesignerDefaultWidth = original.DesignerDefaultWidth,
            DesignerDefaultHeight = original.DesignerDefaultHeight,
        };
        RenameSourceDeclaration(copy, name);
        copy.IsDirty = true;
        sources.Add(copy);
        SubscribeToSourceFile(copy);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(copy);
        _undoManager.Push(new AddItemAction(this, copy, project!));
        NotifySourceChanged();
        RefreshOpenAppStartupChoicesForSource(copy, project);
    }

    /// <summary>
    /// Adds a new empty folder under the selected folder (or at the root of the selected project or
    /// the shared code) with the next free name, and puts its name in edit.
    /// </summary>
    [RelayCommand]
    private void AddFolder()
    {
        if (BlockReadOnlyMutation("add a folder") || CurrentSolution is null)
            return;
        var node = SelectedNavigatorNode;
        var project = node is null ? ActiveProject : node.NodeKind == NavigatorNodeKind.SharedCodeFolder ? null : node.Project;
        var parent = node?.NodeKind == NavigatorNodeKind.Folder ? node.FolderPath : node?.SourceFile?.Folder ?? "";
        var emptyFolders = GetEmptyFolderList(project);
        var taken = new HashSet<string>(
            (SourcesOf(project) ?? []).SelectMany(source => FolderHelper.GetAncestors(source.Folder).Append(source.Folder)).Concat(emptyFolders),
            StringComparer.OrdinalIgnoreCase);
        string Child(string name) => string.IsNullOrEmpty(parent) ? name : parent + "/" + name;
        var folderName = "NewFolder";
        for (var i = 2; taken.Contains(Child(folderName)); i++)
            folderName = "NewFolder" + i;
        var path = FolderHelper.NormalizePath(Child(folderName));
        UndoAddFolder(path, project);
        _undoManager.Push(new CreateFolderAction(this, path, project!));
        NotifyUndoRedoAvailabilityChanged();
        if (FindFolderNode(path, project) is { } folderNode)
            RenameNavigatorFolder(folderNode);
    }

    /// <summary>The navigator node of the folder <paramref name="folderPath"/> in <paramref name="project"/> (null = the shared code).</summary>
    private NavigatorNodeViewModel? FindFolderNode(string folderPath, TelsarenProject? project) =>
        NavigatorNodes.SelectMany(FlattenNavigator).FirstOrDefault(node =>
            node.NodeKind == NavigatorNodeKind.Folder &&
            ReferenceEquals(node.Project, project) &&
            string.Equals(node.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>An image asset, or a resource file with an image extension, can be shown in a preview tab.</summary>
    public static bool CanPreviewImage(NavigatorNodeViewModel? node) =>
        node is { NodeKind: NavigatorNodeKind.ImageAssetLeaf, ImageAsset: not null } ||
        node is { NodeKind: NavigatorNodeKind.ResourceFileLeaf, ProjectResourceFile: { } resource } &&
        SupportedImageExtensions.Contains(Path.GetExtension(resource.RelativePath));

    /// <summary>Opens (or brings forward) the preview tab of the image of <paramref name="node"/>.</summary>
    [RelayCommand]
    private void PreviewImage(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution is not { } solution || node is null || !CanPreviewImage(node))
            return;
        var tab = OpenTabs.OfType<ImagePreviewTabViewModel>().FirstOrDefault(candidate => candidate.Matches(solution, node));
        if (tab is null)
        {
            tab = new ImagePreviewTabViewModel(solution, node);
            OpenTabs.Add(tab);
        }
        ActiveTab = tab;
    }

    /// <summary>
    /// Removes <paramref name="project"/> (or the selected node's project) from the solution after
    /// the confirmation dialog; the application project stays. Undo puts it back where it was.
    /// </summary>
    [RelayCommand]
    private async Task DeleteProject(TelsarenProject? project)
    {
        project ??= SelectedNavigatorNode?.Project;
        if (project is null || CurrentSolution is not { } solution || BlockReadOnlyMutation("delete a project"))
            return;
        if (ReferenceEquals(project, ApplicationProject))
        {
            StatusText = $"'{project.Name}' is the application project and cannot be deleted.";
            return;
        }
        if (RequestConfirmDeleteProjectDialog is { } confirm && !await confirm(project))
            return;
        if (!ReferenceEquals(CurrentSolution, solution) || !solution.Projects.Contains(project))
            return;
        var index = solution.Projects.IndexOf(project);
        UndoRemoveProject(project);
        _undoManager.Push(new RemoveProjectAction(this, project, index));
        NotifyUndoRedoAvailabilityChanged();
        StatusText = $"Project '{project.Name}' deleted.";
    }

    /// <summary>Puts <paramref name="project"/> (back) into the solution, at <paramref name="index"/> when it is a valid position.</summary>
    internal void UndoAddProject(TelsarenProject project, int? index = -1)
    {
        if (CurrentSolution is not { } solution || solution.Projects.Contains(project))
            return;
        if (index is >= 0 && index <= solution.Projects.Count)
            solution.Projects.Insert(index.Value, project);
        else
            solution.Projects.Add(project);
        foreach (var source in project.Sources)
            SubscribeToSourceFile(source);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        NotifySourceChanged();
    }

    /// <summary>Takes <paramref name="project"/> out of the solution, closing the tabs of its sources first.</summary>
    internal void UndoRemoveProject(TelsarenProject project)
    {
        if (CurrentSolution is not { } solution)
            return;
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => project.Sources.Contains(tab.SourceFile)).ToList())
            CloseNonScriptTab(tab);
        foreach (var source in project.Sources)
            source.PropertyChanged -= OnSourceFileDirtyChanged;
        solution.Projects.Remove(project);
        if (ReferenceEquals(ActiveProject, project))
            ActiveProject = ApplicationProject ?? solution.Projects.FirstOrDefault();
        if (ReferenceEquals(SelectedNavigatorNode?.Project, project))
            SelectedNavigatorNode = null;
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        NotifySourceChanged();
    }

    /// <summary>The project of the selected navigator node, which image asset and theme commands act on.</summary>
    private TelsarenProject? SelectedImageAssetProject => SelectedNavigatorNode?.Project;

    /// <summary>Opens the tab of the solution's IDE script <paramref name="script"/>, or brings its open tab forward.</summary>
    internal IdeScriptTabViewModel? OpenSolutionIdeScript(SolutionIdeScript script)
    {
        if (CurrentSolution is not { } solution || !solution.IdeScripts.Contains(script))
            return null;
        var tab = OpenTabs.OfType<IdeScriptTabViewModel>().FirstOrDefault(candidate => ReferenceEquals(candidate.ScriptDocument.SolutionScript, script));
        if (tab is null)
        {
            tab = new IdeScriptTabViewModel(new IdeScriptDocument(solution, script));
            OpenTabs.Add(tab);
        }
        ActiveTab = tab;
        return tab;
    }

    /// <summary>Removes the IDE script <paramref name="script"/> from the solution (its tab closes); undo puts it back.</summary>
    internal void DeleteSolutionIdeScript(SolutionIdeScript script)
    {
        if (BlockReadOnlyMutation("delete an IDE script") || CurrentSolution is not { } solution)
            return;
        var index = solution.IdeScripts.IndexOf(script);
        if (index < 0)
            return;
        void Remove() => RemoveSolutionIdeScript(solution, script);
        void Restore() => InsertSolutionIdeScript(solution, script, index);
        Remove();
        _undoManager.Push(new ChangeSolutionIdeScriptAction(Restore, Remove));
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>Closes the tabs of <paramref name="script"/> and takes it out of the solution.</summary>
    private void RemoveSolutionIdeScript(TelsarenSolution solution, SolutionIdeScript script)
    {
        foreach (var tab in OpenTabs.OfType<IdeScriptTabViewModel>().Where(tab => ReferenceEquals(tab.ScriptDocument.SolutionScript, script)).ToList())
        {
            OpenTabs.Remove(tab);
            if (ReferenceEquals(ActiveTab, tab))
                ActiveTab = NavigatorTab;
        }
        solution.IdeScripts.Remove(script);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
    }

    /// <summary>Puts <paramref name="script"/> back into the solution at <paramref name="index"/> (or last).</summary>
    private void InsertSolutionIdeScript(TelsarenSolution solution, SolutionIdeScript script, int index)
    {
        if (!solution.IdeScripts.Contains(script))
            solution.IdeScripts.Insert(Math.Min(index, solution.IdeScripts.Count), script);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
    }

    /// <summary>
    /// Nests the (non-module) item <paramref name="sourceFile"/> in <paramref name="parentModule"/>
    /// of the same project, as an item added under that module is placed (its folder, scope, name and
    /// id), and hands the undo step to <paramref name="recordUndo"/>.
    /// </summary>
    internal void PerformMoveItemToModule(SourceFile sourceFile, SourceFile parentModule, Action<IUndoAction> recordUndo)
    {
        if (BlockReadOnlyMutation("move an item") || CurrentSolution is null || parentModule.Kind != SourceKind.Module ||
            ReferenceEquals(sourceFile, parentModule))
            return;
        if (!ReferenceEquals(FindProjectContainingSource(sourceFile), FindProjectContainingSource(parentModule)))
        {
            StatusText = "An item can only be moved into a module of its own project.";
            return;
        }
        var action = new MoveItemToModuleAction(this, sourceFile,
            sourceFile.ParentModule, parentModule.Name,
            sourceFile.Folder, parentModule.Folder,
            sourceFile.BuildScope, parentModule.BuildScope,
            sourceFile.ParentModuleId, parentModule.Id);
        ApplyMoveToFolder(sourceFile, parentModule.Folder, parentModule.Name, parentModule.BuildScope, parentModule.Id);
        recordUndo(action);
        NotifyUndoRedoAvailabilityChanged();
    }

    // ---- Inspector rename callbacks (live edit, then commit as one undo step) ------------

    /// <summary>A live name edit of a source: false rejects the name (read-only, invalid or taken).</summary>
    private bool OnInspectorSourceNameEdited(SourceFile sourceFile, string oldName, string newName)
    {
        if (BlockReadOnlyMutation("rename an item"))
            return false;
        if (!SourceFileNameRules.IsValidSourceItemName(newName) ||
            SourceFileNameRules.ConflictsWithBuiltInType(sourceFile, newName))
            return false;
        var project = FindProjectContainingSource(sourceFile);
        var siblings = project is null
            ? CurrentSolution?.SharedCode ?? Enumerable.Empty<SourceFile>()
            : CurrentSolution!.SharedCode.Concat(project.Sources);
        return !SourceFileNameRules.ContainsName(siblings, newName, sourceFile);
    }

    private void OnInspectorRenameCommitted(SourceFile sourceFile, string oldName, string newName)
    {
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new RenameItemAction(this, sourceFile, oldName, newName));
        _structureDirty = true;
        UpdateDirtyState();
        NotifyUndoRedoAvailabilityChanged();
    }

    private bool OnInspectorSolutionNameEdited(string oldName, string newName) =>
        !BlockReadOnlyMutation("rename the solution");

    private void OnInspectorSolutionNameChanged()
    {
        _structureDirty = true;
        UpdateDirtyState();
        UpdateWindowTitle();
    }

    private void OnInspectorSolutionRenameCommitted(string oldName, string newName) => OnInspectorSolutionNameChanged();

    /// <summary>A project name must be a valid name that no other project of the solution has.</summary>
    private bool OnInspectorProjectNameEdited(TelsarenProject project, string oldName, string newName)
    {
        if (BlockReadOnlyMutation("rename a project") || CurrentSolution is null)
            return false;
        return SourceFileNameRules.IsValidSourceItemName(newName) &&
               !CurrentSolution.Projects.Any(other => !ReferenceEquals(other, project) &&
                   other.Name.Equals(newName, StringComparison.OrdinalIgnoreCase));
    }

    private bool OnInspectorFolderNameEdited(string oldPath, string newPath, TelsarenProject? project) =>
        ApplyFolderRename(oldPath, newPath, project);

    private void OnInspectorFolderRenameCommitted(string oldPath, string newPath, TelsarenProject? project)
    {
        _undoManager.Push(new RenameFolderAction(this, oldPath, newPath, project!));
        NotifyUndoRedoAvailabilityChanged();
    }

    private bool OnInspectorImageAssetNameEdited(TelsarenProject project, string oldPath, string newPath) =>
        !BlockReadOnlyMutation("rename an image asset") && ApplyImageAssetRename(project, oldPath, newPath);

    private void OnInspectorImageAssetRenameCommitted(TelsarenProject project, string oldPath, string newPath)
    {
        _undoManager.Push(new RenameImageAssetAction(this, project, oldPath, newPath));
        NotifyUndoRedoAvailabilityChanged();
    }

    private bool OnInspectorProjectResourceNameEdited(TelsarenProject project, string oldPath, string newPath) =>
        !BlockReadOnlyMutation("rename a resource") && ApplyProjectResourceRename(project, oldPath, newPath);

    private void OnInspectorProjectResourceRenameCommitted(TelsarenProject project, string oldPath, string newPath)
    {
        _undoManager.Push(new RenameProjectResourceAction(this, project, oldPath, newPath));
        NotifyUndoRedoAvailabilityChanged();
    }

    // ---- Members the undo actions call ---------------------------------------------------

    /// <summary>Gives <paramref name="sourceFile"/> <paramref name="name"/>, its type declaration included, and updates its node and tabs.</summary>
    internal void ApplyItemRename(SourceFile sourceFile, string name)
    {
        RenameSourceDeclaration(sourceFile, name);
        sourceFile.IsDirty = true;
        foreach (var root in NavigatorNodes)
        {
            var node = FindNodeBySourceFile(root, sourceFile);
            if (node is null)
                continue;
            node.Name = name;
            RepositionRenamedNavigatorNode(root, node);
            break;
        }
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            tab.NotifyTabHeaderChanged();
        _structureDirty = true;
        UpdateDirtyState();
        NotifySourceChanged();
        RefreshOpenAppStartupChoicesForSource(sourceFile, FindProjectContainingSource(sourceFile));
        UpdateWindowTitle();
    }

    /// <summary>Sets the name of <paramref name="sourceFile"/> and the type name in its declaration line.</summary>
    private static void RenameSourceDeclaration(SourceFile sourceFile, string name)
    {
        var parsed = ItemRenameParser.Parse(sourceFile.Code);
        if (parsed is not null && !string.IsNullOrEmpty(parsed.TypeName))
        {
            parsed.TypeDeclarationLine = Regex.Replace(
                parsed.TypeDeclarationLine,
                $@"\b{Regex.Escape(parsed.TypeName)}\b",
                name.Replace("$", "$$"),
                RegexOptions.None,
                TimeSpan.FromSeconds(1));
            parsed.TypeName = name;
            sourceFile.Code = ItemRenameParser.Reassemble(parsed);
        }
        sourceFile.Name = name;
    }

    private void OnBuildSettingsChanged()
    {
        _structureDirty = true;
        UpdateDirtyState();
        NotifyBuildPublishStatesChanged();
    }

    private void OnBuildSettingsEditCommitted(TelsarenProject project, BuildSettingsSnapshot oldSettings, BuildSettingsSnapshot newSettings)
    {
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new ChangeBuildSettingsAction(this, project, oldSettings, newSettings));
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>Puts the version, arguments and targets of <paramref name="snapshot"/> on <paramref name="project"/>.</summary>
    internal void ApplyBuildSettings(TelsarenProject project, BuildSettingsSnapshot snapshot)
    {
        var settings = project.BuildSettings;
        settings.MajorVersion = snapshot.Major;
        settings.MinorVersion = snapshot.Minor;
        settings.PatchVersion = snapshot.Patch;
        settings.CommandLineArgs = snapshot.Args;
        settings.TargetRids = [.. snapshot.TargetRids];
        settings.IncludeODBCSupport = snapshot.IncludeODBCSupport;
        settings.IncludeVideoSupport = snapshot.IncludeVideoSupport;
        OnBuildSettingsChanged();
    }

    private void OnProjectSettingsCommitted(TelsarenProject project, ProjectSettingsSnapshot oldSettings, ProjectSettingsSnapshot newSettings)
    {
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new ChangeProjectSettingsAction(this, project, oldSettings, newSettings));
        _structureDirty = true;
        UpdateDirtyState();
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>Writes <paramref name="snapshot"/> back onto <paramref name="project"/>, as the inspector's commit wrote it.</summary>
    internal void ApplyProjectSettings(TelsarenProject project, ProjectSettingsSnapshot snapshot)
    {
        var copy = snapshot.DeepClone();
        project.Metadata = copy.Metadata;
        project.AppIcons = copy.AppIcons ?? new ApplicationIconSet(copy.AppIconData, null);
        project.MacDmgBackgroundData = copy.MacDmgBackgroundData;
        project.LocalisedStrings.Clear();
        foreach (var table in copy.LocalisedStrings ?? [])
            project.LocalisedStrings.Add(table);
        project.BuildSettings.WorkerProjectIds = (copy.WorkerProjectIds ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        RebuildNavigator(preserveSelection: true);
        OnBuildSettingsChanged();
    }

    /// <summary>A copy of the settings of <paramref name="project"/> that the project settings dialog edits, as the inspector takes it.</summary>
    internal static ProjectSettingsSnapshot CreateProjectSettingsSnapshot(TelsarenProject project) => new(
        project.Metadata.DeepClone(),
        project.AppIconData is { } appIconData ? (byte[])appIconData.Clone() : null,
        project.MacDmgBackgroundData is { } dmgBackgroundData ? (byte[])dmgBackgroundData.Clone() : null,
        project.LocalisedStrings.Select(table => table.DeepClone()).ToList(),
        project.BuildSettings.WorkerProjectIds.ToList(),
        null,
        null,
        project.AppIcons);

    /// <summary>The project settings dialog's view model for <paramref name="project"/>; the worker choices are the solution's other Worker projects.</summary>
    internal ProjectSettingsViewModel CreateProjectSettingsViewModel(TelsarenProject project) => new(
        project.Name,
        CreateProjectSettingsSnapshot(project),
        project.Type,
        CurrentSolution?.Projects
            .Where(other => !ReferenceEquals(other, project) && other.Type == ProjectType.Worker)
            .Select(other => (other.Id, other.Name)),
        !string.IsNullOrEmpty(project.BuildSettings.DefaultWebPage),
        project.Themes);

    /// <summary>Applies the dialog's <paramref name="newSettings"/> to <paramref name="project"/> as one undoable settings change.</summary>
    internal void CommitProjectSettings(TelsarenProject project, ProjectSettingsSnapshot oldSettings, ProjectSettingsSnapshot newSettings)
    {
        if (oldSettings.ContentEquals(newSettings) || BlockReadOnlyMutation("change project settings"))
            return;
        // Validated before any project field is written, as the inspector's commit does.
        Telsaren.AppThemes.ThemeCompiler.ValidateStorage(project.Themes, newSettings.Metadata.DesktopAppearance);
        ApplyProjectSettings(project, newSettings);
        OnProjectSettingsCommitted(project, oldSettings.DeepClone(), newSettings.DeepClone());
    }

    /// <summary>Replaces the image assets of <paramref name="project"/> (null = the shared ones) with copies of <paramref name="assets"/>.</summary>
    internal void ApplyProjectImageAssets(TelsarenProject? project, List<ImageAsset> assets)
    {
        var target = project?.ImageAssets ?? CurrentSolution?.SharedImageAssets;
        if (target is null)
            return;
        target.Clear();
        foreach (var asset in CloneImageAssets(assets))
            target.Add(asset);
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
    }

    /// <summary>Replaces the resource files of <paramref name="project"/> (null = the shared ones) with copies of <paramref name="resources"/>.</summary>
    internal void ApplyProjectResources(TelsarenProject? project, List<ProjectResourceFile> resources)
    {
        var target = project?.ResourceFiles ?? CurrentSolution?.SharedResourceFiles;
        if (target is null)
            return;
        target.Clear();
        foreach (var resource in CloneProjectResources(resources))
            target.Add(resource);
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
    }

    /// <summary>Puts the whole <paramref name="code"/> of an AI edit (or its undo) into <paramref name="sourceFile"/> and its open tab.</summary>
    internal void ApplyAiSourceEdit(SourceFile sourceFile, string code)
    {
        if (string.Equals(sourceFile.Code, code, StringComparison.Ordinal))
            return;
        sourceFile.Code = code;
        sourceFile.IsDirty = true;
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => ReferenceEquals(tab.SourceFile, sourceFile)))
            tab.ReloadFromSourceFile();
        UpdateDirtyState();
        NotifyEditorTextChanged(sourceFile);
        NotifySourceChanged();
    }

    /// <summary>Sets the default application icon of <paramref name="project"/> (undo/redo of an icon change).</summary>
    internal void ApplyAppIcon(TelsarenProject project, byte[]? iconData)
    {
        project.AppIconData = iconData;
        _structureDirty = true;
        UpdateDirtyState();
    }

    /// <summary>Puts each snapshot's layout back on its source file.</summary>
    internal void ApplySourceLayouts(IEnumerable<SourceLayoutSnapshot> layouts)
    {
        var changed = false;
        foreach (var snapshot in layouts)
        {
            if (string.Equals(snapshot.SourceFile.Layout, snapshot.Layout, StringComparison.Ordinal))
                continue;
            snapshot.SourceFile.Layout = snapshot.Layout;
            snapshot.SourceFile.IsDirty = true;
            changed = true;
        }
        if (changed)
            UpdateDirtyState();
    }

    /// <summary>Moves the image asset at <paramref name="oldPath"/> to <paramref name="newPath"/>; false when there is none or the new path is taken.</summary>
    internal bool ApplyImageAssetRename(TelsarenProject? project, string oldPath, string newPath)
    {
        var assets = project?.ImageAssets ?? CurrentSolution?.SharedImageAssets;
        var asset = assets?.FirstOrDefault(candidate => candidate.LogicalPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase));
        if (assets is null || asset is null)
            return false;
        if (!oldPath.Equals(newPath, StringComparison.OrdinalIgnoreCase) &&
            assets.Any(candidate => candidate.LogicalPath.Equals(newPath, StringComparison.OrdinalIgnoreCase)))
            return false;
        asset.LogicalPath = newPath;
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
        return true;
    }

    /// <summary>Moves the resource file at <paramref name="oldPath"/> to <paramref name="newPath"/>; false when there is none or the new path is taken.</summary>
    internal bool ApplyProjectResourceRename(TelsarenProject? project, string oldPath, string newPath)
    {
        var resources = project?.ResourceFiles ?? CurrentSolution?.SharedResourceFiles;
        var resource = resources?.FirstOrDefault(candidate => candidate.RelativePath.Equals(oldPath, StringComparison.OrdinalIgnoreCase));
        if (resources is null || resource is null)
            return false;
        if (!oldPath.Equals(newPath, StringComparison.OrdinalIgnoreCase) &&
            resources.Any(candidate => candidate.RelativePath.Equals(newPath, StringComparison.OrdinalIgnoreCase)))
            return false;
        resource.RelativePath = newPath;
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
        return true;
    }

    /// <summary>Puts <paramref name="sourceFile"/> (back) into its project, or the shared code when <paramref name="project"/> is null.</summary>
    internal void UndoAddSourceFile(SourceFile sourceFile, TelsarenProject? project)
    {
        var sources = SourcesOf(project);
        if (sources is null)
            return;
        if (!sources.Contains(sourceFile))
            sources.Add(sourceFile);
        SubscribeToSourceFile(sourceFile);
        _structureDirty = true;
        RebuildNavigator(preserveExpansion: true);
        UpdateDirtyState();
        SelectAndEditNewNode(sourceFile);
        NotifySourceChanged();
        RefreshOpenAppStartupChoicesForSource(sourceFile, project);
    }

    /// <summary>Takes <paramref name="sourceFile"/> out of its project (or the shared code), closing its tab first.</summary>
    internal void UndoRemoveSourceFile(SourceFile sourceFile, TelsarenProject? project)
    {
        var sources = SourcesOf(project);
        if (sources is null)
            return;
        var tab = OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(candidate => ReferenceEquals(candidate.SourceFile, sourceFile));
        if (tab is not null)
            CloseNonScriptTab(tab);
        sourceFile.PropertyChanged -= OnSourceFileDirtyChanged;
        sources.Remove(sourceFile);
        if (SelectedNavigatorNode?.SourceFile == sourceFile)
            SelectedNavigatorNode = null;
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
        NotifySourceChanged();
        RefreshOpenAppStartupChoicesForSource(sourceFile, project);
    }

    /// <summary>Puts files a folder delete removed back, each in the folder it had then.</summary>
    internal void UndoRestoreFiles(List<(SourceFile Source, string OldFolder)> files, TelsarenProject? project)
    {
        var sources = SourcesOf(project);
        if (sources is null)
            return;
        foreach (var (source, oldFolder) in files)
        {
            source.Folder = oldFolder;
            if (!sources.Contains(source))
                sources.Add(source);
            SubscribeToSourceFile(source);
        }
        _structureDirty = true;
        UpdateDirtyState();
        NotifySourceChanged();
    }

    /// <summary>Lists <paramref name="folderPath"/> as an empty folder unless a file already sits in or under it.</summary>
    internal void EnsureFolderExists(string folderPath, TelsarenProject? project)
    {
        if (string.IsNullOrEmpty(folderPath))
            return;
        var sources = SourcesOf(project);
        if (sources is not null && sources.Any(source =>
                string.Equals(source.Folder, folderPath, StringComparison.OrdinalIgnoreCase) ||
                FolderHelper.IsDescendantOf(source.Folder, folderPath)))
            return;
        var emptyFolders = GetEmptyFolderList(project);
        if (!emptyFolders.Contains(folderPath, StringComparer.OrdinalIgnoreCase))
            emptyFolders.Add(folderPath);
        _structureDirty = true;
    }

    /// <summary>Moves <paramref name="sourceFile"/> from one project's sources to another's (null = the shared code).</summary>
    internal void MoveSourceFile(SourceFile sourceFile, TelsarenProject? fromProject, TelsarenProject? toProject)
    {
        if (BlockReadOnlyMutation("move an item"))
            return;
        SourcesOf(fromProject)?.Remove(sourceFile);
        var target = SourcesOf(toProject);
        if (target is not null && !target.Contains(sourceFile))
            target.Add(sourceFile);
        sourceFile.IsDirty = true;
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => ReferenceEquals(tab.SourceFile, sourceFile)))
            tab.SetProject(toProject);
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
        NotifySourceChanged();
        RefreshOpenAppStartupChoicesForSource(sourceFile, fromProject);
        RefreshOpenAppStartupChoicesForSource(sourceFile, toProject);
    }

    /// <summary>Refreshes the default web page choices of the open tabs of <paramref name="project"/>.</summary>
    private void RefreshOpenAppDefaultWebPageTabs(TelsarenProject? project)
    {
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => project is null || ReferenceEquals(tab.Project, project)))
            tab.RefreshDefaultWebPageChoices();
    }

    /// <summary>A source was added, removed or renamed: the page choices of its project's open tabs follow.</summary>
    private void RefreshOpenAppStartupChoicesForSource(SourceFile? sourceFile, TelsarenProject? project)
    {
        if (sourceFile is null || project is null)
            return;
        RefreshOpenAppDefaultWebPageTabs(project);
    }

    /// <summary>
    /// The default web page of a project cannot be deleted: true (with a status message) when
    /// <paramref name="removed"/> holds it.
    /// </summary>
    private bool RejectFolderDeleteContainingDefaultWebPage(string folderPath, TelsarenProject? project, IEnumerable<SourceFile> removed)
    {
        var defaultPage = project?.BuildSettings.DefaultWebPage;
        if (string.IsNullOrEmpty(defaultPage) ||
            !removed.Any(source => source.Name.Equals(defaultPage, StringComparison.OrdinalIgnoreCase)))
            return false;
        StatusText = string.IsNullOrEmpty(folderPath)
            ? $"'{defaultPage}' is the default web page and cannot be deleted."
            : $"The folder '{folderPath}' holds the default web page '{defaultPage}' and cannot be deleted.";
        return true;
    }

    /// <summary>Drops the shown diagnostics of the files keyed by <paramref name="fileKeys"/> (their text changed since).</summary>
    private void InvalidateDiagnosticsForSources(HashSet<string> fileKeys)
    {
        if (fileKeys.Count == 0 || !AnalysisErrors.Any(error => fileKeys.Contains(error.File)))
            return;
        ReplaceAnalysisDiagnostics(AnalysisErrors.Where(error => !fileKeys.Contains(error.File)).ToList());
    }

    /// <summary>Drops the diagnostics of every file whose text in <paramref name="rawSources"/> is not the text they were found in.</summary>
    private void InvalidateDiagnosticsForChangedSources(IReadOnlyDictionary<string, string> rawSources)
    {
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (file, diagnosedSource) in _diagnosticRawSourceByFile)
        {
            if (!rawSources.TryGetValue(file, out var source) || !string.Equals(source, diagnosedSource, StringComparison.Ordinal))
                changed.Add(file);
        }
        InvalidateDiagnosticsForSources(changed);
    }

    // ---- Editor tabs -------------------------------------------------------------------------

    /// <summary>Raised whenever another tab becomes the active one.</summary>
    public event Action? ActiveTabChanged;

    partial void OnActiveTabChanged(object? value) => ActiveTabChanged?.Invoke();

    /// <summary>
    /// Closes <paramref name="tab"/>: an IDE script tab after its close confirmation, any other
    /// tab as one undoable step (undo reopens it where it was). The navigator tab stays.
    /// </summary>
    [RelayCommand]
    private async Task CloseTab(object? tab)
    {
        if (tab is null or NavigatorTabViewModel)
            return;
        var index = OpenTabs.IndexOf(tab);
        if (index < 0)
            return;
        if (tab is IdeScriptTabViewModel script)
        {
            if (RequestCloseIdeScriptTab is { } confirm && !await confirm(script))
                return;
            index = OpenTabs.IndexOf(script);
            if (index < 0)
                return;
            OpenTabs.RemoveAt(index);
            if (ReferenceEquals(ActiveTab, script))
                ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(index - 1, 0)] : NavigatorTab;
            return;
        }
        var previous = ActiveTab ?? NavigatorTab;
        CloseNonScriptTab(tab);
        if (tab is ItemTabViewModel)
            _undoManager.Push(new CloseTabAction(this, tab, index, previous));
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>Some other tab than <paramref name="tab"/> (and the navigator) is open.</summary>
    public bool CanCloseAllOtherTabs(object? tab) =>
        OpenTabs.Any(candidate => !ReferenceEquals(candidate, tab) && candidate is not NavigatorTabViewModel);

    [RelayCommand]
    private async Task CloseAllOtherTabs(object? tab)
    {
        foreach (var other in OpenTabs.Where(candidate => !ReferenceEquals(candidate, tab) && candidate is not NavigatorTabViewModel).ToList())
            await CloseTab(other);
        if (tab is not null && OpenTabs.Contains(tab))
            ActiveTab = tab;
    }

    /// <summary>
    /// Moves <paramref name="tab"/> so that it stands before the tab now at
    /// <paramref name="insertionIndex"/> (the strip's drop position); the first slot stays put.
    /// </summary>
    public void MoveOpenTab(object tab, int insertionIndex)
    {
        var from = OpenTabs.IndexOf(tab);
        if (from <= 0)
            return;
        var to = insertionIndex > from ? insertionIndex - 1 : insertionIndex;
        to = Math.Clamp(to, 1, OpenTabs.Count - 1);
        if (to != from)
            OpenTabs.Move(from, to);
    }

    /// <summary>The search results selected in the results list (Replace Selected acts on them).</summary>
    internal void SetSelectedSearchResults(IEnumerable<SearchResultEntry> entries)
    {
        SelectedSearchResults.Clear();
        foreach (var entry in entries)
            SelectedSearchResults.Add(entry);
    }

    /// <summary>Selects the call stack frame of <paramref name="entry"/> and shows its line in the editor.</summary>
    internal void NavigateToCallStackEntry(CallStackEntry entry)
    {
        var index = CallStack.IndexOf(entry);
        if (index >= 0)
            SelectedCallStackIndex = index;
        if (!string.IsNullOrEmpty(entry.File) && entry.Line > 0)
            NavigateToFile(entry.File, entry.Line);
    }

    /// <summary>
    /// The run service reports the Web app's address (null when it stops): Open Web App follows it,
    /// and a fresh address opens the browser when the application project asks for that on run.
    /// </summary>
    private void LaunchWebUrlIfNeeded(string? url) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var isNewAddress = !string.IsNullOrEmpty(url) && !string.Equals(_activeWebAppLaunchUrl, url, StringComparison.Ordinal);
            SetActiveWebAppLaunchUrl(url);
            if (isNewAddress && (ApplicationProject?.Metadata.WebHosting ?? new WebHostingMetadata()).OpenBrowserOnRun)
                OpenWebApp();
        });

    // ---- Navigation history (back/forward through NavigationHistoryService) -----------------

    private bool CanNavigateBack => _navigationHistory.CanGoBack;

    private bool CanNavigateForward => _navigationHistory.CanGoForward;

    /// <summary>Where the editor is now: the active tab's source and its selected member; null away from a source tab.</summary>
    private NavigationLocation? CreateNavigationEntry()
    {
        if (ActiveTab is not ItemTabViewModel tab)
            return null;
        var member = tab.SelectedMemberNode?.MemberInfo;
        return new NavigationLocation(GetSourceNavigationKey(tab.SourceFile), member?.Kind, member?.Name);
    }

    /// <summary>Adds <paramref name="location"/> to the history, unless a history step or undo/redo is replaying.</summary>
    private void RecordNavigation(NavigationLocation? location)
    {
        if (location is null || _navigationHistory.IsNavigating || _undoManager.IsUndoRedoInProgress)
            return;
        _navigationHistory.Record(location);
        NotifyNavigationChanged();
    }

    /// <summary>Opens the source of <paramref name="entry"/> and selects its member (or the first member).</summary>
    private void NavigateToHistoryEntry(NavigationLocation entry)
    {
        var tab = FindOpenItemTab(entry.NavigationKey);
        if (tab is null)
        {
            if (FindSourceFile(entry.NavigationKey) is not { } source)
                return;
            OpenFile(source);
            tab = ActiveTab as ItemTabViewModel;
            if (tab is null)
                return;
        }
        ActiveTab = tab;
        ShowCodeViewForCodeEditing(tab);
        if (entry.MemberName is not null)
            tab.SelectMemberByName(entry.MemberName, entry.MemberKind);
        tab.RequestEditorFocus();
    }

    private void RefreshNavigationState()
    {
        NavigateBackCommand.NotifyCanExecuteChanged();
        NavigateForwardCommand.NotifyCanExecuteChanged();
    }

    private void NotifyNavigationChanged() => RefreshNavigationState();

    /// <summary>Undoable addition of a project (a new or duplicated one).</summary>
    private sealed class AddProjectAction(MainWindowViewModel vm, TelsarenProject project, int? index = null) : IUndoAction
    {
        public void Undo() => vm.UndoRemoveProject(project);

        public void Redo() => vm.UndoAddProject(project, index ?? -1);
    }

    /// <summary>Undoable removal of a project: undo puts it back at its old position.</summary>
    private sealed class RemoveProjectAction(MainWindowViewModel vm, TelsarenProject project, int index) : IUndoAction
    {
        public void Undo() => vm.UndoAddProject(project, index);

        public void Redo() => vm.UndoRemoveProject(project);
    }

    /// <summary>Undoable removal of a source file: the counterpart of <see cref="AddItemAction"/>.</summary>
    private sealed class RemoveItemAction(MainWindowViewModel vm, SourceFile sourceFile, TelsarenProject? project) : IUndoAction
    {
        public void Undo() => vm.UndoAddSourceFile(sourceFile, project);

        public void Redo() => vm.UndoRemoveSourceFile(sourceFile, project);
    }
}
