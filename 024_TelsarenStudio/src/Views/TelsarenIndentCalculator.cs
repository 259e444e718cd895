using System.Threading;
using AvaloniaEdit.Document;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Holds the indentation levels of the code editor's document, as TelsarenIndentationEngine
/// computes them. Calculate works on any document, off the UI thread too; Apply makes a result
/// current.
/// </summary>
internal sealed class TelsarenIndentCalculator
{
    private TelsarenIndentationSnapshot _snapshot = new([], [], []);

    /// <summary>
    /// The level of a 1-based line in the current result, or 0 for a line outside it.
    /// </summary>
    public int GetIndentLevel(int lineNumber) =>
        lineNumber >= 1 && lineNumber < _snapshot.Levels.Length ? _snapshot.Levels[lineNumber] : 0;

    public TelsarenIndentationSnapshot Calculate(TextDocument document, CancellationToken cancellationToken = default)
    {
        var lines = new string[document.LineCount];
        for (var n = 1; n <= lines.Length; n++)
        {
            var line = document.GetLineByNumber(n);
            lines[n - 1] = document.GetText(line.Offset, line.Length);
        }
        return TelsarenIndentationEngine.Calculate(lines, cancellationToken);
    }

    public void Recalculate(TextDocument document) => Apply(Calculate(document));

    public void Apply(TelsarenIndentationSnapshot snapshot) => _snapshot = snapshot;
}
