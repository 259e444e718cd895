/*
 * Previews one image from a solution as a tab: either an image asset with several scaled variants,
 * or a single image resource file. The constructor records the owner project (null means shared)
 * and the path, then Refresh finds the item again in the solution and rebuilds the variant list.
 * Selecting a variant starts a background decode. A generation counter, bumped on each selection
 * change, clear and disposal, lets a stale decode finish without touching the tab. SetViewport
 * supplies the viewport size and display scale to Recalculate, which turns source size and zoom
 * into on-screen width and height.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed partial class ImagePreviewTabViewModel : ObservableObject, IDisposable
{
    private readonly TelsarenSolution _solution;
    private readonly TelsarenProject? _owner;
    private readonly bool _isAsset;
    /// <summary>
    /// Refresh matches the asset or resource object by reference first and falls back to _path,
    /// then stores whichever it found, so a renamed object keeps its tab.
    /// </summary>
    private object _item;
    private string _path;
    private Variant[] _variants = [];
    private Size _viewport;
    private double _displayScale = 1, _sourceWidth, _sourceHeight;
    private bool _fit = true, _isVector, _disposed;
    /// <summary>
    /// Each load captures this value when it starts; a mismatch on completion means a newer
    /// selection, clear or Dispose replaced it.
    /// </summary>
    private int _generation;

    [ObservableProperty] private object? selectedVariant;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImage))] private IImage? image;
    [ObservableProperty] private string message = "", information = "";
    [ObservableProperty] private double zoom = 1, imageWidth, imageHeight;
    /// <summary>
    /// Holds the latest decode task so internal callers can await it; it starts completed.
    /// </summary>
    internal Task PendingLoad { get; private set; } = Task.CompletedTask;

    internal ImagePreviewTabViewModel(TelsarenSolution solution, NavigatorNodeViewModel node)
    {
        _solution = solution;
        _owner = node.Project;
        _isAsset = node.NodeKind == NavigatorNodeKind.ImageAssetLeaf;
        _item = _isAsset ? node.ImageAsset! : node.ProjectResourceFile!;
        _path = _isAsset ? node.ImageAsset!.LogicalPath : node.ProjectResourceFile!.RelativePath;
        Refresh();
    }

    public string TabHeader => Path.GetFileName(_path) + " — " + (_owner?.Name ?? "Shared");
    public string TabToolTip => $"{_solution.Name} / {_owner?.Name ?? "Shared"} / {(_isAsset ? "Assets" : "Resources")} / {_path}";
    public bool HasVariants => _isAsset;
    public IReadOnlyList<object> Variants => _variants;
    public bool HasImage => Image != null;
    public string ZoomLabel => _fit ? $"Fit ({Zoom:P0})" : $"{Zoom:P0}";
    internal bool IsDisposed => _disposed;

    /// <summary>
    /// The tab matches a node when solution and owner are the same references, the kind agrees and
    /// the path is equal ignoring case.
    /// </summary>
    internal bool Matches(TelsarenSolution solution, NavigatorNodeViewModel node) => ReferenceEquals(_solution, solution) &&
        ReferenceEquals(_owner, node.Project) && _isAsset == (node.NodeKind == NavigatorNodeKind.ImageAssetLeaf) &&
        string.Equals(_path, _isAsset ? node.ImageAsset?.LogicalPath : node.ProjectResourceFile?.RelativePath, StringComparison.OrdinalIgnoreCase);

    internal bool Refresh()
    {
        // False means the item is gone: the tab is disposed, the owner left the solution, or below
        // no asset or resource matches or the resource is no longer an image.
        if (_disposed || (_owner != null && !_solution.Projects.Contains(_owner))) return false;
        Variant[] variants;
        if (_isAsset)
        {
            var assets = _owner?.ImageAssets ?? _solution.SharedImageAssets;
            var asset = assets.FirstOrDefault(a => ReferenceEquals(a, _item)) ??
                assets.FirstOrDefault(a => string.Equals(a.LogicalPath, _path, StringComparison.OrdinalIgnoreCase));
            if (asset == null) return false;
            _item = asset; _path = asset.LogicalPath;
            // Variants are ordered by ascending scale, for example 1, 2, 3.
            variants = asset.Variants.OrderBy(v => v.Scale).Select(v => new Variant(v.RelativePath, v.Scale, v.Data)).ToArray();
        }
        else
        {
            var resources = _owner?.ResourceFiles ?? _solution.SharedResourceFiles;
            var resource = resources.FirstOrDefault(r => ReferenceEquals(r, _item)) ??
                resources.FirstOrDefault(r => string.Equals(r.RelativePath, _path, StringComparison.OrdinalIgnoreCase));
            if (resource == null || !MediaPreview.IsImage(resource.RelativePath)) return false;
            _item = resource; _path = resource.RelativePath;
            variants = [new Variant(resource.RelativePath, 1, resource.Data)];
        }

        // These are raised even when the variants are unchanged, since a rename may have changed
        // the path.
        OnPropertyChanged(nameof(TabHeader)); OnPropertyChanged(nameof(TabToolTip));
        // Variant is a record, so SequenceEqual compares path, scale and the byte-array reference,
        // and an identical list keeps the current image. An empty list never returns here.
        if (variants.Length > 0 && variants.SequenceEqual(_variants)) return true;

        var previousScale = (SelectedVariant as Variant)?.Scale;
        _variants = variants;
        OnPropertyChanged(nameof(Variants));
        // The previous scale is kept if it is still present. Otherwise an SVG wins, then the scale
        // closest to 1, then the smaller scale. For example, with 0.5, 2 and 3 the distances are
        // 0.5, 1 and 2, so 0.5 is chosen.
        SelectedVariant = variants.FirstOrDefault(v => v.Scale == previousScale) ??
            variants.OrderByDescending(v => Path.GetExtension(v.Path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
                .ThenBy(v => Math.Abs(v.Scale - 1)).ThenBy(v => v.Scale).FirstOrDefault();
        if (SelectedVariant == null)
        {
            // The selection may already have been null, so no change handler runs; the generation
            // is bumped here to cancel any in-flight load.
            _generation++;
            ReplaceImage(null);
            Message = "This image asset has no variants.";
            Information = "";
        }
        return true;
    }

    partial void OnSelectedVariantChanged(object? value)
    {
        // Incrementing first makes any decode still running for an earlier variant discard its
        // result.
        var generation = ++_generation;
        ReplaceImage(null);
        Information = "";
        Message = "Loading image…";
        if (value is Variant variant) PendingLoad = LoadAsync(variant, generation);
    }

    private async Task LoadAsync(Variant variant, int generation)
    {
        IImage? decoded = null;
        try
        {
            decoded = await Task.Run(() => MediaPreview.LoadImage(variant.Data, variant.Path));
            // A stale or post-disposal result leaves here, and finally disposes it because decoded
            // still holds it.
            if (_disposed || generation != _generation) return;
            _isVector = decoded is not Bitmap;
            // Bitmaps are measured in device pixels and vector images in their own size units;
            // Recalculate and the info text both use these.
            _sourceWidth = decoded is Bitmap pixel ? pixel.PixelSize.Width : decoded.Size.Width;
            _sourceHeight = decoded is Bitmap pixel2 ? pixel2.PixelSize.Height : decoded.Size.Height;
            // Ownership passes to Image; clearing decoded stops finally from disposing the shown
            // image.
            var result = decoded; decoded = null;
            ReplaceImage(result);
            var dimensions = _isVector ? $"{_sourceWidth:0.###} × {_sourceHeight:0.###} points (vector)" : $"{_sourceWidth:0} × {_sourceHeight:0} pixels";
            // Logical size is pixel size divided by scale, so a 200 × 100 bitmap at scale 2 reads
            // 100 × 50 logical points.
            var logical = _isAsset && !_isVector ? $" · {_sourceWidth / variant.Scale:0.###} × {_sourceHeight / variant.Scale:0.###} logical points" : "";
            Information = $"{dimensions}{logical} · {variant.Data.Length:N0} bytes · {variant.Path}";
            Message = "";
            Recalculate();
        }
        catch (Exception ex) { if (!_disposed && generation == _generation) Message = ex.Message; }
        finally { (decoded as IDisposable)?.Dispose(); }
    }

    internal void SetViewport(Size size, double displayScale)
    {
        _viewport = size;
        // Non-finite or non-positive scales fall back to 1, so Recalculate never divides by zero.
        _displayScale = double.IsFinite(displayScale) && displayScale > 0 ? displayScale : 1;
        Recalculate();
    }

    [RelayCommand]
    private void Fit() { _fit = true; Recalculate(); }
    [RelayCommand]
    private void ActualSize() { _fit = false; Zoom = 1; Recalculate(); }
    [RelayCommand]
    private void ZoomIn() => ChangeZoom(1.25);
    [RelayCommand]
    private void ZoomOut() => ChangeZoom(.8);

    private void ChangeZoom(double factor)
    {
        // The factors 1.25 and 0.8 undo each other, for example 1 → 1.25 → 1. Zoom stays between
        // 1% and 3200%.
        _fit = false; Zoom = Math.Clamp(Zoom * factor, .01, 32); Recalculate();
    }

    private void Recalculate()
    {
        // Bitmap sizes are device pixels, so the display scale converts them; vector sizes are
        // used directly.
        var pixelScale = _isVector ? 1 : _displayScale;
        if (_fit && _sourceWidth > 0 && _sourceHeight > 0 && _viewport.Width > 0 && _viewport.Height > 0)
            Zoom = Math.Clamp(Math.Min(_viewport.Width * pixelScale / _sourceWidth, _viewport.Height * pixelScale / _sourceHeight), 1e-5, 32);
        // Keep both sides in the same effective-pixel space and then compensate device DPI.
        ImageWidth = _sourceWidth * Zoom / pixelScale;
        ImageHeight = _sourceHeight * Zoom / pixelScale;
        OnPropertyChanged(nameof(ZoomLabel));
    }

    private void ReplaceImage(IImage? image)
    {
        // The new image is assigned before the old one is disposed, and a null image also zeroes
        // the source and display sizes.
        var old = Image;
        Image = image;
        (old as IDisposable)?.Dispose();
        if (image == null) { _sourceWidth = _sourceHeight = 0; ImageWidth = ImageHeight = 0; }
    }

    public void Dispose()
    {
        // Repeated calls do nothing; bumping the generation makes any pending load drop its
        // result.
        if (_disposed) return;
        _disposed = true; _generation++;
        ReplaceImage(null); _variants = []; SelectedVariant = null;
    }

    /// <summary>
    /// Formats scale then path, so scale 2 with a.png reads "2x — a.png".
    /// </summary>
    private record Variant(string Path, double Scale, byte[] Data)
    { public override string ToString() => $"{Scale:0.###}x — {Path}"; }
}
