namespace Telsaren.WebCanvas.Client;

/// <summary>
/// The Graphics text settings one piece of Canvas text is laid out with. Alignments are the
/// TextAlignment ordinals: 0 left/top, 1 centre/middle, 2 right/bottom.
/// </summary>
public readonly record struct WebCanvasTextStyle(
    string FontName,
    double FontSize,
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strikethrough,
    double CharacterSpacing,
    uint Colour,
    int HorizontalAlignment,
    int VerticalAlignment);

/// <summary>
/// An encoded Canvas picture the client holds under <see cref="Handle"/>. A patch (BaseHandle set)
/// carries only the changed region at (PatchX, PatchY) over its base picture. Width and Height are
/// logical units.
/// </summary>
public sealed record WebCanvasPictureReference(
    int Handle,
    double Width,
    double Height,
    double ScaleFactor,
    string MimeType,
    string Sha256,
    byte[] Bytes,
    int? BaseHandle = null,
    string? BaseSha256 = null,
    int PatchX = 0,
    int PatchY = 0,
    string? BodySha256 = null)
{
    public bool IsPatch => BaseHandle is not null;
}

/// <summary>Laid-out text as a picture to draw at (X, Y) with the given logical size; Picture is null for empty text.</summary>
public sealed record WebCanvasTextDrawing(
    WebCanvasPictureReference Picture,
    double X,
    double Y,
    double Width,
    double Height);

/// <summary>One segment of a Canvas path, its operands in <see cref="Values"/>.</summary>
public sealed record WebCanvasPathCommand(
    WebCanvasPathCommandKind Kind,
    IReadOnlyList<double> Values,
    bool CounterClockwise = false);
