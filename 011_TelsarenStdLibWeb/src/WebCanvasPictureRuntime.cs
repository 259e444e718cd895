/*
 * Backs the scripting language's Picture class with SkiaSharp bitmaps and turns their pixels into
 * numbered, content-hashed resources that a web canvas client can fetch. Each script Picture
 * instance maps to a PictureState holding its bitmap, logical size, scale factor, optional SVG
 * source and optional pending Graphics recording. Pixels are loaded from bytes, files, deployment
 * assets, SVG markup, symbols or rendered canvas frames. Anything that reads pixels first flushes
 * pending drawing through EnsureBitmap. Resolve and Intern then encode the result, deduplicate it
 * by SHA-256, and send an unchanged picture again as its old handle or a small edit as a patch
 * against an earlier handle. A shared byte budget and a handle table track the retained bitmaps
 * until RetainTransportResources or ResetTransportResources releases them.
 */
using Svg.Skia;
using SkiaSharp;
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;
using Telsaren.Runtime.UI;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;
using Telsaren.WebCanvas.Client;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;

namespace Telsaren.StdLib.Web;

/// <summary>Provides server-owned Picture storage and decoding.</summary>
internal sealed partial class WebCanvasPictureRuntime : IDisposable, IPluginPictureAdapter
{
    /// <summary>
    /// Upper bound on width times height for any decoded, raw or blank bitmap, checked by
    /// ValidatePixels.
    /// </summary>
    private const long MaximumPixels = 64_000_000L;
    /// <summary>
    /// Session-wide cap on the bytes of bitmaps retained for transport and for static assets, as
    /// counted in _decodedResourceBytes.
    /// </summary>
    private const long MaximumDecodedResourceBytes = 256L * 1024 * 1024;
    /// <summary>
    /// A Picture may be sent as a patch on top of a patch at most this many times in a row before
    /// Resolve sends a full encoding again.
    /// </summary>
    private const int MaximumPatchChainDepth = 16;
    /// <summary>
    /// A patch is used only when the changed rectangle covers at most this fraction of the bitmap's
    /// pixel area.
    /// </summary>
    private const double MaximumPatchAreaRatio = 0.25;
    /// <summary>
    /// Mime type for the zlib-compressed RGBA format written by EncodeRawBitmap and read by
    /// DecodeRawBitmap.
    /// </summary>
    private const string RawPictureMimeType = "application/x-telsaren-canvas-rgba+deflate";
    private readonly VM.VM _vm;
    private readonly WebDeploymentInput _deployment;
    /// <summary>
    /// Receives file name, mime type and encoded bytes for Picture.Download.
    /// </summary>
    private readonly Action<string, string, byte[]> _download;
    /// <summary>
    /// Handles 1 to N for deployment image assets, sorted case-insensitively by logical name, so
    /// ResolveBitmap can load an asset lazily by its handle.
    /// </summary>
    private readonly Dictionary<int, string> _staticAssetNames;
    /// <summary>
    /// Handles below this value belong to static assets and are never released by
    /// RetainTransportResources.
    /// </summary>
    private readonly int _firstDynamicHandle;
    /// <summary>
    /// Sum of RowBytes times Height over every bitmap in _resourceBitmaps, checked against
    /// MaximumDecodedResourceBytes.
    /// </summary>
    private long _decodedResourceBytes;
    private int _nextHandle;
    private WebCanvasGraphicsRecorderRuntime? _graphics;
    /// <summary>
    /// Weak-keyed, so a Picture's state does not keep its script instance alive. The finalizer
    /// registered in Track disposes the state.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, PictureState> _states = new();
    /// <summary>
    /// Keeps a full composed copy of the pixels for every dynamic handle, including patch handles,
    /// plus lazily loaded static assets. Later diffs and full re-encodes read these copies.
    /// </summary>
    private readonly Dictionary<int, SKBitmap> _resourceBitmaps = [];
    private readonly Dictionary<int, WebCanvasPictureReference> _resourceReferences = [];
    /// <summary>
    /// _handlesByHash and _hashesByHandle are kept as exact inverses for dynamic handles.
    /// AddResource and RetainTransportResources update them together.
    /// </summary>
    private readonly Dictionary<string, int> _handlesByHash = new(StringComparer.Ordinal);
    private readonly Dictionary<int, string> _hashesByHandle = [];
    /// <summary>
    /// Sorted so that AllocateHandle reuses the lowest released handle first.
    /// </summary>
    private readonly SortedSet<int> _freeHandles = [];

    /// <summary>
    /// Dynamic handles start right after the static asset range. Example: with 3 assets, handles 1
    /// to 3 are assets and the first interned picture gets 4.
    /// </summary>
    public WebCanvasPictureRuntime(VM.VM vm, WebDeploymentInput deployment, int staticAssetCount, Action<string, string, byte[]> download)
    { _vm = vm; _deployment = deployment; _download = download; _nextHandle = staticAssetCount + 1; _firstDynamicHandle = _nextHandle; _staticAssetNames = deployment.ImageAssets.OrderBy(image => image.LogicalName, StringComparer.OrdinalIgnoreCase).Select((image, index) => (index + 1, image.LogicalName)).ToDictionary(pair => pair.Item1, pair => pair.Item2); }

    public void Register()
    {
        // The class has to be registered before any Picture is made, because Create looks it up as
        // a global named Picture.
        _vm.RegisterBuiltInClass(new TelsarenClass("Picture"));
        _vm.RegisterNativeMethod("Picture", "Constructor", 1, ConstructPicture1);
        _vm.RegisterNativeMethod("Picture", "Constructor", 2, ConstructPicture2);
        _vm.RegisterNativeMethod("Picture", "Constructor", 3, ConstructPicture3);
        // Copies the script memory block, then sniffs and decodes it at scale 1.
        _vm.RegisterNativeSharedMethod("Picture", "FromBytes", 1, (vm, args) => Create(vm, LoadBytes(MemoryBlockInterop.Copy(args[0]), 1d)));
        _vm.RegisterNativeSharedMethod("QRCode", "ToPicture", 1, QRCodeToPicture1);
        _vm.RegisterNativeSharedMethod("QRCode", "ToPicture", 2, QRCodeToPicture2);
        _vm.RegisterNativeSharedMethod("Barcode", "ToPicture", 2, BarcodeToPicture2);
        _vm.RegisterNativeSharedMethod("Barcode", "ToPicture", 4, BarcodeToPicture4);
        _vm.RegisterNativeSharedMethod("Picture", "FromSVG", 1, PictureFromSvg);
        _vm.RegisterNativeSharedMethod("Picture", "FromSymbol", 2, PictureFromSymbol2);
        _vm.RegisterNativeSharedMethod("Picture", "FromSymbol", 3, PictureFromSymbol3);
        _vm.RegisterNativeSharedMethod("Picture", "FromAsset", 1, PictureFromAsset1);
        _vm.RegisterNativeSharedMethod("Picture", "FromAsset", 2, PictureFromAsset2);
        _vm.RegisterNativeProperty("Picture", "Width", (_, args) => Value.Dbl(State(args[0]).Width));
        _vm.RegisterNativeProperty("Picture", "Height", (_, args) => Value.Dbl(State(args[0]).Height));
        _vm.RegisterNativeProperty("Picture", "ScaleFactor", (_, args) => Value.Dbl(State(args[0]).ScaleFactor));
        _vm.RegisterNativeProperty("Picture", "HasAlpha", (_, args) => Value.Bool(State(args[0]).HasAlpha));
        // Only a Picture that still holds its SVG source and has never had Graphics attached
        // counts as vector.
        _vm.RegisterNativeProperty("Picture", "IsVector", (_, args) => Value.Bool(State(args[0]).SvgBytes is not null && State(args[0]).Graphics is null));
        _vm.RegisterNativeProperty("Picture", "Graphics", (_, args) => GetGraphics(State(args[0])));
        // PNG is encoded at quality 100 and parameterless JPEG at 90. The one-argument JPEG
        // overload goes through Quality, which accepts 0 to 100.
        _vm.RegisterNativeMethod("Picture", "ToPNG", 0, (vm, args) => MemoryBlockInterop.Create(vm, Encode(State(args[0]), SKEncodedImageFormat.Png, 100)));
        _vm.RegisterNativeMethod("Picture", "ToJPEG", 0, (vm, args) => MemoryBlockInterop.Create(vm, Encode(State(args[0]), SKEncodedImageFormat.Jpeg, 90)));
        _vm.RegisterNativeMethod("Picture", "ToJPEG", 1, (vm, args) => MemoryBlockInterop.Create(vm, Encode(State(args[0]), SKEncodedImageFormat.Jpeg, Quality(args[1]))));
        _vm.RegisterNativeMethod("Picture", "Save", 1, SavePicture1);
        _vm.RegisterNativeMethod("Picture", "Save", 2, SavePicture2);
        _vm.RegisterNativeMethod("Picture", "Pixel", 2, (_, args) => Pixel(State(args[0]), args[1], args[2]));
        _vm.RegisterNativeMethod("Picture", "SetPixel", 3, (_, args) => { SetPixel(State(args[0]), args[1], args[2], args[3]); return Value.NothingValue; });
        _vm.RegisterNativeMethod("Picture", "Download", 1, DownloadPicture1);
        _vm.RegisterNativeMethod("Picture", "Download", 2, DownloadPicture2);
    }

    /// <summary>
    /// Graphics support is optional. GetGraphics and EnsureBitmap throw if a Picture uses Graphics
    /// before this has been called.
    /// </summary>
    public void AttachGraphics(WebCanvasGraphicsRecorderRuntime graphics) => _graphics = graphics;

    /// <summary>Interns the current composed contents of a Picture or SVG-derived Picture.</summary>
    public WebCanvasPictureReference Resolve(TelsarenInstance instance)
    {
        // Flushes any pending Graphics drawing first, so the reference matches what the script has
        // drawn so far.
        var state = State(Value.Obj(instance));
        var bitmap = EnsureBitmap(state);
        // Fast path: nothing has changed since the last send and that handle still holds the same
        // hash, so it is reused. A new state starts with revision -1 and handle 0, so its first
        // call never takes this path.
        if (state.TransportBitmapRevision == state.BitmapRevision
            && TryGetExactReference(state.TransportHandle, state.TransportSha256, out var current))
            return current;
        WebCanvasPictureReference reference;
        // Patching needs the previously sent resource to be alive, to have the same pixel size,
        // and the chain to be under the depth limit. Otherwise a full encoding is interned.
        if (TryGetExactReference(state.TransportHandle, state.TransportSha256, out var basis)
            && _resourceBitmaps.TryGetValue(basis.Handle, out var basisBitmap)
            && basisBitmap.Width == bitmap.Width && basisBitmap.Height == bitmap.Height
            && state.TransportPatchDepth < MaximumPatchChainDepth)
        {
            var changed = FindDifferenceBounds(basisBitmap, bitmap);
            // A null result means the formats differ and is not equal to Empty, so it goes on to
            // the full-intern branch below. Empty means the pixels match the basis, so the basis
            // is reused without a new resource.
            if (changed == SKRectI.Empty)
            {
                state.TransportBitmapRevision = state.BitmapRevision;
                return basis;
            }
            // Example: a 100x100 bitmap allows a patch of up to 2500 pixels, so a 50x50 change is
            // patched and a 51x50 change is re-interned in full.
            reference = changed is { } region
                && (long)region.Width * region.Height <= (long)(bitmap.Width * bitmap.Height * MaximumPatchAreaRatio)
                ? InternPatch(bitmap, state.Width, state.Height, state.ScaleFactor, basis, region)
                : Intern(bitmap, state.Width, state.Height, state.ScaleFactor);
        }
        else
            reference = Intern(bitmap, state.Width, state.Height, state.ScaleFactor);
        state.TransportHandle = reference.Handle;
        state.TransportSha256 = reference.Sha256;
        state.TransportBitmapRevision = state.BitmapRevision;
        // The depth counts consecutive patches and goes back to zero whenever a full resource is
        // sent.
        state.TransportPatchDepth = reference.IsPatch ? state.TransportPatchDepth + 1 : 0;
        return reference;
    }

    internal WebCanvasPictureReference ResolveAsset(string logicalName)
    {
        // The temporary state is disposed after interning. AddResource keeps its own copy of the
        // bitmap.
        using var state = LoadAsset(logicalName, 1d);
        return Intern(state.Bitmap, state.Width, state.Height, state.ScaleFactor);
    }

    internal WebCanvasPictureReference InternRenderedBitmap(SKBitmap bitmap, double logicalWidth, double logicalHeight, double scaleFactor)
        => Intern(bitmap, logicalWidth, logicalHeight, scaleFactor);

    /// <summary>
    /// Returns an equivalent live reference for one that may have been released, re-interning it
    /// from its own bytes. The handle may change.
    /// </summary>
    internal WebCanvasPictureReference EnsureLive(WebCanvasPictureReference reference)
    {
        if (TryGetExactReference(reference.Handle, reference.Sha256, out var live))
            return live;
        // A patch body holds only the changed rectangle, so the full image cannot be rebuilt from
        // the reference alone.
        if (reference.IsPatch)
            throw new InvalidOperationException("A released Canvas Picture patch cannot be revived without its composed pixels.");
        if (reference.MimeType == RawPictureMimeType)
        {
            using var decoded = DecodeRawBitmap(reference.Bytes);
            return Intern(decoded, reference.Width, reference.Height, reference.ScaleFactor);
        }
        using var state = LoadBytes(reference.Bytes, reference.ScaleFactor);
        return Intern(state.Bitmap, reference.Width, reference.Height, reference.ScaleFactor);
    }

    private WebCanvasPictureReference Intern(SKBitmap bitmap, double logicalWidth, double logicalHeight, double scaleFactor)
    {
        // The 8 MiB limit applies to the encoded bytes, whether raw or PNG. The hash over those
        // bytes is what identifies the resource.
        var (mime, bytes) = EncodeTransportBitmap(bitmap);
        if (bytes.Length > 8 * 1024 * 1024)
            throw Invalid("The encoded Canvas Picture exceeds 8 MiB.");
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // An identical image already interned returns its existing reference, so equal content
        // shares one handle.
        if (_handlesByHash.TryGetValue(hash, out var existing) && TryGetExactReference(existing, hash, out var cached))
            return cached;
        return AddResource(bitmap, logicalWidth, logicalHeight, scaleFactor, hash, bytes, mime);
    }

    private WebCanvasPictureReference InternPatch(SKBitmap bitmap, double logicalWidth, double logicalHeight, double scaleFactor, WebCanvasPictureReference basis, SKRectI changed)
    {
        // Copies only the changed rectangle. If extraction fails, the full bitmap is interned
        // instead.
        using var subset = new SKBitmap(new SKImageInfo(changed.Width, changed.Height, bitmap.ColorType, bitmap.AlphaType, bitmap.ColorSpace));
        if (!bitmap.ExtractSubset(subset, changed)) return Intern(bitmap, logicalWidth, logicalHeight, scaleFactor);
        var mime = basis.MimeType;
        // The body uses the same encoding as its basis, raw or PNG, so the client applies the
        // patch in the basis's format.
        var body = mime == RawPictureMimeType
            ? EncodeRawBitmap(subset)
            : EncodeBitmap(subset, SKEncodedImageFormat.Png, 100);
        if (body.Length > 8 * 1024 * 1024) return Intern(bitmap, logicalWidth, logicalHeight, scaleFactor);
        var bodyHash = Convert.ToHexStringLower(SHA256.HashData(body));
        // A patch's identity depends on its basis handle and hash, its offset and its body. The
        // same pixel edit on a different basis gives a different handle.
        var hash = PatchIdentity(basis.Handle, basis.Sha256, changed.Left, changed.Top, bodyHash);
        return AddResource(bitmap, logicalWidth, logicalHeight, scaleFactor, hash, body, mime,
            basis.Handle, basis.Sha256, changed.Left, changed.Top, bodyHash);
    }

    /// <summary>
    /// Full resources leave the patch arguments at their defaults. The full composed bitmap is
    /// stored either way, not the patch body.
    /// </summary>
    private WebCanvasPictureReference AddResource(SKBitmap bitmap, double logicalWidth, double logicalHeight,
        double scaleFactor, string hash, byte[] bytes, string mimeType = "image/png",
        int? baseHandle = null, string? baseSha256 = null, int patchX = 0, int patchY = 0, string? bodySha256 = null)
    {
        if (_handlesByHash.TryGetValue(hash, out var existing) && TryGetExactReference(existing, hash, out var cached))
            return cached;
        // The budget is charged for the full retained bitmap, including row padding, not for the
        // encoded size.
        var bytesNeeded = (long)bitmap.RowBytes * bitmap.Height;
        // The limit is checked before a handle is allocated, so a refused resource uses no handle.
        if (_decodedResourceBytes + bytesNeeded > MaximumDecodedResourceBytes)
            throw Invalid("The Canvas session decoded Picture resource limit was exceeded.");
        var handle = AllocateHandle();
        var retained = bitmap.Copy();
        var reference = new WebCanvasPictureReference(handle, logicalWidth, logicalHeight, scaleFactor, mimeType, hash, bytes,
            baseHandle, baseSha256, patchX, patchY, bodySha256);
        _handlesByHash.Add(hash, handle);
        _hashesByHandle.Add(handle, hash);
        _resourceBitmaps.Add(handle, retained);
        _resourceReferences.Add(handle, reference);
        _decodedResourceBytes += bytesNeeded;
        return reference;
    }

    /// <summary>
    /// Example: if handles 40 and 37 were released, the next two calls return 37 and then 40, and
    /// only then does _nextHandle advance.
    /// </summary>
    private int AllocateHandle()
    {
        if (_freeHandles.Count > 0)
        {
            var reused = _freeHandles.Min;
            _freeHandles.Remove(reused);
            return reused;
        }
        // New handles stop at 65535, so every handle fits in 16 bits.
        if (_nextHandle > ushort.MaxValue)
            throw Invalid("The Canvas Picture resource limit was exceeded.");
        return _nextHandle++;
    }

    /// <summary>
    /// Matching on both handle and hash stops a stale handle from resolving after it has been
    /// released and given to different content. Handle 0, the initial transport handle, never
    /// matches.
    /// </summary>
    private bool TryGetExactReference(int handle, string hash, out WebCanvasPictureReference reference)
    {
        if (handle > 0 && _resourceReferences.TryGetValue(handle, out reference!)
            && reference.Sha256.Equals(hash, StringComparison.Ordinal))
            return true;
        reference = default!;
        return false;
    }

    private static string PatchIdentity(int baseHandle, string baseSha256, int x, int y, string bodySha256)
        => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8
            .GetBytes($"WCP1:{baseHandle}:{baseSha256}:{x}:{y}:{bodySha256}")));

    /// <summary>
    /// With forceFull, a patch is turned into a self-contained encoding of its retained composed
    /// bitmap. It keeps the same Handle and Sha256, but the base fields are cleared and BodySha256
    /// is the hash of the new bytes.
    /// </summary>
    public bool TryGetDynamicReference(int handle, out WebCanvasPictureReference reference,
        bool forceFull = false)
    {
        if (!_resourceReferences.TryGetValue(handle, out reference))
            return false;
        if (!forceFull || !reference.IsPatch)
            return true;
        if (!_resourceBitmaps.TryGetValue(handle, out var bitmap))
            return false;
        var (mime, bytes) = EncodeTransportBitmap(bitmap);
        reference = reference with
        {
            MimeType = mime,
            Bytes = bytes,
            BaseHandle = null,
            BaseSha256 = null,
            PatchX = 0,
            PatchY = 0,
            BodySha256 = Convert.ToHexStringLower(SHA256.HashData(bytes))
        };
        return true;
    }

    /// <summary>
    /// Lookup used by the canvas renderer. A dynamic handle returns its retained bitmap. A static
    /// asset handle is loaded at scale 1 the first time, then cached and charged to the budget.
    /// </summary>
    public SKBitmap? ResolveBitmap(int handle)
    {
        if (_resourceBitmaps.TryGetValue(handle, out var bitmap))
            return bitmap;
        if (!_staticAssetNames.TryGetValue(handle, out var asset))
            return null;
        using var state = LoadAsset(asset, 1d);
        bitmap = state.Bitmap.Copy();
        var bytesNeeded = (long)bitmap.RowBytes * bitmap.Height;
        if (_decodedResourceBytes + bytesNeeded > MaximumDecodedResourceBytes)
        {
            bitmap.Dispose();
            throw Invalid("The Canvas session decoded Picture resource limit was exceeded.");
        }
        // Static asset bitmaps are stored only in _resourceBitmaps, not in _resourceReferences, so
        // RetainTransportResources never releases them. ResetTransportResources does dispose them.
        _resourceBitmaps.Add(handle, bitmap);
        _decodedResourceBytes += bytesNeeded;
        return bitmap;
    }

    internal (int Count, long Bytes) ResourceUsage => (_resourceBitmaps.Count, _decodedResourceBytes);

    /// <summary>
    /// Releases every dynamic resource whose handle is not in the given set: the bitmap is
    /// disposed, the budget is refunded, the hash mappings are removed and the handle is freed.
    /// Returns the released handles.
    /// </summary>
    internal IReadOnlySet<int> RetainTransportResources(IReadOnlySet<int> retainedHandles)
    {
        var disconnected = new HashSet<int>();
        foreach (var handle in _resourceReferences.Keys
            .Where(handle => handle >= _firstDynamicHandle && !retainedHandles.Contains(handle))
            .ToArray())
        {
            if (_resourceBitmaps.Remove(handle, out var unused))
            {
                _decodedResourceBytes -= (long)unused.RowBytes * unused.Height;
                unused.Dispose();
            }
            _resourceReferences.Remove(handle);
            if (_hashesByHandle.Remove(handle, out var hash))
                _handlesByHash.Remove(hash);
            _freeHandles.Add(handle);
            disconnected.Add(handle);
        }
        return disconnected;
    }

    /// <summary>
    /// Clears every resource, including cached static asset bitmaps, and restarts handle numbering.
    /// Transport fields in existing PictureStates go stale, and the hash check in
    /// TryGetExactReference rejects them.
    /// </summary>
    internal void ResetTransportResources()
    {
        foreach (var bitmap in _resourceBitmaps.Values)
            bitmap.Dispose();
        _resourceBitmaps.Clear();
        _resourceReferences.Clear();
        _handlesByHash.Clear();
        _hashesByHandle.Clear();
        _freeHandles.Clear();
        _decodedResourceBytes = 0;
        _nextHandle = _firstDynamicHandle;
    }

    public bool IsPicture(Value value) => value.IsObject && _states.TryGetValue(value.AsObject, out _);

    public TelsarenPictureFrame Import(TelsarenInstance picture)
    {
        var state = State(Value.Obj(picture));
        var bitmap = EnsureBitmap(state);
        // A missing colour space maps to Unspecified and sRGB maps to Srgb. Any other profile
        // yields null, which is rejected below.
        var colourSpace = bitmap.ColorSpace is null || bitmap.ColorSpace.IsSrgb
            ? bitmap.ColorSpace is null
                ? TelsarenColourSpace.Unspecified
                : TelsarenColourSpace.Srgb
            : default(TelsarenColourSpace?);
        if (bitmap.ColorType is not (SKColorType.Rgba8888 or SKColorType.Bgra8888)
            || bitmap.AlphaType is not (SKAlphaType.Premul or SKAlphaType.Opaque) || colourSpace is null)
            throw new NotSupportedException($"Picture import received colour={bitmap.ColorType}, alpha={bitmap.AlphaType}, profile={(bitmap.ColorSpace is null ? "none" : bitmap.ColorSpace.IsSrgb ? "sRGB" : "unsupported")}; requires 8-bit RGBA or BGRA with premultiplied or opaque alpha and no non-sRGB profile.");
        var image = TelsarenPicturePixels.AllocateImport(bitmap.Width, bitmap.Height, colourSpace.Value);
        try
        {
            using (var write = image.OpenWrite())
                write.Write(destination =>
                {
                    // Rows are copied one at a time because the bitmap's RowBytes may be larger
                    // than Width*4, while the destination is tightly packed.
                    var source = bitmap.GetPixelSpan();
                    for (var y = 0; y < bitmap.Height; y++)
                        source.Slice(y * bitmap.RowBytes, bitmap.Width * 4)
                            .CopyTo(destination.Slice(y * bitmap.Width * 4, bitmap.Width * 4));
                    if (bitmap.ColorType == SKColorType.Bgra8888)
                        TelsarenPicturePixels.BgraToRgbaInPlace(destination, bitmap.Width, bitmap.Height);
                });
            return new(image, state.ScaleFactor);
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a new Picture from a frame. The bitmap is tagged sRGB only when the frame says so,
    /// and HasAlpha follows the frame's channel layout.
    /// </summary>
    public TelsarenInstance Export(TelsarenPictureFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var layout = frame.Image.Descriptor;
        using var srgb = layout.ColourSpace == TelsarenColourSpace.Srgb ? SKColorSpace.CreateSrgb() : null;
        var bitmap = new SKBitmap(new SKImageInfo(layout.Width, layout.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul, srgb));
        try
        {
            if (bitmap.RowBytes != checked(layout.Width * 4))
                throw new NotSupportedException("Picture export requires a tightly packed BGRA surface.");
            using (var read = frame.Image.OpenRead())
                read.Read(source => TelsarenPicturePixels.CopyToBgra(source, layout, bitmap.GetPixelSpan()));
            var state = new PictureState(frame.LogicalWidth, frame.LogicalHeight,
                frame.ScaleFactor, bitmap, layout.Channels == TelsarenPixelChannels.Rgba);
            // On success the new PictureState owns the bitmap. The catch only disposes it if
            // anything before this point throws.
            return Create(_vm, state).AsObject;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Renders a recorded canvas frame to a new bitmap, resolving image handles through
    /// ResolveBitmap, and takes the logical size and scale from the verified frame header.
    /// </summary>
    public Value CreateFromCanvasFrame(byte[] frame)
    {
        var renderer = new WebCanvasSkiaRenderer(ResolveBitmap);
        var rendered = renderer.Render(frame);
        var info = WebCanvasGraphicsFrameBuilder.Verify(frame);
        return Create(_vm, new PictureState(info.Width, info.Height, info.ScaleFactor, rendered, true, null));
    }

    /// <summary>
    /// A Picture gets one persistent Graphics, created on first access and returned on every later
    /// access.
    /// </summary>
    private Value GetGraphics(PictureState state)
    {
        if (state.Graphics is { } existing)
            return existing;
        if (_graphics is null)
            throw new InvalidOperationException("Canvas Graphics has not been registered.");
        state.Graphics = _graphics.BeginPersistentGraphics(state.Width, state.Height, state.ScaleFactor);
        return state.Graphics.Value;
    }

    /// <summary>
    /// Applies any drawing recorded on the Picture's Graphics since the last flush onto its bitmap.
    /// A null frame means nothing is pending, so the revision is left alone.
    /// </summary>
    private SKBitmap EnsureBitmap(PictureState state)
    {
        if (state.Graphics is not { } graphics) return state.Bitmap;
        if (_graphics is null)
            throw new InvalidOperationException("Canvas Graphics has not been registered.");
        var frame = _graphics.FlushPersistentGraphics(graphics);
        if (frame is null) return state.Bitmap;
        var renderer = new WebCanvasSkiaRenderer(ResolveBitmap);
        renderer.RenderOnto(state.Bitmap, frame);
        // The revision bump makes the next Resolve re-send the pixels. Dropping the asset name and
        // SVG source means a drawn-on Picture no longer reports as an asset or as vector.
        state.BitmapRevision++;
        state.AssetName = null;
        state.SvgBytes = null;
        return state.Bitmap;
    }

    /// <summary>Locates the smallest changed rectangle between two same-sized byte-identical formats.</summary>
    private static SKRectI? FindDifferenceBounds(SKBitmap basis, SKBitmap current)
    {
        // Returns null when the layouts differ and nothing can be compared byte for byte.
        if (basis.Width != current.Width || basis.Height != current.Height
            || basis.RowBytes != current.RowBytes || basis.ColorType != current.ColorType
            || basis.AlphaType != current.AlphaType)
            return null;
        int minimumX = current.Width, minimumY = current.Height, maximumX = -1, maximumY = -1;
        var basisPixels = basis.GetPixelSpan();
        var currentPixels = current.GetPixelSpan();
        var stride = current.BytesPerPixel;
        var rowWidth = current.Width * stride;
        // Each row compares only Width*stride bytes, so row padding is ignored. A changed row is
        // then narrowed from both ends to its first and last differing pixel.
        for (var y = 0; y < current.Height; y++)
        {
            var rowStart = y * current.RowBytes;
            var basisRow = basisPixels.Slice(rowStart, rowWidth);
            var currentRow = currentPixels.Slice(rowStart, rowWidth);
            if (basisRow.SequenceEqual(currentRow))
                continue;
            var left = 0;
            while (left < current.Width && basisRow.Slice(left * stride, stride).SequenceEqual(currentRow.Slice(left * stride, stride)))
                left++;
            var right = current.Width - 1;
            // Stopping at left keeps at least one pixel, the one the left scan stopped on.
            while (right > left && basisRow.Slice(right * stride, stride).SequenceEqual(currentRow.Slice(right * stride, stride)))
                right--;
            minimumX = Math.Min(minimumX, left);
            maximumX = Math.Max(maximumX, right);
            minimumY = Math.Min(minimumY, y);
            // Rows are visited top to bottom, so the last changed row seen is the bottom edge.
            maximumY = y;
        }
        // The right and bottom edges are exclusive. Example: changes at (3,5) and (7,9) give left
        // 3, top 5, right 8, bottom 10.
        return maximumX < minimumX ? SKRectI.Empty : new SKRectI(minimumX, minimumY, maximumX + 1, maximumY + 1);
    }

    private PictureState AssetState(string name, double requestedScale)
    {
        var state = LoadAsset(name, requestedScale);
        // Stores the deployment's own spelling of the logical name rather than the caller's.
        state.AssetName = _deployment.FindImage(name).LogicalName;
        return state;
    }

    public string? TryGetAssetName(TelsarenInstance instance)
    {
        // Flushing comes first because drawing clears AssetName, so a Picture that has been drawn
        // on reports no asset.
        if (!_states.TryGetValue(instance, out var state) || state.AssetName is null) return null;
        EnsureBitmap(state);
        return state.AssetName;
    }

    public byte[] EncodePng(TelsarenInstance instance)
    {
        var state = State(Value.Obj(instance));
        EnsureBitmap(state);
        return Encode(state, SKEncodedImageFormat.Png, 100);
    }

    internal byte[] EncodeControlIconPng(TelsarenInstance instance)
    {
        var bitmap = EnsureBitmap(State(Value.Obj(instance)));
        // Draws the picture into a 32x32 icon, scaled to fit and centred. Example: 64x32 scales by
        // 0.5 to 32x16, placed at y 8.
        using var square = new SKBitmap(32, 32, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(square))
        {
            canvas.Clear(SKColors.Transparent);
            var scale = Math.Min(32f / bitmap.Width, 32f / bitmap.Height);
            var width = bitmap.Width * scale;
            var height = bitmap.Height * scale;
            canvas.DrawBitmap(bitmap, SKRect.Create((32 - width) / 2, (32 - height) / 2, width, height));
        }
        return EncodeBitmap(square, SKEncodedImageFormat.Png, 100);
    }

    private PictureState LoadAsset(string name, double requestedScale)
    {
        if (!double.IsFinite(requestedScale) || requestedScale <= 0)
            throw Invalid("Picture requestedScale must be positive.");
        var image = _deployment.FindImage(name) ?? throw Invalid($"Picture asset '{name}' is not declared.");
        // Picks the variant whose scale is closest to the request, and the smaller scale on a tie.
        // Example: variants 1 and 2 with a request of 1.5 both differ by 0.5, so scale 1 is
        // chosen.
        var selected = image.Variants.OrderBy(candidate => Math.Abs(candidate.Scale - requestedScale)).ThenBy(candidate => candidate.Scale).First();
        // Variant paths use forward slashes and are resolved under the VM's resource root. Without
        // a root they are relative to the current directory.
        return LoadFile(Path.Combine(_vm.ResourceRootDirectory ?? "", selected.Path.Replace('/', Path.DirectorySeparatorChar)), selected.Scale);
    }

    private static PictureState LoadFile(string path, double scale)
        => LoadBytes(File.ReadAllBytes(path), scale);

    private static PictureState LoadBytes(byte[] bytes, double scale)
    {
        if (bytes is { Length: 0 } || bytes.Length > 32 * 1024 * 1024)
            throw Invalid("Picture data is empty or exceeds 32 MiB.");
        // Only the first 256 bytes are decoded as text to sniff the format, after stripping a
        // byte-order mark and leading whitespace.
        var prefix = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 256)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (prefix.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || prefix.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            return LoadSvg(bytes, scale);

        using var data = SKData.CreateCopy(bytes);
        var bitmap = SKBitmap.Decode(data) ?? throw Invalid("Picture data is not a supported image.");
        ValidatePixels(bitmap.Width, bitmap.Height);
        // A raster image with a non-finite or non-positive scale falls back to 1. The logical size
        // is the pixel size divided by the scale, so 200x100 at scale 2 becomes 100x50. The SVG
        // path above does not do this; there Blank rejects the scale.
        var validScale = double.IsFinite(scale) && scale > 0 ? scale : 1;
        return new(bitmap.Width / validScale, bitmap.Height / validScale, validScale, bitmap, bitmap.AlphaType != SKAlphaType.Opaque);
    }

    private static PictureState SymbolState(long symbol, long colour, double pointSize)
    {
        SystemSymbolPictureSupport.ValidatePointSize(pointSize);
        var index = SystemSymbolPictureSupport.ValidateSymbol(symbol);
        if (!SystemSymbolArtwork.TryGetEntry(index, out var entry))
            throw Invalid($"System symbol {index} has no checked-in artwork.");
        // The symbol's path data is turned into SVG markup and rendered through the same SVG path
        // at scale 1.
        var markup = SystemSymbolPictureSupport.BuildSvgMarkup(entry.SourceSize, entry.PathData, colour, pointSize);
        return LoadSvg(System.Text.Encoding.UTF8.GetBytes(markup), 1d);
    }

    private static PictureState LoadSvg(byte[] bytes, double scale)
    {
        ValidateSvg(bytes);
        using var stream = new MemoryStream(bytes, writable: false);
        using var svg = new SKSvg();
        var picture = svg.Load(stream) ?? throw Invalid("SVG contains no drawable picture.");
        var rect = picture.CullRect;
        // Written as negated comparisons so that NaN sizes are rejected as well.
        if (!(rect.Width > 0) || !(rect.Height > 0)) throw Invalid("SVG dimensions must be positive.");
        var canvasState = Blank(rect.Width, rect.Height, scale);
        canvasState.Bitmap.Erase(SKColors.Transparent);
        using var canvas = new SKCanvas(canvasState.Bitmap);
        // Maps logical units to pixels. Blank rounds the pixel size up, so the ratio can be
        // slightly larger than the requested scale.
        canvas.Scale((float)(canvasState.Bitmap.Width / canvasState.Width), (float)(canvasState.Bitmap.Height / canvasState.Height));
        // Moves the cull rectangle's origin to the bitmap's top-left corner.
        canvas.Translate(-rect.Left, -rect.Top);
        canvas.DrawPicture(picture);
        canvas.Flush();
        // A copy of the source is kept so IsVector reports true until the pixels are changed.
        canvasState.SvgBytes = [.. bytes];
        return canvasState;
    }

    private static void ValidateSvg(byte[] bytes)
    {
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        // Rejects href or src attributes whose value starts with http:, https:, file: or //. The
        // check is a plain text pattern over the whole document.
        if (Regex.IsMatch(text, "(?:href|src)\\s*=\\s*['\"]\\s*(?:https?:|file:|//)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw Invalid("SVG external resources are not permitted.");
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4 * 1024 * 1024 };
        using var reader = XmlReader.Create(new StringReader(text), settings);
        // Reads the whole document with DTDs prohibited, no resolver and a 4-million-character
        // cap. Malformed markup throws from the reader.
        while (reader.Read()) { }
    }

    private static PictureState Blank(double width, double height, double scale)
    {
        // The scale is limited to at most 8.
        if (!double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(scale) || width <= 0 || height <= 0 || scale <= 0 || scale > 8)
            throw Invalid("Picture dimensions and scale must be positive and bounded.");
        // Pixel sizes round up. Example: 10.3 by 3 at scale 2 gives 21 by 6 pixels.
        var pixelWidth = checked((int)Math.Ceiling(width * scale));
        var pixelHeight = checked((int)Math.Ceiling(height * scale));
        ValidatePixels(pixelWidth, pixelHeight);
        var bitmap = new SKBitmap(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        bitmap.Erase(SKColors.Transparent);
        return new(width, height, scale, bitmap, true);
    }

    /// <summary>
    /// Makes a new script instance of the registered Picture class, registers it with the VM and
    /// attaches the state.
    /// </summary>
    private Value Create(VM.VM vm, PictureState state)
    {
        if (!vm.TryGetGlobal("Picture", out var value) || !value.IsClass) throw Invalid("Picture is unavailable.");
        var instance = new TelsarenInstance(value.AsClass);
        vm.TrackInstance(instance);
        Track(instance, state);
        return Value.Obj(instance);
    }

    private Value Initialise(Value receiver, PictureState state)
    {
        Track(receiver.AsObject, state);
        return receiver;
    }

    /// <summary>
    /// Attaching a new state to an instance that already has one disposes the old bitmap. The
    /// finalizer does nothing if the entry is already gone.
    /// </summary>
    private void Track(TelsarenInstance instance, PictureState state)
    {
        if (_states.TryGetValue(instance, out var previous))
        {
            _states.Remove(instance);
            previous.Dispose();
        }

        _states.Add(instance, state);
        _vm.RegisterNativeFinalizer(instance, (_, finalised) =>
        {
            if (!_states.TryGetValue(finalised, out var pictureState))
                return;
            _states.Remove(finalised);
            pictureState.Dispose();
        });
    }

    private PictureState State(Value value)
    {
        if (!value.IsObject || !_states.TryGetValue(value.AsObject, out var state))
            throw Invalid("Picture has not been initialised.");
        return state;
    }

    /// <summary>
    /// Accepts only an integer from 0 to 100. Any other value, including a non-integer, throws.
    /// </summary>
    private static int Quality(Value value) => value.IsInt && value.AsInt is >= 0 and <= 100 ? (int)value.AsInt : throw Invalid("JPEG quality must be from 0 through 100.");

    private static byte[] EncodeBitmap(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, quality);
        return data?.ToArray() ?? throw Invalid("Picture encoding failed.");
    }

    /// <summary>
    /// The raw format is used whenever its compressed size fits in 8 MiB. Otherwise the image is
    /// encoded as PNG, and Intern still rejects the PNG if it is over 8 MiB.
    /// </summary>
    private static (string Mime, byte[] Bytes) EncodeTransportBitmap(SKBitmap bitmap)
    {
        var raw = EncodeRawBitmap(bitmap);
        if (raw.Length <= 8 * 1024 * 1024) return (RawPictureMimeType, raw);
        return ("image/png", EncodeBitmap(bitmap, SKEncodedImageFormat.Png, 100));
    }

    /// <summary>
    /// Layout: little-endian Int32 width, little-endian Int32 height, then four bytes R, G, B, A
    /// for each SKColor in Pixels, all compressed with zlib at the fastest level. Example: a 2x1
    /// bitmap is 16 bytes before compression.
    /// </summary>
    private static byte[] EncodeRawBitmap(SKBitmap bitmap)
    {
        var colors = bitmap.Pixels;
        var plain = new byte[checked(8 + colors.Length * 4)];
        BinaryPrimitives.WriteInt32LittleEndian(plain.AsSpan(0, 4), bitmap.Width);
        BinaryPrimitives.WriteInt32LittleEndian(plain.AsSpan(4, 4), bitmap.Height);
        var offset = 8;
        foreach (var color in colors)
        {
            plain[offset++] = color.Red;
            plain[offset++] = color.Green;
            plain[offset++] = color.Blue;
            plain[offset++] = color.Alpha;
        }
        using var encoded = new MemoryStream();
        using (var deflate = new ZLibStream(encoded, CompressionLevel.Fastest, leaveOpen: true))
            deflate.Write(plain);
        return encoded.ToArray();
    }

    private static SKBitmap DecodeRawBitmap(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, writable: false);
        using var inflate = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        inflate.CopyTo(output);
        var plain = output.ToArray();
        // Twelve bytes is the smallest valid payload: the header plus one pixel.
        if (plain.Length < 12) throw Invalid("Canvas Picture raw data is truncated.");
        var width = BinaryPrimitives.ReadInt32LittleEndian(plain.AsSpan(0, 4));
        var height = BinaryPrimitives.ReadInt32LittleEndian(plain.AsSpan(4, 4));
        ValidatePixels(width, height);
        // The size must match the header exactly, so both truncated and extra data are rejected.
        if (plain.Length != checked(8 + width * height * 4))
            throw Invalid("Canvas Picture raw data has invalid geometry.");
        // Unpremul matches the SKColor values written by EncodeRawBitmap.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        plain.AsSpan(8).CopyTo(bitmap.GetPixelSpan());
        return bitmap;
    }

    private byte[] Encode(PictureState state, SKEncodedImageFormat format, int quality)
        => EncodeBitmap(EnsureBitmap(state), format, quality);

    private void Save(PictureState state, string path, int quality)
    {
        // The format is picked from the file extension, ignoring case.
        var format = Path.GetExtension(path).ToLowerInvariant() switch
        { ".png" => SKEncodedImageFormat.Png, ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg, _ => throw Invalid("Picture.Save supports .png, .jpg, and .jpeg.") };
        File.WriteAllBytes(path, Encode(state, format, quality));
    }

    private void Download(PictureState state, string fileName, int quality)
    {
        // The name must not be blank, must be at most 128 characters, must have no directory part
        // and must contain no invalid file-name characters.
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 128 || fileName != Path.GetFileName(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw Invalid("Picture.Download requires a plain file name of at most 128 characters.");
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        var format = extension switch { ".png" => SKEncodedImageFormat.Png, ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg, _ => throw Invalid("Picture.Download supports .png, .jpg, and .jpeg.") };
        var mime = format == SKEncodedImageFormat.Png ? "image/png" : "image/jpeg";
        var bytes = Encode(state, format, quality);
        // The size limit is checked after encoding, so a Picture can pass dimension checks and
        // still be refused here.
        if (bytes.Length > 8 * 1024 * 1024) throw Invalid("The Picture download exceeds the 8 MiB Web limit.");
        _download(fileName, mime, bytes);
    }

    private Value Pixel(PictureState state, Value xValue, Value yValue)
    {
        var coordinates = Coordinates(state, xValue, yValue);
        // Coordinates outside the Picture return colour 0 instead of throwing.
        if (coordinates is null) return Value.Colour(0);
        var pixel = EnsureBitmap(state).GetPixel(coordinates.Value.X, coordinates.Value.Y);
        state.SvgBytes = null;
        // Packs the colour as ARGB in 32 bits. Example: opaque red becomes 0xFFFF0000.
        return Value.Colour(checked((long)((uint)((pixel.Alpha << 24) | (pixel.Red << 16) | (pixel.Green << 8) | pixel.Blue))));
    }

    private void SetPixel(PictureState state, Value xValue, Value yValue, Value value)
    {
        if (!value.IsColour) throw Invalid("Picture.SetPixel requires a Colour.");
        var coordinates = Coordinates(state, xValue, yValue);
        if (coordinates is null) return;
        var colour = (uint)value.AsColour;
        // Unpacks an ARGB colour. Out-of-range coordinates are ignored without error.
        EnsureBitmap(state).SetPixel(coordinates.Value.X, coordinates.Value.Y, new((byte)(colour >> 16), (byte)(colour >> 8), (byte)colour, (byte)(colour >> 24)));
        // The same invalidation as after drawing: the next Resolve re-sends the pixels, and the
        // Picture stops being an asset or vector.
        state.BitmapRevision++;
        state.AssetName = null;
        state.SvgBytes = null;
    }

    /// <summary>
    /// Takes logical coordinates and converts them to pixels by multiplying by the scale factor and
    /// truncating. At scale 2, logical (3,4) becomes pixel (6,8), the top-left pixel of that 2x2
    /// block.
    /// </summary>
    private static (int X, int Y)? Coordinates(PictureState state, Value x, Value y)
    {
        if (!x.IsInt || !y.IsInt) throw Invalid("Picture pixel coordinates must be Integer.");
        var logicalX = checked((int)x.AsInt); var logicalY = checked((int)y.AsInt);
        // Any coordinate at or beyond the logical width or height gives null.
        return logicalX < 0 || logicalY < 0 || logicalX >= state.Width || logicalY >= state.Height ? null : ((int X, int Y)?)(checked(((int)(logicalX * state.ScaleFactor), (int)(logicalY * state.ScaleFactor))));
    }

    private static void ValidatePixels(int width, int height)
    {
        // The product is computed as long, so large dimensions cannot overflow before the
        // comparison.
        if (width <= 0 || height <= 0 || (long)width * height > MaximumPixels)
            throw Invalid("Picture decoded pixel count exceeds the Canvas limit.");
    }

    /// <summary>
    /// Errors carry no source location.
    /// </summary>
    private static RuntimeError Invalid(string message) => new(message, SourceLocation.None);

    /// <summary>
    /// Releases only the transport resources. Each PictureState's bitmap is disposed through Track
    /// or its finalizer.
    /// </summary>
    public void Dispose() => ResetTransportResources();

    /// <summary>
    /// Per-Picture data. Width and Height are logical units, and the Bitmap holds Width times
    /// ScaleFactor by Height times ScaleFactor pixels, rounded up.
    /// </summary>
    private sealed class PictureState : IDisposable
    {
        /// <summary>
        /// The transport revision starts at -1, so it never equals BitmapRevision, which starts at
        /// 0. The first Resolve therefore always interns.
        /// </summary>
        public PictureState(double width, double height, double scaleFactor, SKBitmap bitmap, bool hasAlpha, byte[]? svgBytes = null)
        { Width = width; Height = height; ScaleFactor = scaleFactor; HasAlpha = hasAlpha; Bitmap = bitmap; SvgBytes = svgBytes;
            TransportBitmapRevision = -1; TransportSha256 = ""; }
        public double Width { get; }
        public double Height { get; }
        public double ScaleFactor { get; }
        public bool HasAlpha { get; }
        /// <summary>
        /// The state owns this bitmap and disposes it.
        /// </summary>
        public SKBitmap Bitmap { get; }
        public byte[]? SvgBytes { get; set; }
        public string? AssetName { get; set; }
        public Value? Graphics { get; set; }
        /// <summary>
        /// Incremented on every flushed drawing and every SetPixel. Resolve compares it with
        /// TransportBitmapRevision to detect changes.
        /// </summary>
        public long BitmapRevision { get; set; }
        public long TransportBitmapRevision { get; set; }
        /// <summary>
        /// The last handle sent for this Picture. It is the basis for the next patch, provided it
        /// still resolves to TransportSha256.
        /// </summary>
        public int TransportHandle { get; set; }
        public string TransportSha256 { get; set; }
        /// <summary>
        /// The number of consecutive patches since the last full resource, capped by
        /// MaximumPatchChainDepth.
        /// </summary>
        public int TransportPatchDepth { get; set; }
        public void Dispose() => Bitmap.Dispose();
    }
}
