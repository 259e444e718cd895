/*
 * Records the before and after state of one rename: each source file's authored state with its
 * edits, and the three web routing settings, which Apply writes back for undo or redo.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.Runtime;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>Ordered single-file source and persisted setting mutations.</summary>
internal sealed record RenameSourceMutation(
    SourceFile Source,
    SourceAuthoredState Before,
    SourceAuthoredState After,
    IReadOnlyList<DiagnosticSourceEdit> Edits);

/// <summary>Web routing setting mutation.</summary>
internal sealed record RenameSettingMutation(
    BuildSettings Settings,
    string BeforeWindow,
    string AfterWindow,
    string BeforePage,
    string AfterPage,
    string BeforeHandler,
    string AfterHandler)
{
    /// <summary>
    /// Undo restores all three Before values; otherwise all three After values are written.
    /// </summary>
    internal void Apply(bool undo)
    {
        Settings.DefaultWindow = undo ? BeforeWindow : AfterWindow;
        Settings.DefaultWebPage = undo ? BeforePage : AfterPage;
        Settings.WebRequestHandler = undo ? BeforeHandler : AfterHandler;
    }
}
