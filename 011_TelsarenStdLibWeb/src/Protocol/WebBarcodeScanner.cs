/*
 * Barcode formats a scan may request, and the status outcomes a scan can report.
 */
namespace Telsaren.StdLib.Web.Protocol;

public enum WebBarcodeScanFormat
{
    Any,
    UpcA,
    Ean13,
    Ean8,
    Code128,
    QrCode
}

public enum WebBarcodeScanStatus
{
    Success,
    Cancelled,
    Unsupported,
    PermissionDenied,
    CameraUnavailable,
    DecoderError,
    NotConnected,
    Busy,
    TimedOut
}
