/*
 * Holds one parsed Avalonia geometry per navigator icon kind and hands it out through Get. Each
 * path string is parsed once, when the static fields initialise on first use of the class, so
 * lookups never parse and always return the same instance. If any string fails to parse, every
 * access to the class fails with a TypeInitializationException. The paths do not share one
 * coordinate box: most lie within about 2 to 14 units, while WorkerProject and PuzzlePiece span
 * about 2 to 22, so matching sizes depend on how the consumer scales them.
 */
using Avalonia.Media;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Pre-parsed <see cref="Geometry"/> path data for every
/// <see cref="NavigatorIconKind"/>. Geometries are immutable and can be used
/// in any number of visual trees at once, which makes them cheap to share
/// globally.
/// </summary>
public static class NavigatorIconGeometries
{
    #region [ VS Code-style vector icons ]

    /// <summary>
    /// A closed rectangle mixed with open subpaths; the open segments enclose no area, so they
    /// appear only when the geometry is stroked.
    /// </summary>
    private static readonly Geometry Solution =
        Geometry.Parse("M2.4,5.1 L13.6,5.1 L13.6,12.4 L2.4,12.4 Z M5.3,5.1 L5.3,3.5 L10.7,3.5 L10.7,5.1 M2.4,7.6 L13.6,7.6 M7,7.6 L7,9.1 L9,9.1 L9,7.6");
    /// <summary>
    /// Pairs such as M4.4,4.4 L4.45,4.4 are segments only 0.05 units long; they show as dots only
    /// when stroked with caps that reach past the segment ends, such as round or square caps.
    /// </summary>
    private static readonly Geometry Project =
        Geometry.Parse("M2.8,3.2 L13.2,3.2 L13.2,12.8 L2.8,12.8 Z M2.8,5.6 L13.2,5.6 M4.4,4.4 L4.45,4.4 M6,4.4 L6.05,4.4 M5.8,8 L8,6.7 L10.2,8 L10.2,10.4 L8,11.7 L5.8,10.4 Z M5.8,8 L8,9.3 M10.2,8 L8,9.3 M8,9.3 L8,11.7");
    /// <summary>
    /// Frame, header line and dot pair resemble Window's but use their own numbers (frame top 3.3
    /// rather than 3.4, dots at y 4.6 rather than 4.7), so editing one icon leaves the other
    /// unchanged.
    /// </summary>
    private static readonly Geometry CommandLineProject =
        Geometry.Parse("M2.5,3.3 L13.5,3.3 L13.5,12.7 L2.5,12.7 Z M2.5,5.8 L13.5,5.8 M4.2,4.6 L4.25,4.6 M5.8,4.6 L5.85,4.6 M4.3,8 L6.2,9.3 L4.3,10.6 M7.4,10.7 L11,10.7");
    /// <summary>
    /// Made only of closed contours in space-separated cubic-curve syntax, on the larger 24-unit
    /// scale. Each outer contour is paired with a smaller inner one, so whether the inner ones cut
    /// holes depends on the fill rule and on each contour's winding direction.
    /// </summary>
    private static readonly Geometry WorkerProject =
        Geometry.Parse("M19 2C20.6569 2 22 3.34315 22 5C22 6.65685 20.6569 8 19 8C18.4435 8 17.9243 7.84513 17.4775 7.58105L14.5811 10.4766C14.8454 10.9235 15 11.4432 15 12C15 12.5562 14.8449 13.0749 14.5811 13.5215L17.4775 16.418C17.9242 16.154 18.4436 16 19 16C20.6569 16 22 17.3431 22 19C22 20.6569 20.6569 22 19 22C17.3431 22 16 20.6569 16 19C16 18.4441 16.1535 17.9249 16.417 17.4785L13.5205 14.582C13.0742 14.8454 12.5558 15 12 15C11.4432 15 10.9235 14.8454 10.4766 14.5811L7.58105 17.4775C7.84513 17.9243 8 18.4435 8 19C8 20.6569 6.65685 22 5 22C3.34315 22 2 20.6569 2 19C2 17.3431 3.34315 16 5 16C5.55558 16 6.07429 16.1538 6.52051 16.417L9.41699 13.5195C9.15402 13.0735 9 12.5553 9 12C9 11.4441 9.15349 10.9249 9.41699 10.4785L6.52051 7.58203C6.07419 7.84543 5.55576 8 5 8C3.34315 8 2 6.65685 2 5C2 3.34315 3.34315 2 5 2C6.65685 2 8 3.34315 8 5C8 5.55624 7.84487 6.07491 7.58105 6.52148L10.4775 9.41797C10.9242 9.15405 11.4436 9 12 9C12.5553 9 13.0735 9.15402 13.5195 9.41699L16.417 6.52051C16.1538 6.07429 16 5.55558 16 5C16 3.34315 17.3431 2 19 2ZM5 17.5C4.17157 17.5 3.5 18.1716 3.5 19C3.5 19.8284 4.17157 20.5 5 20.5C5.82843 20.5 6.5 19.8284 6.5 19C6.5 18.1716 5.82843 17.5 5 17.5ZM19 17.5C18.1716 17.5 17.5 18.1716 17.5 19C17.5 19.8284 18.1716 20.5 19 20.5C19.8284 20.5 20.5 19.8284 20.5 19C20.5 18.1716 19.8284 17.5 19 17.5ZM12 10.5C11.1716 10.5 10.5 11.1716 10.5 12C10.5 12.8284 11.1716 13.5 12 13.5C12.8284 13.5 13.5 12.8284 13.5 12C13.5 11.1716 12.8284 10.5 12 10.5ZM5 3.5C4.17157 3.5 3.5 4.17157 3.5 5C3.5 5.82843 4.17157 6.5 5 6.5C5.82843 6.5 6.5 5.82843 6.5 5C6.5 4.17157 5.82843 3.5 5 3.5ZM19 3.5C18.1716 3.5 17.5 4.17157 17.5 5C17.5 5.82843 18.1716 6.5 19 6.5C19.8284 6.5 20.5 5.82843 20.5 5C20.5 4.17157 19.8284 3.5 19 3.5Z");
    private static readonly Geometry Shared =
        Geometry.Parse("M3,7 L5,7 L5,9 L3,9 Z M10.8,3 L13,3 L13,5.2 L10.8,5.2 Z M10.8,10.8 L13,10.8 L13,13 L10.8,13 Z M5,7.4 L10.8,4.8 M5,8.6 L10.8,11.2");
    private static readonly Geometry Folder =
        Geometry.Parse("M2.2,5.2 L6.1,5.2 L7.1,6.4 L13.8,6.4 L13.8,12.2 L2.2,12.2 Z M2.2,5.2 L2.2,4.2 L5.8,4.2 L6.8,5.5");
    /// <summary>
    /// Both rectangles are wound the same way (top-left, top-right, bottom-right, bottom-left), so
    /// under a nonzero fill the inner one adds nothing and the square is solid; under an even-odd
    /// fill the inner square becomes a hole.
    /// </summary>
    private static readonly Geometry Cube =
        Geometry.Parse("M3.2,3.2 L12.8,3.2 L12.8,12.8 L3.2,12.8 Z M5.3,5.3 L10.7,5.3 L10.7,10.7 L5.3,10.7 Z");
    private static readonly Geometry WireframeCube =
        Geometry.Parse("M3.3,5 L8,2.5 L12.7,5 L12.7,10 L8,12.5 L3.3,10 Z M5.5,6.2 L8,4.9 L10.5,6.2 L10.5,8.8 L8,10.1 L5.5,8.8 Z M3.3,5 L5.5,6.2 M12.7,5 L10.5,6.2 M12.7,10 L10.5,8.8 M3.3,10 L5.5,8.8");
    /// <summary>
    /// The outer circle is four cubic curves through (8,2), (14,8), (8,14) and (2,8); the two
    /// meridian strokes are open curves from top to bottom, so they show only when stroked.
    /// </summary>
    private static readonly Geometry Globe =
        Geometry.Parse("M8,2 C11.3,2 14,4.7 14,8 C14,11.3 11.3,14 8,14 C4.7,14 2,11.3 2,8 C2,4.7 4.7,2 8,2 Z M2.8,6 L13.2,6 M2.8,10 L13.2,10 M8,2 C9.45,3.55 10.2,5.65 10.2,8 C10.2,10.35 9.45,12.45 8,14 M8,2 C6.55,3.55 5.8,5.65 5.8,8 C5.8,10.35 6.55,12.45 8,14");
    /// <summary>
    /// Each bullet is a segment 0.1 units long, twice the length of the dots in Project and Window,
    /// and like them appears only under a stroke with extending caps.
    /// </summary>
    private static readonly Geometry List =
        Geometry.Parse("M4,4 L4.1,4 M6,4 L12.5,4 M4,8 L4.1,8 M6,8 L12.5,8 M4,12 L4.1,12 M6,12 L10.5,12");
    private static readonly Geometry Window =
        Geometry.Parse("M2.5,3.4 L13.5,3.4 L13.5,12.6 L2.5,12.6 Z M2.5,6 L13.5,6 M4.2,4.7 L4.25,4.7 M5.8,4.7 L5.85,4.7");
    private static readonly Geometry Container =
        Geometry.Parse("M2.5,3.4 L13.5,3.4 L13.5,12.6 L2.5,12.6 Z M2.5,6 L13.5,6 M6,6 L6,12.6 M8,8 L11.5,8 M8,10.5 L10.5,10.5");
    private static readonly Geometry MenuBar =
        Geometry.Parse("M2.2,3.6 L13.8,3.6 M3.6,3.6 L3.6,5.4 M6.6,3.6 L6.6,5.4 M9.6,3.6 L9.6,5.4 M3.6,5.4 L8.8,5.4 L8.8,12.6 L3.6,12.6 Z M4.8,7.2 L7.6,7.2 M4.8,9.2 L7.6,9.2 M4.8,11.2 L6.8,11.2");
    private static readonly Geometry Toolbar =
        Geometry.Parse("M2.4,4.2 L13.6,4.2 L13.6,11.8 L2.4,11.8 Z M4.2,6.2 L6.6,6.2 L6.6,9.8 L4.2,9.8 Z M8.3,6.2 L11.8,6.2 M8.3,8 L11,8 M8.3,9.8 L10.2,9.8");
    /// <summary>
    /// Starts with Window's exact frame, header and dots, then adds a small globe centred at
    /// (8,9.2) with radius 2.8, taken from its top point at y 6.4 and its right point at x 10.8.
    /// </summary>
    private static readonly Geometry WebProject =
        Geometry.Parse("M2.5,3.4 L13.5,3.4 L13.5,12.6 L2.5,12.6 Z M2.5,6 L13.5,6 M4.2,4.7 L4.25,4.7 M5.8,4.7 L5.85,4.7 M8,6.4 C9.55,6.4 10.8,7.65 10.8,9.2 C10.8,10.75 9.55,12 8,12 C6.45,12 5.2,10.75 5.2,9.2 C5.2,7.65 6.45,6.4 8,6.4 Z M5.4,9.2 L10.6,9.2 M8,6.4 C9.1,7.5 9.6,8.4 9.6,9.2 C9.6,10 9.1,10.9 8,12 M8,6.4 C6.9,7.5 6.4,8.4 6.4,9.2 C6.4,10 6.9,10.9 8,12");
    /// <summary>
    /// Its page outline is a separate near-copy of File's (fold at x 9.6 rather than 9.5, edges at
    /// 2.6 and 13.4 rather than 2.5 and 13.5), not shared with it.
    /// </summary>
    private static readonly Geometry WebPage =
        Geometry.Parse("M4,2.6 L9.6,2.6 L12,5 L12,13.4 L4,13.4 Z M9.6,2.6 L9.6,5 L12,5 M6.9,6.7 C8,6.7 8.9,7.6 8.9,8.7 C8.9,9.8 8,10.7 6.9,10.7 C5.8,10.7 4.9,9.8 4.9,8.7 C4.9,7.6 5.8,6.7 6.9,6.7 Z M5,8.7 L8.8,8.7 M6.9,6.7 C7.5,7.4 7.8,8.1 7.8,8.7 C7.8,9.3 7.5,10 6.9,10.7 M6.9,6.7 C6.3,7.4 6,8.1 6,8.7 C6,9.3 6.3,10 6.9,10.7");
    /// <summary>
    /// Uses H and V for straight edges and quadratic Q curves for the corners; each corner's radius
    /// is 1.1, for example from x 4.2 to 5.3 at the top left.
    /// </summary>
    private static readonly Geometry MobilePage =
        Geometry.Parse("M5.3,2.4 H10.7 Q11.8,2.4 11.8,3.5 V12.5 Q11.8,13.6 10.7,13.6 H5.3 Q4.2,13.6 4.2,12.5 V3.5 Q4.2,2.4 5.3,2.4 Z M7,11.3 H9");
    private static readonly Geometry Image =
        Geometry.Parse("M2.5,3.4 L13.5,3.4 L13.5,12.6 L2.5,12.6 Z M4,10.4 L6.4,7.9 L8.2,9.5 L9.6,8.2 L12,10.8 M10.8,5.5 L10.85,5.5");
    private static readonly Geometry File =
        Geometry.Parse("M4,2.5 L9.5,2.5 L12,5 L12,13.5 L4,13.5 Z M9.5,2.5 L9.5,5 L12,5");
    private static readonly Geometry Audio =
        Geometry.Parse("M9.5,3 L12.5,2.2 L12.5,8.8 C12.1,8.5 11.5,8.4 10.9,8.6 C9.9,8.9 9.3,9.7 9.6,10.5 C9.9,11.3 10.9,11.5 11.8,11.1 C12.3,10.8 12.5,10.3 12.5,9.6 M9.5,3 L9.5,10.6 C9.1,10.3 8.4,10.2 7.8,10.4 C6.8,10.7 6.2,11.5 6.5,12.3 C6.8,13.1 7.8,13.3 8.7,12.9 C9.2,12.6 9.5,12.1 9.5,11.4");
    /// <summary>
    /// On the same 24-unit scale as WorkerProject, as one outer and one inner closed contour, so
    /// its look under a fill depends on the fill rule and winding. Runs of very short L segments
    /// between close points stand in for the rounded joints.
    /// </summary>
    private static readonly Geometry PuzzlePiece =
        Geometry.Parse("M13 2.00423C14.5977 2.00423 15.9037 3.25315 15.994 4.82327L15.999 4.999L18.25 5C19.1172 5 19.837 5.63072 19.9758 6.45858L19.9942 6.60663L20 6.75018L19.9991 10.5012L18.0015 10.5013C17.2579 10.5013 16.6353 11.0445 16.5215 11.7403L16.5062 11.8725L16.5015 12.0013C16.5015 12.7449 17.0446 13.3675 17.7405 13.4813L17.8727 13.4965L18.0014 13.5013L19.9991 13.5012L20 17.2526C20 18.1708 19.2929 18.9238 18.3934 18.9968L18.2499 19.0026L15.999 19.002L15.9949 19.1747C15.9106 20.6305 14.7881 21.8078 13.3567 21.9774L13.1763 21.9933L13 21.9984C11.4023 21.9984 10.0963 20.7495 10.0051 19.1779L10 19.002L7.75 19.0026C6.88283 19.0026 6.16298 18.3719 6.02417 17.5443L6.0058 17.3963L6 17.2528L5.999 15.001L5.836 14.9962C4.38017 14.9119 3.20285 13.7894 3.03326 12.3581L3.01736 12.1776L3.01227 12.0013C3.01227 10.4036 4.26119 9.09765 5.83593 9.0064L5.999 9.001L6 6.75C6 5.88283 6.63072 5.16298 7.45831 5.02418L7.60631 5.0058L7.74981 5L9.999 4.999L10.0051 4.82796C10.0894 3.37214 11.2119 2.19482 12.6432 2.02523L12.8237 2.00933L13 2.00423ZM13 3.50423C12.2203 3.50423 11.5795 4.09912 11.5069 4.86039L11.5 5.00497L11.4985 6.49904L7.75 6.5C7.63165 6.5 7.53251 6.58223 7.5066 6.69279L7.5 6.75018L7.49909 10.5012L6.01227 10.5013C5.18384 10.5013 4.51227 11.1729 4.51227 12.0013C4.51227 12.781 5.10716 13.4218 5.86775 13.4944L6.01219 13.5013L7.49909 13.5012L7.5 17.2526C7.5 17.371 7.58223 17.4701 7.69261 17.496L7.7499 17.5026L11.4985 17.5021L11.5 18.9984C11.5 19.8268 12.1716 20.4984 13 20.4984C13.7797 20.4984 14.4204 19.9035 14.4931 19.1434L14.5 18.9991L14.4985 17.5021L18.25 17.5026C18.3683 17.5026 18.4675 17.4204 18.4934 17.3101L18.5 17.2528L18.499 15L17.9762 15.0009L17.7968 14.9944C16.2855 14.8922 15.0927 13.6769 15.0068 12.1532L15.0019 11.976L15.0084 11.7967C15.1105 10.2854 16.3258 9.09259 17.827 9.00631L18.0014 9.00131L18.499 9.001L18.5 6.75C18.5 6.65532 18.4474 6.57294 18.3697 6.5305L18.3072 6.5066L18.2498 6.5L14.4985 6.49904L14.5 5.00423C14.5 4.17581 13.8284 3.50423 13 3.50423Z");

    #endregion

    /// <summary>
    /// Pre-parsed geometry for <paramref name="iconKind"/>, or <see langword="null"/>
    /// when the kind has no geometry.
    /// </summary>
    public static Geometry? Get(NavigatorIconKind iconKind)
    {
        // Each of the 21 fields is returned by exactly one arm. Any kind without an arm falls to
        // the discard and yields null, so a new icon needs both a field and an arm here.
        return iconKind switch
        {
            NavigatorIconKind.Solution => Solution,
            NavigatorIconKind.Project => Project,
            NavigatorIconKind.CommandLineProject => CommandLineProject,
            NavigatorIconKind.WorkerProject => WorkerProject,
            NavigatorIconKind.WebProject => WebProject,
            NavigatorIconKind.Shared => Shared,
            NavigatorIconKind.Folder => Folder,
            NavigatorIconKind.Cube => Cube,
            NavigatorIconKind.WireframeCube => WireframeCube,
            NavigatorIconKind.Globe => Globe,
            NavigatorIconKind.List => List,
            NavigatorIconKind.Window => Window,
            NavigatorIconKind.Container => Container,
            NavigatorIconKind.MenuBar => MenuBar,
            NavigatorIconKind.Toolbar => Toolbar,
            NavigatorIconKind.WebPage => WebPage,
            NavigatorIconKind.MobilePage => MobilePage,
            NavigatorIconKind.Image => Image,
            NavigatorIconKind.File => File,
            NavigatorIconKind.Audio => Audio,
            NavigatorIconKind.PuzzlePiece => PuzzlePiece,
            _ => null
        };
    }
}
