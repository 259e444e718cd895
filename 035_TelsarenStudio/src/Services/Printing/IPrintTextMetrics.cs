/*
 * Text measurement for printing: one line height and a width for each string.
 */
namespace Telsaren.Studio.Services.Printing;

public interface IPrintTextMetrics
{
    double LineHeight { get; }

    double MeasureWidth(string text);
}
