/*
 * Holds both sides of a rename so it can be applied or undone: a source file's authored state with
 * its edits, and three build-setting names.
 */
using System.Collections.Generic;
using Avalonia.Collections;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal sealed record RenameSourceMutation(
    SourceFile Source,
    SourceAuthoredState Before,
    SourceAuthoredState After,
    IReadOnlyList<DiagnosticSourceEdit> Edits);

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
    /// Undo restores the Before values and otherwise the After values; all three settings switch
    /// together.
    /// </summary>
    internal void Apply(bool undo)
    {
        Settings.DefaultWindow = undo ? BeforeWindow : AfterWindow;
        Settings.DefaultWebPage = undo ? BeforePage : AfterPage;
        Settings.WebRequestHandler = undo ? BeforeHandler : AfterHandler;
    }
}
