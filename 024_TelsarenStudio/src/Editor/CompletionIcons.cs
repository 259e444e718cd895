/*
 * Supplies 16x16 badge images for completion list entries. Each badge is a rounded square in the
 * colour set for its completion kind, with a centred white letter. The first call to either public
 * GetIcon builds every image from the Definitions table into a shared cache, plus one extra image
 * for read-only properties, and later calls only look them up. The read-only flag picks a
 * different image only when the kind is Property, and a kind missing from the table yields null.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

public static class CompletionIcons
{
    /// <summary>
    /// Keyed by kind and read-only flag. Only (Property, true) is ever stored with the flag set, so
    /// lookups fold the flag to false for every other kind.
    /// </summary>
    private static readonly Dictionary<(CompletionItemKind Kind, bool IsReadonlyProperty), DrawingImage> Cache = new();
    private static bool _initialized;

    private static readonly (CompletionItemKind Kind, string Letter, string HexColour)[] Definitions =
    [
        (CompletionItemKind.Method,    "M", "#652D90"),
        (CompletionItemKind.Sub,       "S", "#652D90"),
        (CompletionItemKind.Property,  "P", "#2B7DB5"),
        (CompletionItemKind.Variable,  "V", "#007F7F"),
        (CompletionItemKind.Type,      "T", "#C27D2A"),
        (CompletionItemKind.Namespace, "N", "#6B8E23"),
        (CompletionItemKind.Keyword,   "K", "#6E6E6E"),
        (CompletionItemKind.Constant,  "C", "#2B4F8A"),
        (CompletionItemKind.Event,     "E", "#C5961E"),
    ];

    public static IImage? GetIcon(CompletionItem item)
    {
        return GetIcon(item.Kind, item.IsReadonlyProperty);
    }

    public static IImage? GetIcon(CompletionItemKind kind)
    {
        return GetIcon(kind, isReadonlyProperty: false);
    }

    private static IImage? GetIcon(CompletionItemKind kind, bool isReadonlyProperty)
    {
        // Builds lazily, so the drawing objects are created only once an icon is first asked for.
        // The flag is set only after BuildAll has filled the cache.
        if (!_initialized)
        {
            BuildAll();
            _initialized = true;
        }
        // For example, (Method, true) is looked up as (Method, false) and gets the plain M badge,
        // while a kind absent from Definitions gets null.
        return Cache.GetValueOrDefault((kind, isReadonlyProperty && kind == CompletionItemKind.Property));
    }

    private static void BuildAll()
    {
        foreach (var (kind, letter, hex) in Definitions)
            Cache[(kind, false)] = BuildIcon(letter, Color.Parse(hex));

        // Uses the same colour string as the Property row, so the read-only variant matches the
        // plain P badge.
        Cache[(CompletionItemKind.Property, true)] = BuildReadonlyPropertyIcon(Color.Parse("#2B7DB5"));
    }

    private static DrawingImage BuildIcon(string letter, Color colour)
    {
        var bg = new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(0, 0, 16, 16), 3, 3),
            Brush = new SolidColorBrush(colour),
        };

        var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
        var ft = new FormattedText(letter, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 11, Brushes.White);
        // Centres the letter by offsetting half the spare space on each axis. For example, text 7
        // wide and 13 high starts at (4.5, 1.5) inside the 16-unit square.
        var textGeom = ft.BuildGeometry(new Point((16 - ft.Width) / 2, (16 - ft.Height) / 2));

        var text = new GeometryDrawing
        {
            Geometry = textGeom,
            Brush = Brushes.White,
        };

        // The background is added before the letter because later children are drawn on top.
        var group = new DrawingGroup();
        group.Children.Add(bg);
        group.Children.Add(text);
        return new DrawingImage(group);
    }

    /// <summary>
    /// Layers are painted in order: a coloured rounded square, a white path, a white rounded
    /// rectangle, and then two small shapes in the badge colour over that rectangle.
    /// </summary>
    private static DrawingImage BuildReadonlyPropertyIcon(Color colour)
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(0, 0, 16, 16), 3, 3),
            Brush = new SolidColorBrush(colour),
        });

        group.Children.Add(new GeometryDrawing
        {
            Geometry = Geometry.Parse("M5.25,7.7 L5.25,5.85 C5.25,3.8 6.35,2.75 8,2.75 C9.65,2.75 10.75,3.8 10.75,5.85 L10.75,7.7 L9.35,7.7 L9.35,5.85 C9.35,4.7 8.85,4.1 8,4.1 C7.15,4.1 6.65,4.7 6.65,5.85 L6.65,7.7 Z"),
            Brush = Brushes.White,
        });

        group.Children.Add(new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(4.25, 7.1, 7.5, 5.9), 1.2, 1.2),
            Brush = Brushes.White,
        });

        // One brush is shared by the two final shapes, so they show the badge colour against the
        // white rectangle beneath them.
        var keyBrush = new SolidColorBrush(colour);
        group.Children.Add(new GeometryDrawing
        {
            Geometry = new EllipseGeometry(new Rect(7.15, 9.05, 1.7, 1.7)),
            Brush = keyBrush,
        });
        group.Children.Add(new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(7.55, 10.2, 0.9, 1.6), 0.25, 0.25),
            Brush = keyBrush,
        });

        return new DrawingImage(group);
    }
}
