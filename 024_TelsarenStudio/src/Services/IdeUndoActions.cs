/*
 * Undo and redo actions for the IDE: each class records a before and an after state when it is
 * built, and replays one of them by calling an apply method on a view model. Most classes work
 * through MainWindowViewModel; the note actions work through an ItemTabViewModel. Undo passes the
 * recorded old state and Redo passes the new state, often by swapping the argument order of a
 * single apply call. Some constructors copy the data they get so that later edits by the caller
 * don't change the recorded state; others keep the caller's lists or snapshot objects as passed.
 * The only state an action holds is its own readonly fields, apart from MoveItemAction and
 * RenameNoteAction, which also write to the file or note they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Reverses an image asset rename. It can also restore per-project navigation documents and
/// per-source-file layout text taken before and after the rename.
/// </summary>
public class RenameImageAssetAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly string _oldLogicalPath;
	private readonly string _newLogicalPath;
	/// <summary>
	/// A null dictionary means no navigation snapshot was given for that side, and the matching
	/// Undo or Redo step is skipped.
	/// </summary>
	private readonly IReadOnlyDictionary<TelsarenProject, MobileNavigationDocument>? _before;
	private readonly IReadOnlyDictionary<TelsarenProject, MobileNavigationDocument>? _after;
	private readonly IReadOnlyDictionary<SourceFile, string>? _layoutsBefore;
	private readonly IReadOnlyDictionary<SourceFile, string>? _layoutsAfter;

	public RenameImageAssetAction(
		MainWindowViewModel vm,
		TelsarenProject project,
		string oldLogicalPath,
		string newLogicalPath,
		IReadOnlyDictionary<TelsarenProject, MobileNavigationDocument>? before = null,
		IReadOnlyDictionary<TelsarenProject, MobileNavigationDocument>? after = null,
		IReadOnlyDictionary<SourceFile, string>? layoutsBefore = null,
		IReadOnlyDictionary<SourceFile, string>? layoutsAfter = null)
	{
		_vm = vm;
		_project = project;
		_oldLogicalPath = oldLogicalPath;
		_newLogicalPath = newLogicalPath;
		// A new dictionary is built, so keys the caller adds or removes later don't change the
		// recorded set, and each document goes through DeepClone. ToDictionary uses the default
		// equality comparer for the key type, not any comparer the passed dictionary had.
		_before = before?.ToDictionary(pair => pair.Key, pair => pair.Value.DeepClone());
		_after = after?.ToDictionary(pair => pair.Key, pair => pair.Value.DeepClone());
		// Layout values are strings, so only the dictionary is rebuilt; the SourceFile keys are
		// the same objects the caller passed.
		_layoutsBefore = layoutsBefore?.ToDictionary(pair => pair.Key, pair => pair.Value);
		_layoutsAfter = layoutsAfter?.ToDictionary(pair => pair.Key, pair => pair.Value);
	}

	public void Undo()
	{
		// The argument order is swapped here, so the rename runs from the new path back to the old
		// one. Both snapshot steps run after the rename.
		_vm.ApplyImageAssetRename(_project, _newLogicalPath, _oldLogicalPath);
		if (_before != null)
			_vm.RestoreMobileNavigationSnapshots(_before);
		if (_layoutsBefore != null)
			_vm.ApplySourceLayouts(_layoutsBefore.Select(pair => new SourceLayoutSnapshot(pair.Key, pair.Value)));
	}

	public void Redo()
	{
		_vm.ApplyImageAssetRename(_project, _oldLogicalPath, _newLogicalPath);
		if (_after != null)
			_vm.RestoreMobileNavigationSnapshots(_after);
		if (_layoutsAfter != null)
			_vm.ApplySourceLayouts(_layoutsAfter.Select(pair => new SourceLayoutSnapshot(pair.Key, pair.Value)));
	}
}

/// <summary>
/// Reverses a project resource rename by calling the same apply method with the two relative paths
/// swapped.
/// </summary>
public class RenameProjectResourceAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly string _oldRelativePath;
	private readonly string _newRelativePath;

	public RenameProjectResourceAction(MainWindowViewModel vm, TelsarenProject project, string oldRelativePath, string newRelativePath)
	{
		_vm = vm;
		_project = project;
		_oldRelativePath = oldRelativePath;
		_newRelativePath = newRelativePath;
	}

	public void Undo()
	{
		_vm.ApplyProjectResourceRename(_project, _newRelativePath, _oldRelativePath);
	}

	public void Redo()
	{
		_vm.ApplyProjectResourceRename(_project, _oldRelativePath, _newRelativePath);
	}
}

/// <summary>
/// Swaps build settings by applying one of two snapshots. The snapshots are stored exactly as
/// passed, with no copy made here.
/// </summary>
public class ChangeBuildSettingsAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly BuildSettingsSnapshot _old;
	private readonly BuildSettingsSnapshot _new;

	public ChangeBuildSettingsAction(MainWindowViewModel vm, TelsarenProject project, BuildSettingsSnapshot old, BuildSettingsSnapshot @new)
	{
		_vm = vm;
		_project = project;
		_old = old;
		_new = @new;
	}

	public void Undo() => _vm.ApplyBuildSettings(_project, _old);
	public void Redo() => _vm.ApplyBuildSettings(_project, _new);
}

/// <summary>
/// Records the old and new default web page of a project and reapplies one of them.
/// </summary>
public class SetDefaultWebPageAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly string _old;
	private readonly string _new;

	public SetDefaultWebPageAction(MainWindowViewModel vm, TelsarenProject project, string oldDefaultWebPage, string newDefaultWebPage)
	{
		_vm = vm;
		_project = project;
		_old = oldDefaultWebPage;
		_new = newDefaultWebPage;
	}

	public void Undo() => _vm.ApplyDefaultWebPage(_project, _old);
	public void Redo() => _vm.ApplyDefaultWebPage(_project, _new);
}

/// <summary>
/// Switches project settings between two snapshots.
/// </summary>
public class ChangeProjectSettingsAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly ProjectSettingsSnapshot _old;
	private readonly ProjectSettingsSnapshot _new;

	public ChangeProjectSettingsAction(MainWindowViewModel vm, TelsarenProject project, ProjectSettingsSnapshot old, ProjectSettingsSnapshot @new)
	{
		_vm = vm;
		_project = project;
		// The snapshots go through DeepClone at construction, so later changes the caller makes to
		// the passed objects don't reach the values replayed here.
		_old = old.DeepClone();
		_new = @new.DeepClone();
	}

	public void Undo() => _vm.ApplyProjectSettings(_project, _old);
	public void Redo() => _vm.ApplyProjectSettings(_project, _new);
}

/// <summary>
/// Swaps a source file's inspector property list together with its designer default width and
/// height. A null size is recorded as it is and handed to ApplyInspectorBehaviour unchanged.
/// </summary>
public class ChangeInspectorBehaviourAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly SourceFile _sourceFile;
	private readonly List<InspectorBehaviourProperty> _oldBehaviour;
	private readonly List<InspectorBehaviourProperty> _newBehaviour;
	private readonly double? _oldDesignerDefaultWidth;
	private readonly double? _oldDesignerDefaultHeight;
	private readonly double? _newDesignerDefaultWidth;
	private readonly double? _newDesignerDefaultHeight;

	public ChangeInspectorBehaviourAction(
		MainWindowViewModel vm,
		SourceFile sourceFile,
		List<InspectorBehaviourProperty> oldBehaviour,
		double? oldDesignerDefaultWidth,
		double? oldDesignerDefaultHeight,
		List<InspectorBehaviourProperty> newBehaviour,
		double? newDesignerDefaultWidth,
		double? newDesignerDefaultHeight)
	{
		_vm = vm;
		_sourceFile = sourceFile;
		_oldBehaviour = Clone(oldBehaviour);
		_newBehaviour = Clone(newBehaviour);
		_oldDesignerDefaultWidth = oldDesignerDefaultWidth;
		_oldDesignerDefaultHeight = oldDesignerDefaultHeight;
		_newDesignerDefaultWidth = newDesignerDefaultWidth;
		_newDesignerDefaultHeight = newDesignerDefaultHeight;
	}

	public void Undo() => _vm.ApplyInspectorBehaviour(_sourceFile, _oldBehaviour, _oldDesignerDefaultWidth, _oldDesignerDefaultHeight);
	public void Redo() => _vm.ApplyInspectorBehaviour(_sourceFile, _newBehaviour, _newDesignerDefaultWidth, _newDesignerDefaultHeight);

	/// <summary>
	/// Builds new property objects that copy only Name, Label, Category, DefaultValue and
	/// IsVisible. Any other member keeps whatever a new instance starts with. Enumerable.Select
	/// throws ArgumentNullException when source is null.
	/// </summary>
	private static List<InspectorBehaviourProperty> Clone(IEnumerable<InspectorBehaviourProperty> source)
		=> source.Select(property => new InspectorBehaviourProperty
		{
			Name = property.Name,
			Label = property.Label,
			Category = property.Category,
			DefaultValue = property.DefaultValue,
			IsVisible = property.IsVisible
		}).ToList();
}

/// <summary>
/// Swaps a project's image asset list, optionally together with layout snapshots of source files.
/// The asset lists are kept as the references passed in; only the layout lists are rebuilt.
/// </summary>
public class ChangeProjectImageAssetsAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly List<ImageAsset> _oldAssets;
	private readonly List<ImageAsset> _newAssets;
	private readonly List<SourceLayoutSnapshot>? _oldLayouts;
	private readonly List<SourceLayoutSnapshot>? _newLayouts;

	/// <summary>
	/// This public overload records no layouts, so Undo and Redo apply only the asset lists.
	/// </summary>
	public ChangeProjectImageAssetsAction(MainWindowViewModel vm, TelsarenProject project, List<ImageAsset> oldAssets, List<ImageAsset> newAssets)
		: this(vm, project, oldAssets, newAssets, oldLayouts: null, newLayouts: null)
	{
	}

	internal ChangeProjectImageAssetsAction(
		MainWindowViewModel vm,
		TelsarenProject project,
		List<ImageAsset> oldAssets,
		List<ImageAsset> newAssets,
		List<SourceLayoutSnapshot>? oldLayouts,
		List<SourceLayoutSnapshot>? newLayouts)
	{
		_vm = vm;
		_project = project;
		_oldAssets = oldAssets;
		_newAssets = newAssets;
		// CloneLayouts returns null for a null list. Undo and Redo read that null as having no
		// layout step.
		_oldLayouts = CloneLayouts(oldLayouts);
		_newLayouts = CloneLayouts(newLayouts);
	}

	public void Undo()
	{
		_vm.ApplyProjectImageAssets(_project, _oldAssets);
		if (_oldLayouts != null)
			_vm.ApplySourceLayouts(_oldLayouts);
	}

	public void Redo()
	{
		_vm.ApplyProjectImageAssets(_project, _newAssets);
		if (_newLayouts != null)
			_vm.ApplySourceLayouts(_newLayouts);
	}

	private static List<SourceLayoutSnapshot>? CloneLayouts(IEnumerable<SourceLayoutSnapshot>? layouts)
		=> layouts?.Select(snapshot => new SourceLayoutSnapshot(snapshot.SourceFile, snapshot.Layout)).ToList();
}

/// <summary>
/// Swaps a project's resource file list. Both lists are stored by reference as passed.
/// </summary>
public class ChangeProjectResourcesAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly List<ProjectResourceFile> _oldResources;
	private readonly List<ProjectResourceFile> _newResources;

	public ChangeProjectResourcesAction(MainWindowViewModel vm, TelsarenProject project, List<ProjectResourceFile> oldResources, List<ProjectResourceFile> newResources)
	{
		_vm = vm;
		_project = project;
		_oldResources = oldResources;
		_newResources = newResources;
	}

	public void Undo() => _vm.ApplyProjectResources(_project, _oldResources);
	public void Redo() => _vm.ApplyProjectResources(_project, _newResources);
}

/// <summary>
/// Moves a source file from one project to another and can rename it on the way. It also records
/// the file's folder, parent module, module id and build scope on both sides.
/// </summary>
public class MoveItemAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly SourceFile _sourceFile;
	private readonly TelsarenProject _fromProject;
	private readonly TelsarenProject _toProject;
	private readonly string? _originalName;
	private readonly string? _renamedName;
	private readonly string _oldFolder;
	private readonly string _newFolder;
	private readonly string _oldParentModule;
	private readonly string _newParentModule;
	private readonly string _oldParentModuleId;
	private readonly string _newParentModuleId;
	private readonly SourceBuildScope _oldBuildScope;
	private readonly SourceBuildScope _newBuildScope;

	/// <summary>
	/// Omitted arguments fall back to their defaults, and Undo and Redo write these values onto the
	/// file in either case. A caller must therefore pass the file's real values, or the move will
	/// overwrite them.
	/// </summary>
	public MoveItemAction(
		MainWindowViewModel vm,
		SourceFile sourceFile,
		TelsarenProject fromProject,
		TelsarenProject toProject,
		string? originalName = null,
		string? renamedName = null,
		string oldFolder = "",
		string newFolder = "",
		string oldParentModule = "",
		string newParentModule = "",
		string oldParentModuleId = "",
		string newParentModuleId = "",
		SourceBuildScope oldBuildScope = SourceBuildScope.Application,
		SourceBuildScope newBuildScope = SourceBuildScope.Application)
	{
		_vm = vm;
		_sourceFile = sourceFile;
		_fromProject = fromProject;
		_toProject = toProject;
		_originalName = originalName;
		_renamedName = renamedName;
		_oldFolder = oldFolder;
		_newFolder = newFolder;
		_oldParentModule = oldParentModule;
		_newParentModule = newParentModule;
		_oldParentModuleId = oldParentModuleId;
		_newParentModuleId = newParentModuleId;
		_oldBuildScope = oldBuildScope;
		_newBuildScope = newBuildScope;
	}

	public void Undo()
	{
		// The rename step runs only when both names are given. If only one is set, neither
		// direction renames the file.
		if (_originalName != null && _renamedName != null)
			_vm.ApplyItemRename(_sourceFile, _originalName);
		// The file's placement fields are set before MoveSourceFile runs, so the move sees the
		// file already carrying the settings of the side it is going back to.
		_sourceFile.ParentModule = _oldParentModule;
		_sourceFile.ParentModuleId = _oldParentModuleId;
		_sourceFile.Folder = _oldFolder;
		_sourceFile.BuildScope = _oldBuildScope;
		// The projects are passed in reverse order here; Redo passes them from fromProject to
		// toProject.
		_vm.MoveSourceFile(_sourceFile, _toProject, _fromProject);
	}

	public void Redo()
	{
		if (_originalName != null && _renamedName != null)
			_vm.ApplyItemRename(_sourceFile, _renamedName);
		_sourceFile.ParentModule = _newParentModule;
		_sourceFile.ParentModuleId = _newParentModuleId;
		_sourceFile.Folder = _newFolder;
		_sourceFile.BuildScope = _newBuildScope;
		_vm.MoveSourceFile(_sourceFile, _fromProject, _toProject);
	}
}

/// <summary>
/// Undo takes away the folder that was created and Redo adds it back. Both steps go through the
/// view model's folder helpers for the given project.
/// </summary>
public class CreateFolderAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly string _folderPath;
	private readonly TelsarenProject _project;

	public CreateFolderAction(MainWindowViewModel vm, string folderPath, TelsarenProject project)
	{
		_vm = vm;
		_folderPath = folderPath;
		_project = project;
	}

	public void Undo() => _vm.UndoRemoveFolder(_folderPath, _project);
	public void Redo() => _vm.UndoAddFolder(_folderPath, _project);
}

/// <summary>
/// Restores a deleted folder along with the files that were in it and the empty subfolders that
/// were removed with it.
/// </summary>
public class DeleteFolderAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly string _folderPath;
	private readonly TelsarenProject _project;
	private readonly List<(SourceFile Source, string OldFolder)> _deletedFiles;
	private readonly List<string> _removedEmptySubfolders;

	public DeleteFolderAction(MainWindowViewModel vm, string folderPath, TelsarenProject project,
		List<(SourceFile Source, string OldFolder)> deletedFiles,
		List<string> removedEmptySubfolders)
	{
		_vm = vm;
		_folderPath = folderPath;
		_project = project;
		_deletedFiles = deletedFiles;
		_removedEmptySubfolders = removedEmptySubfolders;
	}

	public void Undo()
	{
		// The recorded empty subfolders are added straight into the list object this call returns;
		// there is no separate call to store them.
		var emptyList = _vm.GetEmptyFolderList(_project);
		foreach (var ef in _removedEmptySubfolders)
		{
			// The check ignores case, so a recorded "Assets/Icons" is not added again when
			// "assets/icons" is already listed.
			if (!emptyList.Contains(ef, StringComparer.OrdinalIgnoreCase))
				emptyList.Add(ef);
		}
		// Files go back first, each with its recorded old folder. Then the deleted folder itself
		// is made to exist, and the navigator is rebuilt last so it shows every restored entry at
		// once.
		_vm.UndoRestoreFiles(_deletedFiles, _project);
		_vm.EnsureFolderExists(_folderPath, _project);
		_vm.RebuildNavigatorPublic();
	}

	/// <summary>
	/// Redo does not use the recorded file list. It deletes the folder and whatever it contains at
	/// the time Redo runs.
	/// </summary>
	public void Redo() => _vm.DeleteFolderWithContents(_folderPath, _project);
}

/// <summary>
/// Renames a folder in a project, calling the same method with the two paths swapped for Undo.
/// </summary>
public class RenameFolderAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly string _oldPath;
	private readonly string _newPath;
	private readonly TelsarenProject _project;

	public RenameFolderAction(MainWindowViewModel vm, string oldPath, string newPath, TelsarenProject project)
	{
		_vm = vm;
		_oldPath = oldPath;
		_newPath = newPath;
		_project = project;
	}

	public void Undo() => _vm.ApplyFolderRename(_newPath, _oldPath, _project);
	public void Redo() => _vm.ApplyFolderRename(_oldPath, _newPath, _project);
}

/// <summary>
/// Moves a file to another folder. The move also takes the file out of its module, and its build
/// scope can change.
/// </summary>
public class MoveItemToFolderAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly SourceFile _sourceFile;
	private readonly string _oldFolder;
	private readonly string _newFolder;
	private readonly string _oldParentModule;
	private readonly string? _oldParentModuleId;
	private readonly SourceBuildScope _oldBuildScope;
	private readonly SourceBuildScope _newBuildScope;

	public MoveItemToFolderAction(MainWindowViewModel vm, SourceFile sourceFile, string oldFolder, string newFolder,
		string oldParentModule = "", SourceBuildScope oldBuildScope = SourceBuildScope.Application, SourceBuildScope newBuildScope = SourceBuildScope.Application,
		string? oldParentModuleId = null)
	{
		_vm = vm;
		_sourceFile = sourceFile;
		_oldFolder = oldFolder;
		_newFolder = newFolder;
		_oldParentModule = oldParentModule;
		_oldParentModuleId = oldParentModuleId;
		_oldBuildScope = oldBuildScope;
		_newBuildScope = newBuildScope;
	}

	public void Undo() => _vm.ApplyMoveToFolder(_sourceFile, _oldFolder, _oldParentModule, _oldBuildScope, _oldParentModuleId);
	/// <summary>
	/// Redo always clears the module, passing an empty name and a null id, since no new module is
	/// recorded. Undo puts back the recorded module. For example, a file in module Orders loses
	/// that module on Redo and gets Orders and its id back on Undo.
	/// </summary>
	public void Redo() => _vm.ApplyMoveToFolder(_sourceFile, _newFolder, "", _newBuildScope, null);
}

/// <summary>
/// Moves a file into another module. Both sides record the module name, module id, folder and build
/// scope, and both go through the same ApplyMoveToFolder call.
/// </summary>
public class MoveItemToModuleAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly SourceFile _sourceFile;
	private readonly string _oldParentModule;
	private readonly string _newParentModule;
	private readonly string _oldParentModuleId;
	private readonly string _newParentModuleId;
	private readonly string _oldFolder;
	private readonly string _newFolder;
	private readonly SourceBuildScope _oldBuildScope;
	private readonly SourceBuildScope _newBuildScope;

	public MoveItemToModuleAction(MainWindowViewModel vm, SourceFile sourceFile,
		string oldParentModule, string newParentModule,
		string oldFolder, string newFolder,
		SourceBuildScope oldBuildScope = SourceBuildScope.Application,
		SourceBuildScope newBuildScope = SourceBuildScope.Application,
		string oldParentModuleId = "",
		string newParentModuleId = "")
	{
		_vm = vm;
		_sourceFile = sourceFile;
		_oldParentModule = oldParentModule;
		_newParentModule = newParentModule;
		_oldParentModuleId = oldParentModuleId;
		_newParentModuleId = newParentModuleId;
		_oldFolder = oldFolder;
		_newFolder = newFolder;
		_oldBuildScope = oldBuildScope;
		_newBuildScope = newBuildScope;
	}

	public void Undo() => _vm.ApplyMoveToFolder(_sourceFile, _oldFolder, _oldParentModule, _oldBuildScope, _oldParentModuleId);
	public void Redo() => _vm.ApplyMoveToFolder(_sourceFile, _newFolder, _newParentModule, _newBuildScope, _newParentModuleId);
}

/// <summary>
/// Undo removes the added note and Redo puts the same NoteInfo instance back.
/// </summary>
public class AddNoteAction : IUndoAction
{
	private readonly ItemTabViewModel _tab;
	private readonly NoteInfo _note;

	public AddNoteAction(ItemTabViewModel tab, NoteInfo note)
	{
		_tab = tab;
		_note = note;
	}

	public void Undo() => _tab.RemoveNoteForUndo(_note);
	public void Redo() => _tab.RestoreNoteForUndo(_note);
}

/// <summary>
/// Works the other way round from AddNoteAction: Undo brings the deleted note back and Redo removes
/// it again.
/// </summary>
public class DeleteNoteAction : IUndoAction
{
	private readonly ItemTabViewModel _tab;
	private readonly NoteInfo _note;

	public DeleteNoteAction(ItemTabViewModel tab, NoteInfo note)
	{
		_tab = tab;
		_note = note;
	}

	public void Undo() => _tab.RestoreNoteForUndo(_note);
	public void Redo() => _tab.RemoveNoteForUndo(_note);
}

/// <summary>
/// Renames a note by changing its Name directly on the shared NoteInfo object.
/// </summary>
public class RenameNoteAction : IUndoAction
{
	private readonly ItemTabViewModel _tab;
	private readonly NoteInfo _note;
	private readonly string _oldName;
	private readonly string _newName;

	public RenameNoteAction(ItemTabViewModel tab, NoteInfo note, string oldName, string newName)
	{
		_tab = tab;
		_note = note;
		_oldName = oldName;
		_newName = newName;
	}

	public void Undo()
	{
		// The name is set before ApplyNoteRename is called, so the tab works from the restored
		// name; the same order holds in Redo.
		_note.Name = _oldName;
		_tab.ApplyNoteRename(_note);
	}

	public void Redo()
	{
		_note.Name = _newName;
		_tab.ApplyNoteRename(_note);
	}
}
