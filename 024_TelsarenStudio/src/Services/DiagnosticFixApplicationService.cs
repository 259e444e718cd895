/*
 * Applies a diagnostic fix's text edits to editable project sources as one undoable batch. Apply
 * computes each file's new text before writing any, so a rejection leaves every source unchanged.
 * It then writes all texts, pushes one undo action and requests reanalysis, and undo and redo
 * replay the saved before and after texts.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public sealed class DiagnosticFixApplicationService
{
    private readonly UndoManager _undoManager;
    private readonly Action _requestReanalysis;

    public DiagnosticFixApplicationService(UndoManager undoManager, Action requestReanalysis)
    {
        _undoManager = undoManager ?? throw new ArgumentNullException(nameof(undoManager));
        _requestReanalysis = requestReanalysis ?? throw new ArgumentNullException(nameof(requestReanalysis));
    }

    public DiagnosticFixApplicationResult Apply(DiagnosticFix fix,  IReadOnlyDictionary<string, SourceFile> editableSources)
    {
        ArgumentNullException.ThrowIfNull(fix);
        ArgumentNullException.ThrowIfNull(editableSources);

        var replacements = new List<SourceReplacement>();
        // Grouping ignores case, so edits that name one file with different casing are applied
        // together in one pass.
        foreach (var group in fix.Edits.GroupBy(e => e.File,  StringComparer.OrdinalIgnoreCase))
        {
            var file = group.Key;
            // A single generated file among the edits rejects the whole fix, even if the other
            // files are editable.
            if (file.StartsWith("<generated:", StringComparison.OrdinalIgnoreCase))
                return DiagnosticFixApplicationResult.Rejected(
                    $"Cannot apply '{fix.Title}' because '{file}' is generated source. Reanalyse the editable source instead.");

            if (!editableSources.TryGetValue(file, out var source))
                return DiagnosticFixApplicationResult.Rejected(
                    $"Cannot apply '{fix.Title}' because '{file}' is not an editable project source.");

            var before = source.Code;
            // The edits are applied against the source's current document version, and a failure
            // rejects the fix with the applier's error.
            var edited = SourceTextEditApplier.Apply(file, before, group.ToArray(), source.DocumentVersion, false);
            if (!edited.Success)
                return DiagnosticFixApplicationResult.Rejected(edited.Error);

            replacements.Add(new SourceReplacement(source, before, edited.Text));
        }

        // A fix with no edits produces no groups and ends up here.
        if (replacements.Count == 0)
            return DiagnosticFixApplicationResult.Rejected("Fix '" + fix.Title + "' contains no source edits.");

        try
        {
            foreach (var replacement in replacements)
                replacement.Source.Code = replacement.After;
        }
        catch (Exception exception)
        {
            // Restores every collected file to its saved text, so files written before the failure
            // are reverted.
            foreach (var replacement in replacements)
                replacement.Source.Code = replacement.Before;
            return DiagnosticFixApplicationResult.Rejected("The fix could not be applied atomically: " + exception.Message);
        }

        // The undo action is pushed only after all writes succeed, and it shares the same
        // replacement list.
        _undoManager.Push(new ReplaceSourceCodeBatchAction(replacements, _requestReanalysis));
        _requestReanalysis();
        return DiagnosticFixApplicationResult.Applied;
    }

    private sealed record SourceReplacement(SourceFile Source, string Before, string After);

    private sealed class ReplaceSourceCodeBatchAction(IReadOnlyList<SourceReplacement> replacements, Action requestReanalysis) : IUndoAction
    {
        public void Undo()
        {
            // Restores the files in the reverse order of the writes in Apply.
            for (var i = replacements.Count - 1; i >= 0; i--)
                replacements[i].Source.Code = replacements[i].Before;
            requestReanalysis();
        }

        public void Redo()
        {
            foreach (var replacement in replacements)
                replacement.Source.Code = replacement.After;
            requestReanalysis();
        }
    }
}
