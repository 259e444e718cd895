namespace Telsaren.Studio.ViewModels;

/// <summary>
/// A single member's raw source text snippet and metadata, held in the clipboard.
/// </summary>
internal sealed record MemberClipboardEntry(string DeclarationText, bool IsEventHandler, bool IsSignatureOnly);
