/*
 * Where the selected Xcode came from, including a conflict between sources.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileXcodeSelectionSource
{
    None = 0,
    System = 1,
    EnvironmentOverride = 2,
    Conflict = 3,
    StudioChoice = 4,
}
