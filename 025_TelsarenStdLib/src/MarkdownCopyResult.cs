namespace Telsaren.StdLib;

/// <summary>What a MarkdownViewer section's Copy action reports back: the text was copied, or not.</summary>
public enum MarkdownCopyResult
{
    Copied,
    Failed
}
