/*
 * Error kinds from license service calls, with None as zero and a separate transport failure.
 */
namespace Telsaren.Studio.Services.Licensing;

internal enum LemonSqueezyErrorKind
{
    None = 0,
    InvalidKey = 1,
    InstanceNotFound = 2,
    ActivationLimitReached = 3,
    AlreadyActivated = 4,
    Disabled = 5,
    Expired = 6,
    TransportFailure = 7,
    Unknown = 8,
}
