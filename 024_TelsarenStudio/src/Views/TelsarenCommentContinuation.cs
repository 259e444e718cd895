using AvaloniaEdit;

namespace Telsaren.Studio.Views;

/// <summary>
/// Shift+Enter on a comment line starts the next line as a comment too.
/// </summary>
internal static class TelsarenCommentContinuation
{
    private static readonly string[] Directives = ["#pragma", "#if", "#elseif", "#else", "#endif"];

    /// <summary>
    /// False, and nothing typed, when the caret's line is not a comment line.
    /// </summary>
    public static bool TryContinueComment(TextEditor editor)
    {
        var document = editor.Document;
        if (document is null || editor.IsReadOnly)
            return false;

        var line = document.GetLineByOffset(editor.TextArea.Caret.Offset);
        var text = document.GetText(line.Offset, line.Length).TrimStart();
        if (!text.StartsWith('#') || Directives.Any(directive => text.StartsWith(directive, StringComparison.OrdinalIgnoreCase)))
            return false;

        editor.TextArea.Selection.ReplaceSelectionWithText("\n# ");
        return true;
    }
}
