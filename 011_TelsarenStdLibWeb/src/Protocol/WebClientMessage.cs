/*
 * Declares client message records that share one abstract base, WebClientMessage, so a consumer
 * can switch on the concrete type. They carry a handshake (version and bounds), a 128-bit
 * capability mask, stereo audio sample blocks, monitor size and visibility, and input or clipboard
 * events. Only the audio request adds validation; the rest are positional records with
 * compiler-generated value equality.
 */
using System.Buffers.Binary;

namespace Telsaren.StdLib.Web.Protocol;

public abstract record WebClientMessage;

internal sealed record WebClientHello(
    WebCanvasProtocol.ProtocolVersion SupportedVersion,
    WebCanvasProtocol.ProtocolBounds ClientBounds) : WebClientMessage;

/// <summary>
/// UInt128 gives room for 128 independent flag bits in one value.
/// </summary>
internal sealed record WebClientCapabilities(UInt128 SupportedDaisyBits) : WebClientMessage;

internal sealed record WebAudioOutputRequest : WebClientMessage
{
    public WebAudioOutputRequest(
        long ActivationId,
        long Revision,
        bool Started,
        ReadOnlyMemory<double> LeftSamples,
        ReadOnlyMemory<double> RightSamples)
    {
        // Both channels must hold the same sample count: 512 left with 511 right throws. The check
        // lives only in this constructor, so a with-expression that sets these init properties
        // skips it.
        if (LeftSamples.Length != RightSamples.Length)
        {
            throw new ArgumentException("Left and right audio channels must have the same number of samples.");
        }

        this.ActivationId = ActivationId;
        this.Revision = Revision;
        this.Started = Started;
        this.LeftSamples = LeftSamples;
        this.RightSamples = RightSamples;
    }

    public long ActivationId { get; init; }
    public long Revision { get; init; }
    public bool Started { get; init; }
    public ReadOnlyMemory<double> LeftSamples { get; init; }
    public ReadOnlyMemory<double> RightSamples { get; init; }
}

internal sealed record WebMonitorSizeRequest(
    long ActivationId,
    long Revision,
    int Width,
    int Height,
    int PhysicalWidth,
    int PhysicalHeight,
    double DevicePixelRatio,
    bool Visible) : WebClientMessage;

/// <summary>
/// The trailing parameters have defaults, so positional callers can stop after
/// HandledByDesktopHostVt.
/// </summary>
internal sealed record WebEvent(
    Guid EventId,
    WebCanvasProtocol.WebEventKind Kind,
    int? Width,
    int? Height,
    string? Text,
    string? Key,
    string? ControlKey,
    int? X,
    int? Y,
    int? Button,
    int? Buttons,
    bool HandledByDesktopHostVt,
    double FontSizeDp = 0,
    double LineWidthDp = 0,
    int ColumnStart = 0,
    int ColumnEnd = 0,
    string? ClipboardText = null,
    WebCanvasProtocol.WebKeyboardModifiers KeyboardModifiers = WebCanvasProtocol.WebKeyboardModifiers.None) : WebClientMessage;
