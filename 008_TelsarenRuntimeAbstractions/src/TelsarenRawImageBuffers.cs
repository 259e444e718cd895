/*
 * Describes and owns raw image memory. TelsarenImageDescriptor validates the layout once in its
 * constructor and keeps an immutable copy of the metadata and ICC profile. TelsarenImageBuffer
 * holds the pixel array and hands out copies or TelsarenImageLease objects. Under one lock, it
 * allows any number of read leases or a single write lease at a time. Once the buffer is disposed,
 * its bytes are zeroed as soon as the last lease is released.
 */
namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Immutable layout metadata for a bounded raw image. Pixels remain behind an
/// <see cref="TelsarenImageLease"/>; a snapshot copies bytes but never exposes the
/// owned allocation to application code.
/// </summary>
public sealed class TelsarenImageDescriptor
{
    /// <summary>
    /// Both limits are byte counts: 256 MiB for the pixel allocation and 4 MiB for an ICC profile.
    /// </summary>
    public const int MaximumPixelBytes = 256 * 1024 * 1024;
    public const int MaximumIccBytes = 4 * 1024 * 1024;
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public TelsarenPixelChannels Channels { get; }
    public int BitsPerComponent { get; }
    public TelsarenRowOrder RowOrder { get; }
    public TelsarenAlphaMode AlphaMode { get; }
    public TelsarenColourSpace ColourSpace { get; }
    public bool Mutable { get; }
    public int ByteLength { get; }
    private readonly byte[] _iccProfile;
    /// <summary>
    /// Returns a fresh copy each time, so callers cannot change the stored profile.
    /// </summary>
    public byte[] IccProfile => (byte[])_iccProfile.Clone();

    public TelsarenImageDescriptor(
        int width,
        int height,
        int stride,
        TelsarenPixelChannels channels,
        int bitsPerComponent,
        TelsarenRowOrder rowOrder,
        TelsarenAlphaMode alphaMode,
        TelsarenColourSpace colourSpace,
        bool mutable,
        byte[] iccProfile = null)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Image dimensions must be positive.");
        if (channels is not (TelsarenPixelChannels.Grey or TelsarenPixelChannels.Rgb or TelsarenPixelChannels.Rgba))
            throw new ArgumentOutOfRangeException(nameof(channels));
        if (bitsPerComponent is not (8 or 16)) throw new ArgumentOutOfRangeException(nameof(bitsPerComponent));
        if (!Enum.IsDefined(rowOrder) || !Enum.IsDefined(alphaMode) || !Enum.IsDefined(colourSpace))
            throw new ArgumentException("Unsupported image row, alpha or colour-space value.");
        // RGBA is the only layout that may carry alpha, and it must do so. RGBA with Opaque
        // throws, as do Grey or RGB with Straight or Premultiplied alpha.
        if ((channels == TelsarenPixelChannels.Rgba) != (alphaMode != TelsarenAlphaMode.Opaque))
            throw new ArgumentException("Exactly RGBA images must declare straight or premultiplied alpha.");
        if (iccProfile is not null && iccProfile.Length > MaximumIccBytes)
            throw new ArgumentOutOfRangeException(nameof(iccProfile));
        // Minimum row size in bytes, the channel value times bytes per component times width. With
        // 16-bit components each channel takes two bytes, so stride must be at least width times
        // (int)channels times 2.
        long nominal = (long)width * (int)channels * (bitsPerComponent / 8);
        long allocation = (long)stride * height;
        // Stride may exceed the nominal row to allow padding, but stride times height must be
        // positive and at most MaximumPixelBytes, which also keeps ByteLength within int.
        if (stride < nominal || allocation > MaximumPixelBytes || allocation <= 0)
            throw new ArgumentOutOfRangeException(nameof(stride), "Image stride or allocation exceeds the raw-buffer limits.");
        Width = width; Height = height; Stride = stride; Channels = channels;
        BitsPerComponent = bitsPerComponent; RowOrder = rowOrder; AlphaMode = alphaMode;
        ColourSpace = colourSpace; Mutable = mutable; ByteLength = (int)allocation;
        // The profile is cloned on the way in, so later edits to the caller's array cannot change
        // the descriptor.
        _iccProfile = iccProfile is null ? [] : (byte[])iccProfile.Clone();
    }
}

/// <summary>
/// Owns an image allocation. The layout cannot be accessed directly; copying
/// and lease callbacks are the complete safe surface.
/// </summary>
public sealed class TelsarenImageBuffer : IDisposable
{
    public TelsarenImageDescriptor Descriptor { get; }
    private readonly byte[] _bytes;
    private readonly object _gate = new();
    /// <summary>
    /// Count of open read leases; any nonzero count blocks OpenWrite.
    /// </summary>
    private int _readers;
    private bool _writer;
    private bool _disposed;

    public TelsarenImageBuffer(TelsarenImageDescriptor descriptor, byte[] pixels)
        : this(descriptor, pixels, copy: true) { }

    private TelsarenImageBuffer(TelsarenImageDescriptor descriptor, byte[] pixels, bool copy)
    {
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        ArgumentNullException.ThrowIfNull(pixels);
        if (pixels.Length != descriptor.ByteLength) throw new ArgumentException("Pixel bytes do not match the descriptor length.", nameof(pixels));
        // The public constructor copies the caller's array; only Allocate passes a fresh array
        // without copying.
        _bytes = copy ? (byte[])pixels.Clone() : pixels;
        // Only an uncopied, freshly allocated buffer gets one write lease even when its descriptor
        // is not Mutable, so it can be filled once.
        _initialWriteAvailable = !copy;
    }

    public static TelsarenImageBuffer Allocate(TelsarenImageDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return new TelsarenImageBuffer(descriptor, new byte[descriptor.ByteLength], copy: false);
    }

    /// <summary>
    /// Copies the layout bytes only.
    /// </summary>
    public byte[] Snapshot()
    {
        // Refused while a write lease is active, so a snapshot never captures a write in progress;
        // read leases do not block it.
        lock (_gate) { RequireLive(); if (_writer) throw new InvalidOperationException("A write lease is active."); return (byte[])_bytes.Clone(); }
    }
    public TelsarenImageLease OpenRead()
    {
        lock (_gate) { RequireLive(); if (_writer) throw new InvalidOperationException("A write lease is active."); ++_readers; return new(this, false); }
    }
    public TelsarenImageLease OpenWrite()
    {
        // Requires no readers and no writer. Granting the lease uses up the one-time initial
        // write, so later OpenWrite calls on an immutable descriptor throw.
        lock (_gate) { RequireLive(); if (!Descriptor.Mutable && !_initialWriteAvailable) throw new InvalidOperationException("The image is immutable."); if (_writer || _readers != 0) throw new InvalidOperationException("Another image lease is active."); _initialWriteAvailable = false; _writer = true; return new(this, true); }
    }
    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns early without touching the bytes again.
            if (_disposed) return;
            _disposed = true;
            ClearIfReleased();
        }
    }
    private bool _initialWriteAvailable;
    internal byte[] Bytes => _bytes;
    internal void Release(bool writable)
    {
        // Called by a lease when it finishes; if the buffer was already disposed and this was the
        // last lease, the bytes are cleared now.
        lock (_gate) { if (writable) _writer = false; else --_readers; ClearIfReleased(); }
    }
    private void RequireLive() { if (_disposed) throw new ObjectDisposedException(nameof(TelsarenImageBuffer)); }
    /// <summary>
    /// Zeroing waits until no lease is open, so a running callback never sees its pixels cleared.
    /// </summary>
    private void ClearIfReleased() { if (_disposed && !_writer && _readers == 0) Array.Clear(_bytes); }
}
