/*
 * Turns script text into a QR code image. Png asks ZXing for the module matrix at level M, with a
 * four-module margin and UTF-8 text, and EncodePng then draws that matrix as a greyscale PNG, with
 * WriteChunk and Crc32 framing each chunk. The four registered shared methods differ in only two
 * ways. The scale comes either from the default of 10 or from the script through Scale, and the
 * bytes are either wrapped as a MemoryBlock or handed to the host's Picture class. Every argument
 * failure is raised through Invalid as an InvalidArgument RuntimeError.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Telsaren.Compiler;
using Telsaren.VM;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for QRCode: text encoded as a black-on-white QR code (ZXing.Net) with error
/// correction level M and a four-module quiet zone, as PNG bytes or as a Picture made from them
/// by the host's Picture.FromBytes.
/// </summary>
internal static class QRCodeMethods
{
    private const string Type = "QRCode";
    private const int DefaultPixelsPerModule = 10;

    /// <summary>Images above this many pixels on either side are refused.</summary>
    internal const int MaximumImageSide = 16384;

    /// <summary>
    /// The public entry wraps the VM in a VmNativeRegistry, so the same registrations can also run
    /// against any other IExecutionNativeRegistry.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // Each name is registered twice, by argument count. The one-argument forms use
        // DefaultPixelsPerModule; the two-argument forms check the script's value with Scale
        // before any encoding starts.
        registry.RegisterNativeSharedMethod(Type, "ToMemoryBlock", 1, (e, args) => Block(e, Png(args[0].AsString, DefaultPixelsPerModule)));
        registry.RegisterNativeSharedMethod(Type, "ToMemoryBlock", 2, (e, args) => Block(e, Png(args[0].AsString, Scale(args[1]))));
        registry.RegisterNativeSharedMethod(Type, "ToPicture", 1, (e, args) => ToPicture(e, Png(args[0].AsString, DefaultPixelsPerModule)));
        registry.RegisterNativeSharedMethod(Type, "ToPicture", 2, (e, args) => ToPicture(e, Png(args[0].AsString, Scale(args[1]))));
    }

    private static byte[] Png(string text, int pixelsPerModule)
    {
        // Empty text is refused here, before ZXing is called.
        if (text.Length == 0)
            throw Invalid("QR code text must not be empty.");
        BitMatrix matrix;
        try
        {
            // A width and height of zero give ZXing's smallest rendering, one matrix cell per
            // module including the margin, so all scaling is left to EncodePng. A version 1 code,
            // for example, gives 21 + 2 × 4 = 29 cells per side.
            matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0, new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M,
                [EncodeHintType.MARGIN] = 4,
                [EncodeHintType.CHARACTER_SET] = "UTF-8",
            });
        }
        catch (WriterException exception)
        {
            // ZXing's WriterException is turned into an InvalidArgument error, with ZXing's
            // message appended.
            throw Invalid("The text does not fit in a QR code: " + exception.Message);
        }

        return EncodePng(matrix, pixelsPerModule, pixelsPerModule);
    }

    internal static int Scale(Value value)
    {
        var scale = value.AsInt;
        // This bounds only one module's size; EncodePng checks the whole image. So 565 is accepted
        // here, but 29 modules × 565 = 16385 pixels is refused there. Zero and negative values
        // fail here.
        return scale is > 0 and <= MaximumImageSide
            ? (int)scale
            : throw Invalid("pixelsPerModule must be positive and not excessive.");
    }

    internal static Value Block(ITelsarenExecution execution, byte[] png) => MemoryBlockMethods.CreateInstance(execution, png, false, false);

    /// <summary>
    /// The host's Picture.FromBytes of the PNG, called as the shared native it is; a command-line
    /// host has no Picture class, so there the call raises, as New Picture does.
    /// </summary>
    internal static Value ToPicture(ITelsarenExecution execution, byte[] png)
    {
        // Picture is looked up at call time, so this works only in hosts that define that class.
        // If Picture has no one-argument FromBytes, First throws.
        var picture = execution.FindRuntimeClass("Picture")
            ?? throw new RuntimeError("This application has no Picture class; ToMemoryBlock gives the image as PNG bytes.", SourceLocation.None);
        var fromBytes = execution.GetRuntimeNativeSharedMethods(picture)
            .First(method => method.RuntimeName.Equals("FromBytes/1", StringComparison.OrdinalIgnoreCase));
        // The PNG is wrapped as the same MemoryBlock that ToMemoryBlock returns. Nothing is passed
        // as the receiver because FromBytes is a shared method.
        return execution.InvokeMetadataMethodOwned(fromBytes, Value.NothingValue, [Block(execution, png)]);
    }

    /// <summary>
    /// An 8-bit greyscale PNG of the matrix: each module becomes a moduleWidth x moduleHeight
    /// block, set modules black.
    /// </summary>
    internal static byte[] EncodePng(BitMatrix matrix, int moduleWidth, int moduleHeight)
    {
        // The products are taken as long, so the size check sees the true size before any cast to
        // int.
        var width = (long)matrix.Width * moduleWidth;
        var height = (long)matrix.Height * moduleHeight;
        if (width > MaximumImageSide || height > MaximumImageSide)
            throw Invalid("The image would be too large.");

        // Each PNG row starts with a filter-type byte, hence width + 1 bytes per row; filter 0
        // stores the pixels unchanged. At 290 × 290 pixels the buffer is 291 × 290 = 84390 bytes.
        var raw = new byte[(width + 1) * height];
        for (var y = 0; y < height; y++)
        {
            var row = y * (width + 1);
            raw[row] = 0;
            for (var x = 0; x < width; x++)
                raw[row + 1 + x] = matrix[(int)(x / moduleWidth), (int)(y / moduleHeight)] ? (byte)0 : (byte)255;
        }

        using var output = new MemoryStream();
        // The fixed eight-byte PNG signature.
        output.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, (int)width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), (int)height);
        // Bit depth 8 and colour type 0 (greyscale). The last three header bytes stay zero:
        // default compression, default filtering, no interlacing.
        header[8] = 8;
        header[9] = 0;
        WriteChunk(output, "IHDR", header);
        using (var compressed = new MemoryStream())
        {
            // The zlib stream must be disposed before ToArray so that its final block and checksum
            // are written. leaveOpen keeps compressed readable after that.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(raw);
            WriteChunk(output, "IDAT", compressed.ToArray());
        }

        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        // A chunk is a big-endian data length, a four-character ASCII type, the data and a CRC.
        // The length counts only the data; the CRC covers the type and the data.
        var buffer = new byte[8 + data.Length + 4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        for (var i = 0; i < 4; i++)
            buffer[4 + i] = (byte)type[i];
        data.CopyTo(buffer, 8);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8 + data.Length), Crc32(buffer.AsSpan(4, 4 + data.Length)));
        output.Write(buffer);
    }

    /// <summary>
    /// A byte-indexed lookup table for the reflected CRC-32 that PNG chunks use, built once per
    /// process.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        // Starting from all ones and inverting the result are both part of that CRC definition;
        // without them, PNG readers reject the chunk checksums.
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    internal static RuntimeError Invalid(string message) => new(message, SourceLocation.None, ErrorCategory.InvalidArgument);
}
