/*
 * Toolchain actions: install, repair, or roll back.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileToolchainAction
{
    Install = 0,
    Repair = 1,
    Rollback = 2,
}
