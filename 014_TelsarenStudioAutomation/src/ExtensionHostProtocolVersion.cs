/*
 * Holds the extension host protocol version as a single integer.
 */
namespace Telsaren.Studio.Automation;

public static class ExtensionHostProtocolVersion
{
    public const int Current = 1;
}
