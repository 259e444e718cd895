/*
 * Where a dotnet candidate was found, from studio choice to Path.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileDotnetCandidateSource
{
    StudioChoice = 0,
    ManagedInstallation = 1,
    EnvironmentVariable = 2,
    WellKnown = 3,
    Path = 4,
}
