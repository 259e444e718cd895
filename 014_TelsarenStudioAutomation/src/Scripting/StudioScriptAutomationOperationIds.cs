/*
 * Operation id strings for Studio Script automation in area.action form. solution.save is the same
 * string that the external-agent tool policy maps telsaren_solution_save to.
 */
namespace Telsaren.Studio.Automation.Scripting;

public static class StudioScriptAutomationOperationIds
{
    public const string EditorReplaceSelection = "editor.replace-selection";
    public const string EditorInsertText = "editor.insert-text";
    public const string SolutionSave = "solution.save";
    public const string RunGetState = "run.get-state";
    public const string RunStart = "run.start";
    public const string RunStop = "run.stop";
    public const string OutputClear = "output.clear";
    public const string ScriptInputReadLine = "script.input.read-line";
}
