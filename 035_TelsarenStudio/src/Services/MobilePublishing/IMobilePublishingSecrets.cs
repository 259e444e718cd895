/*
 * Stores, reads and deletes private keys kept under a reference string.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal interface IMobilePublishingSecrets
{
    Task StoreAsync(string reference, string privateKey);

    Task<string> ReadAsync(string reference);

    Task DeleteAsync(string reference);
}
