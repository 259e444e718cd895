/*
 * Holds the settings and callbacks a Markdown render reads: style, text wrapping, fonts, local and
 * remote image loaders, link activation and a download size limit. BeginImageRender cancels and
 * disposes the current token source, installs a fresh one and increments a version counter, so
 * image work started earlier sees a cancelled token and can compare a version it captured with
 * ImageRenderVersion.
 */
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telsaren.MarkdownCore;

namespace Telsaren.Runtime.UI;

internal sealed class MarkdownRenderState
{
    private long _imageRenderVersion;

    public MarkdownRenderState(StackPanel documentPanel)
    {
        DocumentPanel = documentPanel;
        Style = MarkdownViewerDefaults.LightDefaults;
        WrapText = true;
        ContentFontWeight = FontWeight.Normal;
        ResolveFontFamily = static name => new FontFamily(name);
        RemoteImageLoader = MarkdigAvaloniaRenderer.DownloadRemoteImageAsync;
        ImageLoadCancellation = new CancellationTokenSource();
    }

    public StackPanel DocumentPanel { get; }
    public MarkdownStyleOptions Style { get; set; }
    public bool AllowRawHtml { get; set; }
    public bool WrapText { get; set; }
    public FontFamily ContentFontFamily { get; set; }
    public FontWeight ContentFontWeight { get; set; }
    public Func<string, FontFamily> ResolveFontFamily { get; init; }
    public Func<string, Bitmap> LoadLocalImage { get; init; }
    public Action<string> ActivateLink { get; init; }
    public int MaximumImageDownloadSize { get; set; }
    public Func<Uri, int, CancellationToken, Task<byte[]>> RemoteImageLoader { get; set; }
    public CancellationTokenSource ImageLoadCancellation { get; private set; }
    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Increment in BeginImageRender so a reader on
    /// another thread sees the latest count.
    /// </summary>
    public long ImageRenderVersion => Volatile.Read(in _imageRenderVersion);

    public void BeginImageRender()
    {
        ImageLoadCancellation.Cancel();
        ImageLoadCancellation.Dispose();
        ImageLoadCancellation = new CancellationTokenSource();
        Interlocked.Increment(ref _imageRenderVersion);
    }
}
