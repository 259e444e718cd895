using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>Source text as it is stored: "\n" line breaks.</summary>
public static class SourceCodeNormalizer
{
    public static string NormalizeSourceCode(string code) => code.ReplaceLineEndings("\n");

    /// <summary>A method or property body as an editor shows it, normalised like source code.</summary>
    public static string NormalizeEditorBodyText(string text) => NormalizeSourceCode(text);

    /// <summary>Normalises every source of the solution in place; a source whose text changes becomes dirty.</summary>
    public static void NormalizeSolution(TelsarenSolution solution)
    {
        foreach (var source in solution.SharedCode.Concat(solution.Projects.SelectMany(project => project.Sources)))
        {
            var normalized = NormalizeSourceCode(source.Code);
            if (!string.Equals(normalized, source.Code, StringComparison.Ordinal)) source.Code = normalized;
        }
    }
}
