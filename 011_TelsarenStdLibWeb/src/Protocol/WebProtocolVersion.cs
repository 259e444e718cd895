/*
 * Current web protocol version number, set to 43.
 */
namespace Telsaren.StdLib.Web.Protocol;

public static class WebProtocolVersion
{
    public const int Current = 43;
}
