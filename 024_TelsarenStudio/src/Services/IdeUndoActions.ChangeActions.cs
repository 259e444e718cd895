using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>A superclass edit committed in the inspector; undo and redo set it back through the inspector.</summary>
internal class ChangeSuperclassAction : IUndoAction
{
	private readonly InspectorViewModel _inspector;
	private readonly string _old;
	private readonly string _new;

	public ChangeSuperclassAction(InspectorViewModel inspector, string old, string @new)
	{
		_inspector = inspector;
		_old = old;
		_new = @new;
	}

	public void Undo() => _inspector.SetSuperclass(_old);
	public void Redo() => _inspector.SetSuperclass(_new);
}

/// <summary>
/// Wraps an action whose change also rewrote designer layouts that name the changed types: the
/// layouts before and after the repair are restored with it.
/// </summary>
internal class ChangeDesignerTypeReferencesAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly IUndoAction _inner;
	private readonly List<SourceLayoutSnapshot> _before;
	private readonly List<SourceLayoutSnapshot> _after;

	public ChangeDesignerTypeReferencesAction(MainWindowViewModel vm, IUndoAction inner,
		List<SourceLayoutSnapshot> before, List<SourceLayoutSnapshot> after)
	{
		_vm = vm;
		_inner = inner;
		_before = before;
		_after = after;
	}

	public void Undo()
	{
		_vm.ApplySourceLayouts(_before);
		_inner.Undo();
	}

	public void Redo()
	{
		_inner.Redo();
		_vm.ApplySourceLayouts(_after);
	}
}

/// <summary>A change of a Mobile project's navigation graph; undo also restores its old default page.</summary>
internal class ChangeMobileNavigationAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly MobileNavigationDocument? _before;
	private readonly string _oldDefaultPage;
	private readonly MobileNavigationDocument? _after;

	public ChangeMobileNavigationAction(MainWindowViewModel vm, TelsarenProject project,
		MobileNavigationDocument? before, string oldDefaultPage, MobileNavigationDocument? after)
	{
		_vm = vm;
		_project = project;
		_before = before;
		_oldDefaultPage = oldDefaultPage;
		_after = after;
	}

	public void Undo() => _vm.ApplyMobileNavigation(_project, _before, _oldDefaultPage);
	public void Redo() => _vm.ApplyMobileNavigation(_project, _after, "");
}

/// <summary>
/// A localisation edit of a project. Edits of one gesture fold into one action (Update), so one
/// undo returns to the state before the gesture's first edit.
/// </summary>
internal class ChangeProjectLocalisationAction : IUndoAction
{
	private readonly MainWindowViewModel _vm;
	private readonly TelsarenProject _project;
	private readonly ProjectLocalisationSnapshot _before;
	private ProjectLocalisationSnapshot _after;
	private readonly string? _gesture;

	public ChangeProjectLocalisationAction(MainWindowViewModel vm, TelsarenProject project,
		ProjectLocalisationSnapshot before, ProjectLocalisationSnapshot after, string? gesture)
	{
		_vm = vm;
		_project = project;
		_before = before;
		_after = after;
		_gesture = gesture;
	}

	public bool Matches(TelsarenProject project, string gesture) =>
		ReferenceEquals(_project, project) && string.Equals(_gesture, gesture, StringComparison.Ordinal);

	public void Update(ProjectLocalisationSnapshot after) => _after = after;

	public void Undo() => _vm.ApplyLocalisation(_project, _before);
	public void Redo() => _vm.ApplyLocalisation(_project, _after);
}
