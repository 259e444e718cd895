using System.IO;
using System.Text.Json;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services
{
    /// <summary>
    /// One preview row: the owning source file, the diagnostic that was scanned, the
    /// proposed rewrite for it, its safety classification, and a short review note.
    /// </summary>
    public sealed record DurationMigrationPreviewItem(
        string File,
        CompilationError Diagnostic,
        DiagnosticFix Fix,
        DiagnosticFixSafety Safety,
        string Note);
}
