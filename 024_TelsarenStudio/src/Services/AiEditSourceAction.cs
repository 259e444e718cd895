using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undo/redo action for AI-driven source file edits. Stores the file
/// reference and old/new code snapshots so undo and redo can reapply
/// the edit.
/// </summary>
public class AiEditSourceAction : IUndoAction {
	private readonly MainWindowViewModel _vm;
	private readonly Models.SourceFile _file;
	private readonly string _oldCode;
	private readonly string _newCode;

	/// <summary>
	/// The snapshots are taken as given; this action never reads the file itself.
	/// </summary>
	public AiEditSourceAction(
		MainWindowViewModel vm,
		Models.SourceFile file,
		string oldCode,
		string newCode) {
		_vm = vm;
		_file = file;
		_oldCode = oldCode;
		_newCode = newCode;
	}

	/// <summary>
	/// Undo and redo hand over whole snapshots, so reapplying either one is idempotent and does not
	/// depend on what the file holds at that moment.
	/// </summary>
	public void Undo() {
		_vm.ApplyAiSourceEdit(_file, _oldCode);
	}

	public void Redo() {
		_vm.ApplyAiSourceEdit(_file, _newCode);
	}
}
