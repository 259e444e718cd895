/*
 * Keeps one minimum macOS requirement, 14.0, in four forms: a short label, longer display text, a
 * plist string and a comparable Version.
 */
namespace Telsaren.Studio.Services;

public static class PlatformRequirements
{
    public const string MinimumMacOsVersionLabel = "macOS 14+";
    public const string MinimumMacOsVersionDisplay = "macOS 14 Sonoma or later";
    public const string MinimumMacOsVersionPlist = "14.0";
    public static readonly Version MinimumMacOsVersion = new(14, 0);
}
