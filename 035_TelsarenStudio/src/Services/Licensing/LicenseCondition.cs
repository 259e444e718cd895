/*
 * Overall license condition, from not configured through active to offline or invalid key;
 * NotConfigured is the zero default.
 */
namespace Telsaren.Studio.Services.Licensing;

public enum LicenseCondition
{
    NotConfigured = 0,
    NoActivation = 1,
    Active = 2,
    RemoteActivationMissing = 3,
    ActivationLimitReached = 4,
    Disabled = 5,
    Expired = 6,
    NotEligible = 7,
    Offline = 8,
    InvalidKey = 9,
}
