/*
 * Defines the immutable records that AiToolProvider's other parts use to carry data: a document
 * read together with its solution, a target container for new source, a captured IDE script tab
 * state, and an editor target snapshot. They add no members beyond their positional properties.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Markdown.Avalonia;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.Orchestration;
using Telsaren.Studio.ViewModels;
using AutomationDocumentSnapshot = Telsaren.Studio.Automation.Models.AutomationDocumentSnapshot;
using AutomationSolutionSnapshot = Telsaren.Studio.Automation.Models.AutomationSolutionSnapshot;
using AutomationSourceContainer = Telsaren.Studio.Automation.Models.AutomationSourceContainer;
using AvaloniaApplication = Avalonia.Application;

namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    /// <summary>
    /// Solution and Document are non-nullable, but Text is nullable, so code reading Text must
    /// handle null.
    /// </summary>
    private sealed record AutomationDocumentRead(
        AutomationSolutionSnapshot Solution,
        AutomationDocumentSnapshot Document,
        string? Text);

    /// <summary>
    /// As a readonly record struct, it is copied by value and compared field by field.
    /// </summary>
    private readonly record struct CreateSourceTarget(
        AutomationSourceContainer Container,
        string Description);
    /// <summary>
    /// Holds a script tab's state in one value, including source, caret, selection and diagnostics.
    /// SelectionStart is nullable while SelectionLength is not.
    /// </summary>
    private sealed record ActiveIdeScriptSnapshot(
        IdeScriptTabViewModel Tab,
        string ScriptId,
        long Version,
        long RequestedCompilationGeneration,
        long PublishedCompilationGeneration,
        string DisplayName,
        bool IsSaved,
        bool IsDirty,
        bool IsRunning,
        string Source,
        int CaretOffset,
        int CursorLine,
        int CursorColumn,
        string CurrentLineText,
        int? SelectionStart,
        int SelectionLength,
        string SelectedText,
        string WordAtCursor,
        IReadOnlyList<CompilationError> Diagnostics);

    internal sealed partial record EditorTargetSnapshot(
        ChatActiveDocumentKind Kind,
        string? IdeScriptId,
        string? ContextJson,
        object? Tab,
        string Signature,
        string ProfileSignature);
}
