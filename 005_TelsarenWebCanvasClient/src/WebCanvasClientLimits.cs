/*
 * Holds fixed upper bounds for images, pages, canvases, frame contents, text, paths, gradients,
 * state depth, tracked objects, pending output, instruction counts, coordinates, canvas size and
 * pen size, all as compile-time constants.
 */
namespace Telsaren.WebCanvas.Client;

public static class WebCanvasClientLimits
{
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes, or 4 MiB.
    /// </summary>
    public const int MaximumImageBytes = 4 * 1024 * 1024;
    public const int MaximumEntryPointBytes = 128;
    public const int MaximumPages = 128;
    public const int MaximumCanvasesPerPage = 128;
    /// <summary>
    /// Frame and picture-resource limits are each 8 MiB, twice the image limit.
    /// </summary>
    public const int MaximumFrameBytes = 8 * 1024 * 1024;
    public const int MaximumPictureResourceBytes = 8 * 1024 * 1024;
    public const int MaximumFramePictureResources = 4096;
    public const int MaximumFrameCommands = 50_000;
    public const int MaximumFrameOperands = 500_000;
    public const int MaximumFrameStrings = 8_192;
    /// <summary>
    /// 64 * 1024 - 1 is 65,535, the largest value an unsigned 16-bit count can hold.
    /// </summary>
    public const int MaximumTextBytes = 64 * 1024 - 1;
    public const int MaximumFrameTextBytes = 1024 * 1024;
    public const int MaximumPolygonPoints = 50_000;
    public const int MaximumPathCommands = 100_000;
    public const int MaximumPathCommandsPerFrame = 500_000;
    public const int MaximumGradientStops = 256;
    public const int MaximumStateDepth = 64;
    public const int MaximumLineDashValues = 16;
    public const int MaximumTrackedObjects = 250_000;
    public const int MaximumPendingOutputBytes = 64 * 1024;
    public const int MaximumPendingOutputChunks = 1024;
    /// <summary>
    /// Instruction limits are long, unlike the int limits above.
    /// </summary>
    public const long ImageLoadInstructionLimit = 10_000_000;
    public const long CallbackInstructionLimit = 3_000_000;
    public const double MaximumCoordinateMagnitude = 1_000_000;
    public const double MaximumCanvasDimension = 8192;
    public const double MaximumPenSize = 1024;
}
