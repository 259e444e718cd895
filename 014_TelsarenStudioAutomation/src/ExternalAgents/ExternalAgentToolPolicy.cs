/*
 * Maps each external-agent tool name to its operation id, required permission, maximum duration
 * and whether it mutates state. The All table is built once, and ByTool indexes it by tool name
 * for TryGet. The Read helper gives ReadWorkspace, 30 seconds and no mutation. The Write helper
 * gives the permission passed in, 60 seconds and mutation. The remaining entries are spelled out
 * in full.
 */
using System.Collections.Immutable;

namespace Telsaren.Studio.Automation.ExternalAgents;

public sealed record ExternalAgentToolPolicyEntry(
    string ToolName,
    string OperationId,
    string Permission,
    TimeSpan MaximumDuration,
    bool MutatesState);

public static class ExternalAgentToolPolicy
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes of UTF-8.
    /// </summary>
    public const int MaximumSourceUtf8Bytes = 1024 * 1024;

    public static ImmutableArray<ExternalAgentToolPolicyEntry> All { get; } =
        ImmutableArray.Create(
            Read("telsaren_studio_get_info", "studio.get-info"),
            Read("telsaren_docs_search", "documentation.search"),
            Read("telsaren_docs_read", "documentation.read-section"),
            Read("telsaren_solution_get", "solution.get-snapshot"),
            Read("telsaren_project_get_active", "project.get-active"),
            Read("telsaren_document_get_text", "document.get-text"),
            Read("telsaren_editor_get_context", "editor.get-context"),
            Read("telsaren_diagnostics_list", "diagnostics.list"),
            new ExternalAgentToolPolicyEntry(
                "telsaren_project_compile",
                "project.compile",
                ExternalAgentPermissions.ReadWorkspace,
                TimeSpan.FromSeconds(90),
                false),
            Write("telsaren_document_apply_edits", "document.apply-edits", ExternalAgentPermissions.EditDocuments),
            Write("telsaren_document_replace_text", "document.replace-text", ExternalAgentPermissions.EditDocuments),
            Write("telsaren_source_create", "source.create", ExternalAgentPermissions.ChangeStructure),
            Write("telsaren_source_move", "source.move", ExternalAgentPermissions.ChangeStructure),
            Write("telsaren_source_rename", "source.rename", ExternalAgentPermissions.ChangeStructure),
            new ExternalAgentToolPolicyEntry(
                "telsaren_editor_open_document",
                "editor.open-document",
                ExternalAgentPermissions.ControlEditor,
                TimeSpan.FromSeconds(60),
                true),
            new ExternalAgentToolPolicyEntry(
                "telsaren_solution_save",
                "solution.save",
                ExternalAgentPermissions.SaveSolution,
                TimeSpan.FromSeconds(60),
                true));

    /// <summary>
    /// Static initializers run in textual order, so All must stay declared above this field.
    /// ToImmutableDictionary throws on duplicate keys, so a repeated tool name in All makes type
    /// initialization fail.
    /// </summary>
    private static readonly ImmutableDictionary<string, ExternalAgentToolPolicyEntry> ByTool =
        All.ToImmutableDictionary(entry => entry.ToolName, StringComparer.Ordinal);

    /// <summary>
    /// Lookup is ordinal and case-sensitive. On a miss, entry is left null despite its non-nullable
    /// type, so callers must check the return value first.
    /// </summary>
    public static bool TryGet(string toolName, out ExternalAgentToolPolicyEntry entry)
    {
        return ByTool.TryGetValue(toolName, out entry!);
    }

    private static ExternalAgentToolPolicyEntry Read(string toolName, string operationId)
    {
        return new ExternalAgentToolPolicyEntry(
            toolName,
            operationId,
            ExternalAgentPermissions.ReadWorkspace,
            TimeSpan.FromSeconds(30),
            false);
    }

    private static ExternalAgentToolPolicyEntry Write(
        string toolName,
        string operationId,
        string permission)
    {
        return new ExternalAgentToolPolicyEntry(
            toolName,
            operationId,
            permission,
            TimeSpan.FromSeconds(60),
            true);
    }
}
