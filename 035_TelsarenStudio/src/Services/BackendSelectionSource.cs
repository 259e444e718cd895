/*
 * Where a backend choice came from: release default, project setting, command line, or ineligible
 * target.
 */
namespace Telsaren.Studio.Services;

internal enum BackendSelectionSource
{
    ReleaseDefault = 0,
    ProjectSetting = 1,
    CommandLine = 2,
    IneligibleTarget = 3,
}
