/*
 * Declares what a host must supply to the code editor: the document, dirty and read-only flags,
 * language service providers, diagnostics and feature settings. It also declares state enums for
 * showing inline completions and test result glyphs. The method signatures describe a flow: a
 * completion context is built from a trigger and a cursor offset, then passed with the word at the
 * cursor to resolve a definition, and the resulting target is handed to navigation.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Controls;

namespace Telsaren.Studio.Editor;

internal interface ITelsarenCodeEditorAdapter
{
    string DisplayName { get; }
    TextDocument Document { get; }
    bool IsDirty { get; }
    bool IsReadOnly { get; }
    Telsaren.Compiler.IBuiltInApiCatalog BuiltInApiCatalog { get; }
    Telsaren.Studio.Services.CompletionProvider CompletionProvider { get; }
    Telsaren.Studio.Services.HoverInfoProvider HoverInfoProvider { get; }
    Telsaren.Studio.Services.GoToDefinitionProvider GoToDefinitionProvider { get; }
    IReadOnlyList<Telsaren.Studio.Services.CompilationError> Diagnostics { get; }

    /// <summary>
    /// The cursor offset is a position in Document, so a context built from it describes that spot
    /// in the text.
    /// </summary>
    Telsaren.Studio.Services.CompletionContext CreateCompletionContext(Telsaren.Studio.Services.CompletionTrigger trigger, int cursorOffset);
    /// <summary>
    /// Besides the context, the caller passes the word at the cursor, its whole line, and the
    /// column where the word starts, so the word can be located within the line.
    /// </summary>
    Telsaren.Studio.Services.DefinitionTarget ResolveDefinition(Telsaren.Studio.Services.CompletionContext context, string wordAtCursor, string fullLineText, int wordStartColumn);
    void NavigateToDefinition(Telsaren.Studio.Services.DefinitionTarget target, string symbolName);

    TelsarenCodeEditorFeatures Features { get; }
}

/// <summary>
/// An inline suggestion is in exactly one of these states at a time: not shown, shown as ghost
/// text, or shown as an ellipsis.
/// </summary>
internal enum InlineCompletionState
{
    None,
    GhostText,
    Ellipsis
}

/// <summary>
/// None is the default value; Stale and Running sit alongside the final outcomes Passed, Failed and
/// Skipped.
/// </summary>
public enum TestGlyphState
{
    None,
    Neutral,
    Passed,
    Failed,
    Skipped,
    Running,
    Stale
}
