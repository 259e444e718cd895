/*
 * Size caps for the web MarkdownViewer: source characters, encoded document bytes (8 MiB), node
 * count, nesting depth, chunk size and queued commands.
 */
namespace Telsaren.StdLib.Web.Controls;

public static class MarkdownViewerWebLimits
{
    public const int MaximumSourceCharacters = 1_048_576;
    public const int MaximumEncodedDocumentBytes = 8 * 1_048_576;
    public const int MaximumNodes = 100_000;
    public const int MaximumDepth = 128;
    public const int DocumentChunkBytes = 32 * 1_024;
    public const int MaximumQueuedCommands = 64;
}
