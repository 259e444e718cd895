using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

/// <summary>A screenshot of the App Review draft with its 1-based place in the locale's list.</summary>
internal sealed record MobileReviewScreenshotItem(int Number, MobileStoreScreenshot Screenshot);

/// <summary>Decodes draft screenshots for display.</summary>
internal static class MobileScreenshotImages
{
    /// <summary>The screenshot as a bitmap, scaled down to <paramref name="width"/> when one is given.</summary>
    internal static Bitmap Decode(MobileStoreScreenshot screenshot, int? width = null)
    {
        using var stream = new MemoryStream(screenshot.Content, writable: false);
        return width is { } w ? Bitmap.DecodeToWidth(stream, w) : new Bitmap(stream);
    }

    /// <summary>True for the errors a bitmap decoder raises on data that is not a readable image.</summary>
    internal static bool IsDecodeError(Exception ex) =>
        ex is ArgumentException or InvalidDataException or NotSupportedException or InvalidOperationException;
}

/// <summary>A list entry of the review window: the screenshot's thumbnail, number and file name; a click opens it.</summary>
internal sealed class MobileScreenshotThumbnail : Button
{
    internal MobileScreenshotThumbnail(MobileReviewScreenshotItem item, Func<Task> open)
    {
        Control image;
        try
        {
            image = new Image { Source = MobileScreenshotImages.Decode(item.Screenshot, 96), Width = 96, MaxHeight = 160, Stretch = Stretch.Uniform };
        }
        catch (Exception ex) when (MobileScreenshotImages.IsDecodeError(ex))
        {
            image = new TextBlock { Text = "No preview", Width = 96, VerticalAlignment = VerticalAlignment.Center };
        }
        Classes.Add("mobile-review-screenshot");
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                image,
                new TextBlock { Text = $"{item.Number}. {item.Screenshot.FileName}", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }
            }
        };
        ToolTip.SetTip(this, "Preview " + item.Screenshot.FileName);
        Click += async (_, _) => await open();
    }
}

/// <summary>Shows one draft screenshot at full size. The constructor throws when the image cannot be decoded.</summary>
internal sealed class MobileScreenshotPreviewWindow : Window
{
    internal MobileScreenshotPreviewWindow(MobileStoreScreenshot screenshot)
    {
        var bitmap = MobileScreenshotImages.Decode(screenshot);
        Title = screenshot.FileName;
        Width = 560; Height = 720; MinWidth = 320; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new Image { Source = bitmap, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(12) }
        };
        Closed += (_, _) => bitmap.Dispose();
    }
}

/// <summary>Brushes the mobile setup and review windows share.</summary>
internal static class MobileSetupTheme
{
    /// <summary>The hairline between a window's header, body and footer; half-transparent grey reads in light and dark.</summary>
    internal static readonly IBrush Separator = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80));
}
