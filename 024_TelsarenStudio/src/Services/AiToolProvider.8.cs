using System.Collections.Concurrent;
using System.Text.Json;
using Markdown.Avalonia;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.Orchestration;
using Telsaren.Studio.ViewModels;
using AutomationDevice = Telsaren.Studio.Automation.Models.AutomationDevice;
using AutomationDocumentKind = Telsaren.Studio.Automation.Models.AutomationDocumentKind;
using AutomationDocumentSnapshot = Telsaren.Studio.Automation.Models.AutomationDocumentSnapshot;
using AutomationHealthIssue = Telsaren.Studio.Automation.Models.AutomationHealthIssue;
using AutomationHealthSnapshot = Telsaren.Studio.Automation.Models.AutomationHealthSnapshot;
using AutomationRuntimePreviewSnapshot = Telsaren.Studio.Automation.Models.AutomationRuntimePreviewSnapshot;
using AutomationSearchResult = Telsaren.Studio.Automation.Models.AutomationSearchResult;
using AutomationSolutionSnapshot = Telsaren.Studio.Automation.Models.AutomationSolutionSnapshot;
using AutomationSourceContainer = Telsaren.Studio.Automation.Models.AutomationSourceContainer;
using AutomationSourceContainerKind = Telsaren.Studio.Automation.Models.AutomationSourceContainerKind;
using AutomationTemplate = Telsaren.Studio.Automation.Models.AutomationTemplate;
using AutomationVideoSource = Telsaren.Studio.Automation.Models.AutomationVideoSource;
using AutomationAudioSource = Telsaren.Studio.Automation.Models.AutomationAudioSource;
using AvaloniaApplication = Avalonia.Application;

namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    private readonly partial struct SourceEditGuard : IEquatable<SourceEditGuard>
    {
        public static bool operator ==(SourceEditGuard left, SourceEditGuard right) => left.Equals(right);

        /// <summary>
        /// Combines the two fields in the same way as a compiler-generated record hash, so equal
        /// guards always produce equal hashes; a null aava contributes 0.
        /// </summary>
        public override int GetHashCode() =>
            (aava?.GetHashCode() ?? 0) * -1521134295 + aavb.GetHashCode();

        public override bool Equals(object? obj) => obj is SourceEditGuard other && Equals(other);

        /// <summary>
        /// Ordinal string comparison on aava plus exact equality on aavb; a guard with a null aava
        /// only equals another with a null aava.
        /// </summary>
        public bool Equals(SourceEditGuard other) =>
            string.Equals(aava, other.aava) && aavb == other.aavb;

        /// <summary>
        /// Lets callers write var (documentId, version) = guard; the values come from the
        /// DocumentId and Version members, not directly from the fields.
        /// </summary>
        public void Deconstruct(out string? DocumentId, out long Version)
        {
            DocumentId = this.DocumentId;
            Version = this.Version;
        }
    }

    /// <summary>
    /// Text is nullable, so a document can be read for its solution and metadata even when its
    /// contents are unavailable.
    /// </summary>
    private sealed record AutomationDocumentRead(
        AutomationSolutionSnapshot Solution,
        AutomationDocumentSnapshot Document,
        string? Text);

    private readonly record struct CreateSourceTarget(
        AutomationSourceContainer Container,
        string Description);
    /// <summary>
    /// Captures the editor state at a single moment. Version and the two compilation generations
    /// let a caller tell whether Diagnostics match Source. SelectionStart is null when nothing is
    /// selected, and SelectionLength and SelectedText then describe an empty selection.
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
