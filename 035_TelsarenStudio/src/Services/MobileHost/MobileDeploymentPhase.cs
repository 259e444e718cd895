/*
 * Mobile deployment phases in ascending order: compile, stage, build, install, launch.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileDeploymentPhase
{
    Compile = 0,
    Stage = 1,
    Build = 2,
    Install = 3,
    Launch = 4,
}
