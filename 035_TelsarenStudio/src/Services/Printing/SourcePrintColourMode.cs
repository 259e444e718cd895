/*
 * Colour mode for printed source: automatic, theme, or monochrome.
 */
namespace Telsaren.Studio.Services.Printing;

public enum SourcePrintColourMode
{
    Auto = 0,
    Theme = 1,
    Monochrome = 2,
}
