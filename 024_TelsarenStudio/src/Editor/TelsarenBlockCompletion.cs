using System;
using AvaloniaEdit;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Shift+Return block completion: on a line that opens a block (If … Then, For, Sub, Class …)
/// whose closing line is missing, the line is formatted, an empty line and the block's closer
/// follow it, and the caret moves to the empty line. The editor's indentation is drawn from the
/// block structure (TelsarenIndentSpacerGenerator), so the new lines keep the opener's own
/// leading text.
/// </summary>
internal static class TelsarenBlockCompletion
{
    /// <summary>
    /// Completes the block at the caret line. Returns false, changing nothing, when the editor is
    /// read-only, the line opens no block or the block already has its closer.
    /// </summary>
    public static bool TryComplete(
        TextEditor editor,
        TelsarenIndentCalculator indentCalculator,
        Func<string, string?> formatLine,
        Action beforeEdit,
        KeywordCasing keywordCasing)
    {
        if (editor.IsReadOnly || editor.Document is not { } document)
            return false;

        var lineNumber = editor.TextArea.Caret.Line;
        var line = document.GetLineByNumber(lineNumber);
        var text = document.GetText(line.Offset, line.Length);
        var closer = TelsarenIndentationEngine.GetBlockCloser(text.Trim());
        if (closer is null || HasCloser(document, indentCalculator, lineNumber, closer))
            return false;

        beforeEdit();
        var opener = formatLine(text) ?? text;
        var leading = opener[..(opener.Length - opener.TrimStart().Length)];
        var closingLine = leading + keywordCasing.ApplyToGenerated(closer);
        var newline = AvaloniaEdit.Document.TextUtilities.GetNewLineFromDocument(document, lineNumber);
        var replacement = opener + newline + leading + newline + closingLine;

        document.BeginUpdate();
        try
        {
            document.Replace(line.Offset, line.Length, replacement);
        }
        finally
        {
            document.EndUpdate();
        }

        var innerLine = document.GetLineByNumber(lineNumber + 1);
        editor.TextArea.Caret.Offset = innerLine.EndOffset;
        return true;
    }

    /// <summary>
    /// Whether the block opened on <paramref name="lineNumber"/> is closed: the first later line
    /// back at the opener's level (or outside it) is the block's own closer.
    /// </summary>
    private static bool HasCloser(
        AvaloniaEdit.Document.TextDocument document,
        TelsarenIndentCalculator indentCalculator,
        int lineNumber,
        string closer)
    {
        var levels = indentCalculator.Calculate(document).Levels;
        var level = levels[lineNumber];
        for (var n = lineNumber + 1; n <= document.LineCount && n < levels.Length; n++)
        {
            var candidate = document.GetLineByNumber(n);
            var trimmed = document.GetText(candidate.Offset, candidate.Length).Trim();
            if (trimmed.Length == 0 || levels[n] > level)
                continue;
            return levels[n] == level && trimmed.StartsWith(closer, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
}
