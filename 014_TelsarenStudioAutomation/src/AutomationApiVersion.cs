/*
 * Holds the automation API version as numeric major and minor parts plus their string form.
 */
namespace Telsaren.Studio.Automation;

public static class AutomationApiVersion
{
    public const int Major = 1;
    public const int Minor = 2;
    public const string Current = "1.2";
}
