namespace Telsaren.WebCanvas.Client;

using System;
using Telsaren.VM;

/// <summary>Browser-host presentation state mirroring Canvas.Width, Canvas.Height, and Canvas.ScaleFactor.</summary>
public sealed class WebCanvasClientControlState
{
    internal WebCanvasClientControlState(TelsarenInstance instance)
    {
        Instance = instance;
    }

    /// <summary>Exact VM Canvas object represented by this state.</summary>
    public TelsarenInstance Instance { get; }
    /// <summary>Server-published control ID addressed by typed JS invocation messages.</summary>
    public Guid Id { get; internal set; }
    /// <summary>Compiled declaration name of the control.</summary>
    public string Name { get; set; } = "";
    /// <summary>Compiled declaration family of the control.</summary>
    public string Type { get; internal set; } = "Canvas";

    /// <summary>Logical drawing width.</summary>
    public double Width { get; private set; } = 1;
    /// <summary>Logical drawing height.</summary>
    public double Height { get; private set; } = 1;
    /// <summary>Backing-store density.</summary>
    public double ScaleFactor { get; private set; } = 1;
    /// <summary>Latest ListBox snapshot associated with this Canvas.</summary>
    public WebListBoxClientSnapshot? ListBoxSnapshot { get; internal set; }

    /// <summary>Indicates latest dimensions were observed.</summary>
    public bool HasMetrics { get; private set; }
    /// <summary>Whether dimensions or backing-store density changed since replay last captured a Canvas snapshot.</summary>
    public bool RefreshPending { get; private set; } = true;

    /// <summary>Accepts one finite ResizeObserver and device-pixel-ratio sample.</summary>
    public void SetMetrics(double width, double height, double scaleFactor)
    {
        // Each side must be finite and within 0 < value <= 8192 before density is checked.
        ValidateDimension(width, nameof(width));
        ValidateDimension(height, nameof(height));
        // Density must be finite and within 0.25..8.
        if (!double.IsFinite(scaleFactor) || scaleFactor < 0.25 || scaleFactor > 8)
            throw new ArgumentOutOfRangeException(nameof(scaleFactor));
        // The backing store is logical size times density: 4096 x 2 = 8192 passes, while 5000 x 2
        // = 10000 is rejected.
        if (width * scaleFactor > 8192 || height * scaleFactor > 8192)
            throw new ArgumentOutOfRangeException(nameof(scaleFactor), "The Canvas backing store cannot exceed 8192 pixels on either axis.");
        // Only a real change sets the flag; a pending refresh is never cleared here, so an
        // identical sample keeps it set.
        if (Width != width || Height != height || ScaleFactor != scaleFactor) RefreshPending = true;
        // Values are written only after every check passes, so a rejected sample leaves the old
        // metrics intact.
        Width = width;
        Height = height;
        ScaleFactor = scaleFactor;
        HasMetrics = true;
    }

    /// <summary>Requests replay after VM-visible state has changed by an action other than rendering.</summary>
    public void RequestRefresh() => RefreshPending = true;

    /// <summary>Clears a refresh after it has been successfully consumed by replay.</summary>
    public void ConsumeRefresh() => RefreshPending = false;

    /// <summary>Publishes a finite ListBox cell size.</summary>
    internal void SetListBoxCellMetrics(double width, double height, double scaleFactor)
    {
        // Width has a 1000000 cap instead of 8192, and no width-times-density limit is applied.
        if (!double.IsFinite(width) || width <= 0 || width > 1000000)
            throw new ArgumentOutOfRangeException(nameof(width));
        ValidateDimension(height, nameof(height));
        if (!double.IsFinite(scaleFactor) || scaleFactor < 0.25 || scaleFactor > 8)
            throw new ArgumentOutOfRangeException(nameof(scaleFactor));
        // Unlike SetMetrics, this never sets RefreshPending.
        Width = width;
        Height = height;
        ScaleFactor = scaleFactor;
        HasMetrics = true;
    }

    private static void ValidateDimension(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0 || value > 8192) throw new ArgumentOutOfRangeException(name, "Canvas dimensions must be finite, positive, and at most 8192.");
    }
}
