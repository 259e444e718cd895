/*
 * Mobile readiness recovery actions, from recheck to using a configured Mac.
 */
namespace Telsaren.Studio.Services;

internal enum MobileReadinessRecoveryAction
{
    Recheck = 0,
    RepairStudio = 1,
    SelectMobilePreview = 2,
    UseConfiguredMac = 3,
}
