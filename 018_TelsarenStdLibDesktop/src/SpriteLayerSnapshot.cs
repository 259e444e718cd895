/*
 * Holds plain, mutable value types that carry one sprite's or one tile layer's drawing values,
 * each with its SkiaSharp image, position, opacity, layer and visibility, and has no behaviour of
 * its own.
 */
namespace Telsaren.StdLib.Desktop;

using SkiaSharp;

#region Snapshot

internal struct SpriteSnapshot
{
  public SKImage Image;
  public SKRect SourceRect;
  public float X;
  public float Y;
  public float OriginX;
  public float OriginY;
  public float FrameWidth;
  public float FrameHeight;
  public float ScaleX;
  public float ScaleY;
  public float Rotation;
  public float Opacity;
  public bool FlipX;
  public bool FlipY;
  public bool Visible;
  public int Layer;
}

internal struct TileLayerSnapshot
{
  public SKImage Image;
  public int SourceTileWidth;
  public int SourceTileHeight;
  public float TileWidth;
  public float TileHeight;
  public int Columns;
  public int Rows;
  public int[] Tiles;
  public float X;
  public float Y;
  public int Layer;
  public bool Visible;
  public float Opacity;
  /// <summary>
  /// Takes an integer; TileProjectionValues names 0 as orthogonal and 1 as isometric.
  /// </summary>
  public int Projection;
  public int TilesetColumns;
}

internal static class TileProjectionValues
{
  public const int Orthogonal = 0;
  public const int Isometric = 1;
}

#endregion
