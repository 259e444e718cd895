/*
 * Holds one web canvas's state: its size metrics with a revision number, the last finished frame
 * with its SHA-256 hex hash and frame count, paint flags, and a backdrop value the VM keeps alive.
 * Resource handles gathered while a frame is built replace the current set when Complete runs, or
 * are dropped by AbortFrameResources.
 */
using Telsaren.VM;
using System.Security.Cryptography;

namespace Telsaren.StdLib.Web;

internal sealed class WebCanvasState
{
    public double Width { get; private set; }
    public double Height { get; private set; }
    public double ScaleFactor { get; private set; } = 1;
    public bool HasMetrics { get; private set; }
    public long MetricsRevision { get; private set; }
    public long FrameRevision { get; private set; }
    public string LatestHash { get; private set; } = "";
    public byte[]? LatestFrame { get; private set; }
    public bool PendingFirstPaint { get; set; } = true;
    public bool IsPainting { get; set; }
    public bool RefreshAfterPaint { get; set; }
    public long LastAcknowledgedFrameRevision { get; set; }
    public Value Backdrop { get; private set; } = Value.NothingValue;
    public HashSet<int> ResourceHandles { get; private set; } = [];
    public HashSet<int>? BuildingResourceHandles { get; set; }

    public void SetBackdrop(VM.VM vm, Value value)
    {
        if (Backdrop.Equals(value)) return;
        // The new value is retained before the old one is released, so a backdrop is never left
        // unretained.
        vm.RetainValueForNativeStorage(value);
        var previous = Backdrop;
        Backdrop = value;
        vm.ReleaseValueFromNativeStorage(previous);
    }

    public void ReleaseNativeValues(VM.VM vm)
    {
        vm.ReleaseValueFromNativeStorage(Backdrop);
        Backdrop = Value.NothingValue;
    }

    public bool SetMetrics(double width, double height, double scaleFactor, long metricsRevision,
                           bool newGeneration = false)
    {
        // The first call always reports a change, even if the numbers match the defaults.
        var changed = !HasMetrics || Width != width || Height != height
                   || ScaleFactor != scaleFactor;
        Width = width;
        Height = height;
        ScaleFactor = scaleFactor;
        HasMetrics = true;
        // The revision only moves forward unless newGeneration is set; for example, current 5 and
        // incoming 3 stays 5, but with newGeneration it becomes 3.
        if (newGeneration || metricsRevision > MetricsRevision)
            MetricsRevision = metricsRevision;
        return changed;
    }

    public (long Revision, string Hash) Complete(byte[] frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        LatestFrame = frame;
        LatestHash = Convert.ToHexStringLower(SHA256.HashData(frame));
        FrameRevision++;
        PendingFirstPaint = false;
        // If no frame was being built, the current handle set becomes empty.
        ResourceHandles = BuildingResourceHandles ?? [];
        BuildingResourceHandles = null;
        return (FrameRevision, LatestHash);
    }

    public void AbortFrameResources() => BuildingResourceHandles = null;
}
