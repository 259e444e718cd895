/*
 * Holds the brushes and pens the editor, gutter margins and terminal draw with, as static
 * properties that start with built-in defaults. Refresh replaces every property at once by looking
 * up a named colour resource on the current Application for the resolved theme variant. Each key
 * falls back to its own default when the resource is missing or is not a Color. The one exception
 * is the selection brush, which also accepts a brush resource. IsDarkTheme and Refresh resolve the
 * variant the same way.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Resolves editor chrome colours and text outline pens from the active
/// Avalonia theme resources. Call <see cref="Refresh"/> after theme changes.
/// </summary>
public static class EditorTheme
{
    /// <summary>
    /// These initializer values apply only until Refresh first runs with an Application. Some
    /// differ from Refresh's fallbacks: the gutter starts Transparent but falls back to LightGray,
    /// and the search backgrounds start opaque but fall back to translucent colours.
    /// </summary>
    public static IBrush GutterBackground { get; private set; } = Brushes.Transparent;

    public static IBrush BreakpointFill { get; private set; } = Brushes.Red;

    public static Pen BreakpointConditionalStroke { get; private set; } = new Pen(Brushes.Red, 1.5);

    public static IBrush CurrentLineArrowFill { get; private set; } = Brushes.Yellow;

    public static Pen CurrentLineArrowStroke { get; private set; } = new Pen(Brushes.Olive, 1);

    public static IBrush ErrorMarkerFill { get; private set; } = Brushes.Red;

    public static Pen ErrorMarkerStroke { get; private set; } = new Pen(Brushes.DarkRed, 1);

    public static IBrush WarningMarkerFill { get; private set; } = Brushes.Goldenrod;

    public static Pen WarningMarkerStroke { get; private set; } = new Pen(Brushes.DarkGoldenrod, 1);

    public static IBrush GitAddedMarker { get; private set; } = Brushes.Green;

    public static IBrush GitModifiedMarker { get; private set; } = Brushes.Blue;

    public static IBrush GitDeletedMarker { get; private set; } = Brushes.Red;

    public static IBrush SearchMatchBackground { get; private set; } = Brushes.Yellow;

    public static IBrush SearchCurrentMatchBackground { get; private set; } = Brushes.Orange;

    /// <summary>Matching bracket-pair tint behind the bracket characters.</summary>
    public static IBrush ParenthesisPairHighlight { get; private set; } =
        new SolidColorBrush(Color.FromArgb(96, 58, 140, 255));

    public static IBrush GhostTextForeground { get; private set; } = Brushes.Gray;

    public static IBrush DebugLineHighlight { get; private set; } = Brushes.Yellow;

    public static IBrush CaretLineHighlight { get; private set; } =
        new SolidColorBrush(Color.FromArgb(20, 0, 0, 0));

    public static IBrush TextSelection { get; private set; } =
        new SolidColorBrush(Color.FromRgb(180, 213, 255));

    /// <summary>
    /// Exposed alongside WrapGuidePen so callers that need the raw colour get the same value the
    /// pen was built from.
    /// </summary>
    public static Color WrapGuideColour { get; private set; } = Color.FromArgb(48, 0, 0, 0);

    public static IPen WrapGuidePen { get; private set; } =
        new Pen(new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)));

    public static IBrush TerminalForeground { get; private set; } = Brushes.White;

    public static IBrush TerminalBackground { get; private set; } = Brushes.Black;

    public static IBrush TerminalSelection { get; private set; } = Brushes.Blue;

    public static IBrush TerminalCursor { get; private set; } = Brushes.White;

    /// <summary>
    /// Re-reads colour resources from the application. Safe to call before the
    /// application finishes styling (falls back to defaults if unavailable).
    /// </summary>
    public static void Refresh()
    {
        var app = Application.Current;
        // With no Application, Refresh returns at once and every property keeps its previous
        // value.
        if (app is null)
            return;

        // Resolved once so that every lookup below reads the same variant.
        var variant = ResolveThemeVariant(app);

        // Each assignment creates a new brush or pen. Code that cached an earlier instance keeps
        // the old colour and must re-read the property after Refresh.
        GutterBackground = new SolidColorBrush(GetColour(app, variant,
            "GutterBackgroundColor", Colors.LightGray));
        BreakpointFill = new SolidColorBrush(GetColour(app, variant,
            "BreakpointFillColor", Colors.Red));
        BreakpointConditionalStroke = new Pen(
            new SolidColorBrush(GetColour(app, variant,
                "BreakpointConditionalStrokeColor", Colors.Red)), 1.5);
        CurrentLineArrowFill = new SolidColorBrush(GetColour(app, variant,
            "CurrentLineArrowFillColor", Colors.Yellow));
        CurrentLineArrowStroke = new Pen(
            new SolidColorBrush(GetColour(app, variant,
                "CurrentLineArrowStrokeColor", Colors.Olive)), 1);
        ErrorMarkerFill = new SolidColorBrush(GetColour(app, variant,
            "ErrorMarkerFillColor", Colors.Red));
        ErrorMarkerStroke = new Pen(
            new SolidColorBrush(GetColour(app, variant,
                "ErrorMarkerStrokeColor", Colors.DarkRed)), 1);
        WarningMarkerFill = new SolidColorBrush(GetColour(app, variant,
            "WarningMarkerFillColor", Colors.Goldenrod));
        WarningMarkerStroke = new Pen(
            new SolidColorBrush(GetColour(app, variant,
                "WarningMarkerStrokeColor", Colors.DarkGoldenrod)), 1);
        GitAddedMarker = new SolidColorBrush(GetColour(app, variant,
            "GitAddedMarkerColor", Colors.Green));
        GitModifiedMarker = new SolidColorBrush(GetColour(app, variant,
            "GitModifiedMarkerColor", Colors.Blue));
        GitDeletedMarker = new SolidColorBrush(GetColour(app, variant,
            "GitDeletedMarkerColor", Colors.Red));
        SearchMatchBackground = new SolidColorBrush(GetColour(app, variant,
            "SearchMatchBackgroundColor", Color.FromArgb(80, 255, 200, 0)));
        SearchCurrentMatchBackground = new SolidColorBrush(GetColour(app, variant,
            "SearchCurrentMatchBackgroundColor", Color.FromArgb(120, 255, 150, 0)));
        ParenthesisPairHighlight = new SolidColorBrush(GetColour(app, variant,
            "ParenthesisPairHighlightColor", Color.FromArgb(96, 58, 140, 255)));
        GhostTextForeground = new SolidColorBrush(GetColour(app, variant,
            "GhostTextForegroundColor", Color.FromArgb(128, 140, 140, 140)));
        DebugLineHighlight = new SolidColorBrush(GetColour(app, variant,
            "DebugLineHighlightColor", Color.FromArgb(60, 255, 220, 50)));
        CaretLineHighlight = new SolidColorBrush(GetColour(app, variant,
            "CaretLineHighlightColor", Color.FromArgb(20, 0, 0, 0)));
        // Only the Dark variant gets the darker blue. Light and any custom variant get the pale
        // blue.
        var selectionDefault = variant == ThemeVariant.Dark
            ? new SolidColorBrush(Color.FromRgb(0, 102, 204))
            : new SolidColorBrush(Color.FromRgb(180, 213, 255));
        // This lookup alone goes through GetBrush, so the resource may be either a brush, used as
        // is, or a Color, which is wrapped in a new brush.
        TextSelection = GetBrush(app, variant, "TextBoxSelectionBrush", selectionDefault);
        WrapGuideColour = GetColour(app, variant, "WrapGuideColor",
            Color.FromArgb(48, 0, 0, 0));
        // Built from the WrapGuideColour assigned just above, so the pen and the colour always
        // agree. Moving this line earlier would build the pen from the previous colour.
        WrapGuidePen = new Pen(new SolidColorBrush(WrapGuideColour));

        TerminalForeground = new SolidColorBrush(GetColour(app,
            variant,
            "TerminalForegroundColor",
            Colors.White));
        TerminalBackground = new SolidColorBrush(GetColour(app,
            variant,
            "TerminalBackgroundColor",
            Colors.Black));
        TerminalSelection = new SolidColorBrush(GetColour(app,
            variant,
            "TerminalSelectionColor",
            Color.FromArgb(80, 58, 140, 255)));
        TerminalCursor = new SolidColorBrush(GetColour(app,
            variant,
            "TerminalCursorColor",
            Colors.White));
    }

    public static bool IsDarkTheme()
    {
        var app = Application.Current;
        // Returns false when there is no Application. Otherwise it uses the same rule as Refresh,
        // so a Default request follows the rendered variant.
        return app is not null && ResolveThemeVariant(app) == ThemeVariant.Dark;
    }

    private static Color GetColour(
        Application app,
        ThemeVariant variant,
        string key,
        Color fallback)
    {
        // Only a value of type Color is accepted. A key that exists but holds a brush or any other
        // type still yields the fallback.
        if (app.TryGetResource(key, variant, out var value) &&
            value is Color color)
        {
            return color;
        }

        return fallback;
    }

    private static IBrush GetBrush(
        Application app,
        ThemeVariant variant,
        string key,
        IBrush fallback)
    {
        if (!app.TryGetResource(key, variant, out var value))
            return fallback;

        // A Color resource becomes a new SolidColorBrush. A value of any other type gives the
        // fallback, just as a missing key does.
        return value switch
        {
            IBrush brush => brush,
            Color c => new SolidColorBrush(c),
            _ => fallback
        };
    }

    /// <summary>
    /// Use the theme the app is actually rendering, not the system default when
    /// <see cref="Application.RequestedThemeVariant"/> is Default.
    /// </summary>
    private static ThemeVariant ResolveThemeVariant(Application app)
    {
        var requested = app.RequestedThemeVariant;
        // An explicit Dark or Light request is returned unchanged. Anything else, including
        // Default, defers to ActualThemeVariant.
        if (requested == ThemeVariant.Dark || requested == ThemeVariant.Light)
            return requested;
        return app.ActualThemeVariant;
    }
}
