/*
 * Categories of privacy-relevant API use, with FileTimestamp as the zero default.
 */
namespace Telsaren.Studio.Models;

public enum MobilePrivacyApiCategory
{
    FileTimestamp = 0,
    SystemBootTime = 1,
    DiskSpace = 2,
    ActiveKeyboards = 3,
    UserDefaults = 4,
}
