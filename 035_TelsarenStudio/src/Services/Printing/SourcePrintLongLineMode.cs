/*
 * How printing handles long source lines: wrap or truncate.
 */
namespace Telsaren.Studio.Services.Printing;

public enum SourcePrintLongLineMode
{
    Wrap = 0,
    Truncate = 1,
}
