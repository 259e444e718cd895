using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

/// <summary>WebPage methods the runtime session serves.</summary>
internal static class WebPageMethods
{
    private const int MaximumDownloadBytes = 8 * 1024 * 1024;
    private static readonly HashSet<string> DownloadTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/png", "image/jpeg", "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
    };

    /// <summary>
    /// WebPage.DownloadBytes(content, fileName, contentType): sends owned bytes to the browser as a
    /// download. The file name must be plain; PNG, JPEG and DOCX are supported up to 8 MiB.
    /// </summary>
    public static Value DownloadBytes(VM.VM vm, WebRuntimeSession session, ReadOnlySpan<Value> args)
    {
        var bytes = MemoryBlockInterop.Copy(args[1]);
        var fileName = args[2].IsString ? args[2].AsString : "";
        var contentType = args[3].IsString ? args[3].AsString : "";
        if (fileName.Length is 0 or > 255 || fileName != Path.GetFileName(fileName)
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName.Any(char.IsControl))
            throw new RuntimeError("WebPage.DownloadBytes requires a plain file name.", SourceLocation.None, ErrorCategory.InvalidArgument);
        if (!DownloadTypes.Contains(contentType))
            throw new RuntimeError("WebPage.DownloadBytes supports PNG, JPEG and DOCX content.", SourceLocation.None, ErrorCategory.InvalidArgument);
        if (bytes.Length > MaximumDownloadBytes)
            throw new RuntimeError("WebPage.DownloadBytes content exceeds 8 MiB.", SourceLocation.None, ErrorCategory.InvalidArgument);
        session.PublishPictureDownload(fileName, contentType.ToLowerInvariant(), bytes);
        return Value.NothingValue;
    }
}
