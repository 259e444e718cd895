/*
 * Publishing setup steps: account, app identifier, app record, private key.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal enum MobilePublishingSetupStep
{
    Account = 0,
    AppIdentifier = 1,
    AppRecord = 2,
    PrivateKey = 3,
}
