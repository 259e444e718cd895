/*
 * One stored image of an asset: its relative path, a scale that starts at 1, and raw bytes.
 */
using System;

namespace Telsaren.Studio.Models;

public class ImageAssetVariant
{
    public string RelativePath { get; set; } = "";
    public double Scale { get; set; } = 1.0;
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
