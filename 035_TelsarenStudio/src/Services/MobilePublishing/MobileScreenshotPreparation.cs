using Telsaren.Studio.Models;
using SkiaSharp;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Makes an App Store copy of a picked screenshot: scaled to fill the selected device group's
/// size and centre-cropped, made opaque where the group allows no transparency, and re-encoded in
/// a format the group accepts. The copy is named "&lt;name&gt;.AppStore.&lt;ext&gt;"; the original file
/// is not touched. The copy is validated against the rules before it is returned.
/// </summary>
internal static class MobileScreenshotPreparation
{
    internal static MobileStoreScreenshot Prepare(MobileStoreScreenshot screenshot, IReadOnlyList<MobileStoreAssetRule> rules)
    {
        var rule = rules.SingleOrDefault(r => r.SpecId == screenshot.SpecId && r.Group == screenshot.PlacementGroup)
            ?? throw new MobilePublishingException("Apple's screenshot specification changed. Recheck and select a current device group.", false);
        using var source = SKBitmap.Decode(screenshot.Content)
            ?? throw new MobilePublishingException(screenshot.FileName + ": choose a valid PNG or JPEG screenshot.", false);
        var width = Math.Clamp(source.Width, rule.MinWidth, rule.MaxWidth);
        var height = Math.Clamp(source.Height, rule.MinHeight, rule.MaxHeight);
        var scale = Math.Max((float)width / source.Width, (float)height / source.Height);
        var drawn = SKRect.Create(source.Width * scale, source.Height * scale);
        drawn.Offset((width - drawn.Width) / 2, (height - drawn.Height) / 2);

        var alphaType = rule.AlphaAllowed ? SKAlphaType.Premul : SKAlphaType.Opaque;
        using var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, alphaType));
        using (var canvas = new SKCanvas(target))
        {
            canvas.Clear(rule.AlphaAllowed ? SKColors.Transparent : SKColors.White);
            using var image = SKImage.FromBitmap(source);
            canvas.DrawImage(image, drawn, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        var png = rule.MimeTypes.Contains("image/png", StringComparer.OrdinalIgnoreCase);
        var extension = png ? ".png" : ".jpg";
        if (!rule.Extensions.Any(e => e.TrimStart('.').Equals(extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
            extension = png ? ".png" : "." + (rule.Extensions.FirstOrDefault()?.TrimStart('.') ?? "jpg");
        using var data = target.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, png ? 100 : 95);
        var prepared = new MobileStoreScreenshot
        {
            FileName = Path.GetFileNameWithoutExtension(screenshot.FileName) + ".AppStore" + extension,
            SpecId = screenshot.SpecId,
            PlacementGroup = screenshot.PlacementGroup,
            Content = data.ToArray()
        };
        MobileReviewService.ValidateScreenshot(prepared, rules);
        return prepared;
    }
}
