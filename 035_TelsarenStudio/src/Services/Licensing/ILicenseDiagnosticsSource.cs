/*
 * Reports the stored license state for diagnostics.
 */
namespace Telsaren.Studio.Services.Licensing;

internal interface ILicenseDiagnosticsSource
{
    LicenseStorageState GetStorageState();
}
