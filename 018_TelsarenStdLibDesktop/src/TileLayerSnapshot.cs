/*
 * Holds one tile layer's drawing state as a value struct. Copies share the Image and Tiles
 * references rather than duplicating the image or the tile array.
 */
using Avalonia.Controls;
using SkiaSharp;

namespace Telsaren.StdLib.Desktop;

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
    public int Projection;
    public int TilesetColumns;
}
