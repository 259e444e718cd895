/*
 * Defines the identifiers and descriptors for three document operations. Each descriptor is built
 * once from its identifier, a read or write string, and its parameter and result record types.
 */
namespace Telsaren.Studio.Automation.Operations;

public static class DocumentOperations
{
    public const string GetTextId = "document.get-text";

    public const string ApplyEditsId = "document.apply-edits";

    public const string ReplaceTextId = "document.replace-text";

    public static AutomationOperationDescriptor GetText { get; } = new(
        GetTextId,
        "document.read",
        typeof(DocumentGetTextParameters),
        typeof(DocumentGetTextResult));

    public static AutomationOperationDescriptor ApplyEdits { get; } = new(
        ApplyEditsId,
        "document.write",
        typeof(DocumentApplyEditsParameters),
        typeof(DocumentApplyEditsResult));

    /// <summary>
    /// ApplyEdits and ReplaceText share the "document.write" string, while GetText alone uses
    /// "document.read".
    /// </summary>
    public static AutomationOperationDescriptor ReplaceText { get; } = new(
        ReplaceTextId,
        "document.write",
        typeof(DocumentReplaceTextParameters),
        typeof(DocumentReplaceTextResult));
}
