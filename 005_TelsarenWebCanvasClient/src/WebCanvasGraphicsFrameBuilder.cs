/*
 * Records a Canvas frame's drawing calls into one byte array and checks such arrays on receipt.
 * Begin starts a frame, the drawing methods append an opcode byte and operands through one shared
 * BinaryWriter over a MemoryStream, and Complete assembles the header, the text table and the
 * commands and resets the builder for the next frame. Text is interned into a table so each
 * command carries only a uint16 index. Mark and Rewind let a caller drop commands recorded after a
 * point, and BeginCellClip and EndCellClip keep a depth count that must return to zero before
 * Complete.
 */
using System.Buffers.Binary;
using System.Text;

namespace Telsaren.WebCanvas.Client;

/// <summary>One colour stop of a gradient: its offset from 0 to 1 and its ARGB colour.</summary>
public readonly record struct WebCanvasGradientStop(float Offset, uint Colour);

/// <summary>The header of a verified Canvas frame.</summary>
public readonly record struct WebCanvasGraphicsFrameInfo(float Width, float Height, float ScaleFactor, int CommandCount);

/// <summary>
/// Records one Canvas frame's Graphics calls as a binary command stream. Layout: "TWCF", a format
/// byte, the frame's total length (int32), width, height and scale factor (float32), the command
/// count and the command bytes' length (int32), a text table (uint16 count, then uint16 byte length
/// and UTF-8 bytes per entry), then the commands: an opcode byte
/// (<see cref="WebCanvasGraphicsOpcode"/>) and its operands, little-endian: coordinates float32,
/// colours uint32 ARGB, flags and small enumerations one byte, text as a uint16 index into the table.
/// </summary>
public sealed class WebCanvasGraphicsFrameBuilder
{
    /// <summary>
    /// Magic 4, format byte 1, total length 4, three floats 12, command count 4 and command byte
    /// length 4 give 29 bytes; the text table starts at offset 29.
    /// </summary>
    private const int HeaderLength = 4 + 1 + 4 + 4 * 3 + 4 + 4;
    private const byte FormatVersion = 1;
    /// <summary>
    /// Both limits apply while recording in Op and again to headers read by Verify.
    /// </summary>
    private const int MaximumCommands = 1_000_000;
    private const int MaximumCommandBytes = 16 * 1024 * 1024;
    private static ReadOnlySpan<byte> Magic => "TWCF"u8;
    private readonly MemoryStream _commands = new();
    private readonly BinaryWriter _writer;
    private readonly List<string> _texts = [];
    /// <summary>
    /// Ordinal comparison interns strings by exact characters, so texts differing only in case get
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, ushort> _textIndexes = new(StringComparer.Ordinal);
    private float _width;
    private float _height;
    private float _scaleFactor;
    private int _commandCount;
    /// <summary>
    /// Counts open cell clips so Complete, Mark and Rewind can keep cell clips balanced.
    /// </summary>
    private int _cellClipDepth;

    /// <summary>
    /// leaveOpen keeps the writer from disposing the MemoryStream, which the builder reuses for
    /// every frame.
    /// </summary>
    public WebCanvasGraphicsFrameBuilder() => _writer = new BinaryWriter(_commands, Encoding.UTF8, leaveOpen: true);

    /// <summary>True between <see cref="Begin"/> and <see cref="Complete"/> or <see cref="Abort"/>.</summary>
    public bool IsActive { get; private set; }

    public void Begin(double width, double height, double scaleFactor)
    {
        // A frame must be completed or aborted before another Begin.
        if (IsActive) throw new InvalidOperationException("A Canvas frame is already being recorded.");
        // The negated comparisons also reject NaN, since every comparison with NaN is false; a
        // scale of zero or below is rejected.
        if (!(width >= 0) || !(height >= 0) || !(scaleFactor > 0) || double.IsInfinity(width) || double.IsInfinity(height))
            throw new ArgumentOutOfRangeException(nameof(width), "The Canvas frame size is invalid.");
        // Reset clears anything left from an earlier frame before the new size is stored.
        Reset();
        (_width, _height, _scaleFactor) = ((float)width, (float)height, (float)scaleFactor);
        IsActive = true;
    }

    public byte[] Complete()
    {
        EnsureActive();
        // Every BeginCellClip needs its EndCellClip first, otherwise its SaveState would never be
        // restored.
        if (_cellClipDepth != 0) throw new InvalidOperationException("A ListBox cell clip was left open.");
        // The writer is flushed so the stream's length includes every written operand before it is
        // measured.
        _writer.Flush();
        var textBytes = _texts.Select(Encoding.UTF8.GetBytes).ToArray();
        // For one text of 2 UTF-8 bytes and 10 command bytes, the length is 29 + 2 + (2 + 2) + 10
        // = 45.
        var length = HeaderLength + 2 + textBytes.Sum(bytes => 2 + bytes.Length) + (int)_commands.Length;
        var frame = new byte[length];
        var span = frame.AsSpan();
        Magic.CopyTo(span);
        span[4] = FormatVersion;
        // The header fields go at fixed offsets 5, 9, 13, 17, 21 and 25, matching the reads in
        // Verify.
        BinaryPrimitives.WriteInt32LittleEndian(span[5..], length);
        BinaryPrimitives.WriteSingleLittleEndian(span[9..], _width);
        BinaryPrimitives.WriteSingleLittleEndian(span[13..], _height);
        BinaryPrimitives.WriteSingleLittleEndian(span[17..], _scaleFactor);
        BinaryPrimitives.WriteInt32LittleEndian(span[21..], _commandCount);
        BinaryPrimitives.WriteInt32LittleEndian(span[25..], (int)_commands.Length);
        var offset = HeaderLength;
        // Each entry's byte length fits in a uint16 because TextIndex refused longer texts.
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)textBytes.Length);
        offset += 2;
        foreach (var bytes in textBytes)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)bytes.Length);
            bytes.CopyTo(span[(offset + 2)..]);
            offset += 2 + bytes.Length;
        }
        // GetBuffer avoids a copy, and only the first Length bytes are taken because the buffer
        // can be larger than the written data.
        _commands.GetBuffer().AsSpan(0, (int)_commands.Length).CopyTo(span[offset..]);
        // Resetting leaves the builder inactive and empty, so the returned array is the only copy
        // of the frame.
        Reset();
        return frame;
    }

    /// <summary>
    /// Aborting drops everything recorded and leaves the builder inactive; it doesn't throw when no
    /// frame is active.
    /// </summary>
    public void Abort() => Reset();

    /// <summary>A point to <see cref="Rewind"/> to, dropping everything recorded after it.</summary>
    public (long Position, int CommandCount, int TextCount, int CellClipDepth) Mark()
    {
        // The mark holds the byte position, command count, text count and clip depth, which
        // together are everything Rewind must restore.
        EnsureActive();
        _writer.Flush();
        return (_commands.Length, _commandCount, _texts.Count, _cellClipDepth);
    }

    public void Rewind((long Position, int CommandCount, int TextCount, int CellClipDepth) mark)
    {
        EnsureActive();
        _writer.Flush();
        // Truncating and then setting Position makes the next command start exactly at the mark.
        _commands.SetLength(mark.Position);
        _commands.Position = mark.Position;
        _commandCount = mark.CommandCount;
        // Texts are removed from the end backwards, so the remaining entries keep indexes equal to
        // their list positions and match the dictionary; texts interned before the mark stay
        // available.
        for (var index = _texts.Count - 1; index >= mark.TextCount; index--)
        {
            _textIndexes.Remove(_texts[index]);
            _texts.RemoveAt(index);
        }
        _cellClipDepth = mark.CellClipDepth;
    }

    /// <summary>Checks a frame's header and text table, and returns its header.</summary>
    public static WebCanvasGraphicsFrameInfo Verify(ReadOnlySpan<byte> frame)
    {
        // At least 31 bytes are needed: the 29-byte header plus the text count.
        if (frame.Length < HeaderLength + 2 || !frame[..4].SequenceEqual(Magic) || frame[4] != FormatVersion)
            throw new InvalidDataException("The Canvas frame header is invalid.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(frame[5..]);
        var width = BinaryPrimitives.ReadSingleLittleEndian(frame[9..]);
        var height = BinaryPrimitives.ReadSingleLittleEndian(frame[13..]);
        var scale = BinaryPrimitives.ReadSingleLittleEndian(frame[17..]);
        var commandCount = BinaryPrimitives.ReadInt32LittleEndian(frame[21..]);
        var commandBytes = BinaryPrimitives.ReadInt32LittleEndian(frame[25..]);
        // The stored length must equal the actual span length; NaN and infinite sizes, a scale of
        // zero or below, and counts outside the limits are rejected.
        if (length != frame.Length || !(width >= 0) || !(height >= 0) || !(scale > 0)
            || float.IsInfinity(width) || float.IsInfinity(height) || float.IsInfinity(scale)
            || commandCount is < 0 or > MaximumCommands || commandBytes is < 0 or > MaximumCommandBytes)
            throw new InvalidDataException("The Canvas frame header is invalid.");
        var offset = HeaderLength;
        var textCount = BinaryPrimitives.ReadUInt16LittleEndian(frame[offset..]);
        offset += 2;
        // Each entry needs its two length bytes inside the frame; an entry whose text runs past
        // the end is caught by the next iteration or by the final length check.
        for (var index = 0; index < textCount; index++)
        {
            if (offset + 2 > frame.Length) throw new InvalidDataException("The Canvas frame text table is truncated.");
            offset += 2 + BinaryPrimitives.ReadUInt16LittleEndian(frame[offset..]);
        }
        // The commands must fill exactly the bytes left after the text table; they aren't decoded,
        // so opcodes and operands go unchecked here.
        if (offset + commandBytes != frame.Length)
            throw new InvalidDataException("The Canvas frame length does not match its contents.");
        return new WebCanvasGraphicsFrameInfo(width, height, scale, commandCount);
    }

    /// <summary>Clips to one ListBox cell and moves the origin to its top left; <see cref="EndCellClip"/> undoes both.</summary>
    public void BeginCellClip(double x, double y, double width, double height, double clipLeft = 0, double clipTop = 0)
    {
        // Saving first lets EndCellClip's RestoreState undo both the clip and the translation at
        // once.
        SaveState();
        // The clip uses the caller's coordinates, inset by clipLeft and clipTop and clamped at
        // zero size. For x=10, y=20, width=100, height=30 and clipLeft=4, it clips to (14, 20, 96,
        // 30) and then moves the origin to (10, 20).
        Clip(x + clipLeft, y + clipTop, Math.Max(0, width - clipLeft), Math.Max(0, height - clipTop));
        Translate(x, y);
        _cellClipDepth++;
    }

    public void EndCellClip()
    {
        // Closing without an open cell clip throws before anything is written.
        if (_cellClipDepth == 0) throw new InvalidOperationException("No ListBox cell clip is open.");
        _cellClipDepth--;
        RestoreState();
    }

    public void SetDrawingColour(uint colour) => Op(WebCanvasGraphicsOpcode.SetDrawingColour).Write(colour);
    public void SetPenSize(double size) => Op(WebCanvasGraphicsOpcode.SetPenSize).Write((float)size);
    public void SetOpacity(double opacity) => Op(WebCanvasGraphicsOpcode.SetOpacity).Write((float)opacity);
    /// <summary>
    /// BinaryWriter writes a bool as one byte.
    /// </summary>
    public void SetAntiAlias(bool antiAlias) => Op(WebCanvasGraphicsOpcode.SetAntiAlias).Write(antiAlias);
    /// <summary>
    /// Caps, joins and alignments are narrowed to one byte each.
    /// </summary>
    public void SetLineCap(long cap) => Op(WebCanvasGraphicsOpcode.SetLineCap).Write((byte)cap);
    public void SetLineJoin(long join) => Op(WebCanvasGraphicsOpcode.SetLineJoin).Write((byte)join);
    /// <summary>
    /// The font name is interned, and the command carries only its uint16 table index.
    /// </summary>
    public void SetFontName(string name) => Op(WebCanvasGraphicsOpcode.SetFontName).Write(TextIndex(name));
    public void SetFontSize(double size) => Op(WebCanvasGraphicsOpcode.SetFontSize).Write((float)size);
    public void SetBold(bool bold) => Op(WebCanvasGraphicsOpcode.SetBold).Write(bold);
    public void SetItalic(bool italic) => Op(WebCanvasGraphicsOpcode.SetItalic).Write(italic);
    public void SetTextAlignment(long alignment) => Op(WebCanvasGraphicsOpcode.SetTextAlignment).Write((byte)alignment);
    public void SetVerticalTextAlignment(long alignment) => Op(WebCanvasGraphicsOpcode.SetVerticalTextAlignment).Write((byte)alignment);
    public void SetShadowColour(uint colour) => Op(WebCanvasGraphicsOpcode.SetShadowColour).Write(colour);
    public void SetShadowBlur(double blur) => Op(WebCanvasGraphicsOpcode.SetShadowBlur).Write((float)blur);
    public void SetLineDashOffset(double offset) => Op(WebCanvasGraphicsOpcode.SetLineDashOffset).Write((float)offset);

    public void SetShadowOffset(double x, double y) => Floats(WebCanvasGraphicsOpcode.SetShadowOffset, x, y);

    public void SetLineDash(IReadOnlyList<double> dash)
    {
        var writer = Op(WebCanvasGraphicsOpcode.SetLineDash);
        // The dash count is written as one byte, followed by each length as a float32.
        writer.Write((byte)dash.Count);
        foreach (var value in dash) writer.Write((float)value);
    }

    public void Clear(uint colour) => Op(WebCanvasGraphicsOpcode.Clear).Write(colour);
    public void SaveState() => Op(WebCanvasGraphicsOpcode.SaveState);
    public void RestoreState() => Op(WebCanvasGraphicsOpcode.RestoreState);
    public void Translate(double x, double y) => Floats(WebCanvasGraphicsOpcode.Translate, x, y);
    public void Rotate(double radians) => Floats(WebCanvasGraphicsOpcode.Rotate, radians);
    public void Scale(double x, double y) => Floats(WebCanvasGraphicsOpcode.Scale, x, y);
    public void Clip(double x, double y, double width, double height) => Floats(WebCanvasGraphicsOpcode.ClipRectangle, x, y, width, height);
    public void ClearRectangle(double x, double y, double width, double height) => Floats(WebCanvasGraphicsOpcode.ClearRectangle, x, y, width, height);
    public void Line(double x1, double y1, double x2, double y2) => Floats(WebCanvasGraphicsOpcode.DrawLine, x1, y1, x2, y2);
    public void Rectangle(WebCanvasGraphicsOpcode opcode, double x, double y, double width, double height) => Floats(opcode, x, y, width, height);
    public void RoundRectangle(WebCanvasGraphicsOpcode opcode, double x, double y, double width, double height, double radius) => Floats(opcode, x, y, width, height, radius);
    public void Circle(WebCanvasGraphicsOpcode opcode, double x, double y, double radius) => Floats(opcode, x, y, radius);
    public void Arc(WebCanvasGraphicsOpcode opcode, double x, double y, double radius, double start, double sweep) => Floats(opcode, x, y, radius, start, sweep);

    public void Polygon(WebCanvasGraphicsOpcode opcode, IReadOnlyList<double> points)
    {
        var writer = Op(opcode);
        // The count is the number of x,y pairs, so 6 values give 3; the checked cast throws
        // OverflowException above 65535 pairs.
        writer.Write(checked((ushort)(points.Count / 2)));
        foreach (var value in points) writer.Write((float)value);
    }

    /// <summary>
    /// The command holds the text's table index followed by the x and y float32s.
    /// </summary>
    public void Text(string text, double x, double y) => Op(WebCanvasGraphicsOpcode.DrawText).WriteText(this, text, x, y);

    public void Text(string text, double x, double y, double width, double height)
    {
        var writer = Op(WebCanvasGraphicsOpcode.DrawTextInRectangle);
        writer.WriteText(this, text, x, y);
        writer.Write((float)width);
        writer.Write((float)height);
    }

    /// <summary>
    /// The handle is written as a uint16 and the checked cast throws for negative or larger
    /// handles.
    /// </summary>
    public void Asset(int handle, double x, double y) => Op(WebCanvasGraphicsOpcode.DrawAsset).WriteHandle(handle, x, y);

    public void Asset(int handle, double x, double y, double width, double height)
    {
        var writer = Op(WebCanvasGraphicsOpcode.DrawAssetInRectangle);
        writer.WriteHandle(handle, x, y);
        writer.Write((float)width);
        writer.Write((float)height);
    }

    /// <summary>
    /// Draws the part (source rectangle, in the picture's logical size; all of it by default) of
    /// the picture the client holds under <paramref name="handle"/> into the destination rectangle.
    /// </summary>
    public void Picture(int handle, double naturalWidth, double naturalHeight,
        double x, double y, double width, double height,
        double sourceX = 0, double sourceY = 0, double? sourceWidth = null, double? sourceHeight = null)
    {
        var writer = Op(WebCanvasGraphicsOpcode.DrawPicture);
        writer.Write(checked((ushort)handle));
        writer.Write((float)naturalWidth);
        writer.Write((float)naturalHeight);
        // A missing source width or height defaults to the natural size, so by default the whole
        // picture is drawn.
        foreach (var value in new[] { x, y, width, height, sourceX, sourceY, sourceWidth ?? naturalWidth, sourceHeight ?? naturalHeight })
            writer.Write((float)value);
    }

    public void LinearGradient(double x, double y, double width, double height, uint startColour, uint endColour, double angle)
    {
        // The rectangle goes through Floats, so it must be finite; the colours and angle follow
        // unchecked.
        var writer = Floats(WebCanvasGraphicsOpcode.FillLinearGradient, x, y, width, height);
        writer.Write(startColour);
        writer.Write(endColour);
        writer.Write((float)angle);
    }

    public void RadialGradient(double x, double y, double radius, uint innerColour, uint outerColour)
    {
        var writer = Floats(WebCanvasGraphicsOpcode.FillRadialGradient, x, y, radius);
        writer.Write(innerColour);
        writer.Write(outerColour);
    }

    /// <summary>
    /// Returns the existing index for a text already interned. A new text gets the next index; the
    /// table allows at most 65535 entries and 65535 UTF-8 bytes per entry, matching its uint16
    /// fields.
    /// </summary>
    internal ushort TextIndex(string text)
    {
        if (_textIndexes.TryGetValue(text, out var index)) return index;
        if (_texts.Count == ushort.MaxValue || Encoding.UTF8.GetByteCount(text) > ushort.MaxValue)
            throw new InvalidOperationException("The Canvas frame holds too much text.");
        index = (ushort)_texts.Count;
        _texts.Add(text);
        _textIndexes.Add(text, index);
        return index;
    }

    /// <summary>
    /// Every value must be finite; the opcode has already been written when a non-finite value
    /// throws.
    /// </summary>
    private BinaryWriter Floats(WebCanvasGraphicsOpcode opcode, params ReadOnlySpan<double> values)
    {
        var writer = Op(opcode);
        foreach (var value in values)
        {
            if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(values), "Canvas coordinates must be finite numbers.");
            writer.Write((float)value);
        }
        return writer;
    }

    private BinaryWriter Op(WebCanvasGraphicsOpcode opcode)
    {
        EnsureActive();
        // The limits are checked before the opcode is written, so a refused command adds nothing.
        if (_commandCount >= MaximumCommands || _commands.Length >= MaximumCommandBytes)
            throw new InvalidOperationException("The Canvas frame has too many drawing commands.");
        _commandCount++;
        _writer.Write((byte)opcode);
        return _writer;
    }

    private void EnsureActive()
    {
        if (!IsActive) throw new InvalidOperationException("No Canvas frame is being recorded.");
    }

    /// <summary>
    /// Clears the stream, text table, counters and clip depth and marks the builder inactive; the
    /// width, height and scale fields are left to the next Begin.
    /// </summary>
    private void Reset()
    {
        _writer.Flush();
        _commands.SetLength(0);
        _texts.Clear();
        _textIndexes.Clear();
        _commandCount = 0;
        _cellClipDepth = 0;
        IsActive = false;
    }
}

internal static class WebCanvasFrameWriterExtensions
{
    /// <summary>
    /// Interns the text through the builder and writes its index before the position.
    /// </summary>
    public static void WriteText(this BinaryWriter writer, WebCanvasGraphicsFrameBuilder frames, string text, double x, double y)
    {
        writer.Write(frames.TextIndex(text));
        writer.Write((float)x);
        writer.Write((float)y);
    }

    public static void WriteHandle(this BinaryWriter writer, int handle, double x, double y)
    {
        writer.Write(checked((ushort)handle));
        writer.Write((float)x);
        writer.Write((float)y);
    }
}
