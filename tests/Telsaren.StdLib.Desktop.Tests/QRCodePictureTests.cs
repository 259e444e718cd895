using Avalonia.Headless.XUnit;

namespace Telsaren.StdLib.Desktop.Tests;

/// <summary>
/// A QR code's and a barcode's Picture made in a desktop app (through the host's Picture.FromBytes),
/// the QR code shown in an ImageViewer. The headless platform's bitmaps have no real pixels.
/// </summary>
public sealed class QRCodePictureTests
{
    [AvaloniaFact]
    public void AQRCodePictureIsShownInAnImageViewer()
    {
        var output = DesktopClassTests.RunApp("""
            Var viewer As New ImageViewer()
            viewer.Image = QRCode.ToPicture("https://telsaren.example/bill/42", 6)
            Var bars As Picture = Barcode.ToPicture("BILL42", BarcodeFormat.Code128)
            Print($"{viewer.Image IsA Picture} {viewer.Image.ScaleFactor} {bars IsA Picture}")
            """);

        Assert.Equal(["True 1 True"], output);
    }
}
