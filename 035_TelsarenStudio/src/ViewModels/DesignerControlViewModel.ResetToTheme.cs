namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The inspector's "reset to theme" commands: the fonts go back to their type defaults without being
/// marked as set, so the control inherits the application theme again.
/// </summary>
public partial class DesignerControlViewModel
{
    public void ResetTypographyToTheme() => ResetToTheme(
        (nameof(FontSize), () => FontSize = DefaultFontSize),
        (nameof(FontName), () => FontName = ""),
        (nameof(Bold), () => Bold = false),
        (nameof(Italic), () => Italic = false));

    public void ResetChartFontsToTheme() => ResetToTheme(
        (nameof(ChartTitleFontName), () => ChartTitleFontName = ""),
        (nameof(ChartTitleFontSize), () => ChartTitleFontSize = 0),
        (nameof(ChartLegendFontName), () => ChartLegendFontName = ""),
        (nameof(ChartLegendFontSize), () => ChartLegendFontSize = 0));

    private void ResetToTheme(params (string Property, Action Reset)[] fields)
    {
        RunWithoutDesignerPropertyTracking(() =>
        {
            foreach (var (property, reset) in fields)
            {
                ClearExplicitDesignerProperty(property);
                reset();
            }
        });
    }
}
