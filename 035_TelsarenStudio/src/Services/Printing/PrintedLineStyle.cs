/*
 * Style of a printed line: body text or an item header.
 */
namespace Telsaren.Studio.Services.Printing;

public enum PrintedLineStyle
{
    Body = 0,
    ItemHeader = 1,
}
