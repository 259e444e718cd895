/*
 * Records carrying a publication preflight (inventory, next number, optional pending operation and
 * destination) and a publication outcome with its flags and message.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed record MobilePublicationPreflight(
    MobileApplePublicationInventory Inventory,
    int NextNumber,
    MobilePublicationOperation? Pending,
    MobilePublicationDestination? Destination);

internal sealed record MobilePublicationResult(
    MobilePublicationOperation? Operation,
    bool ActionRequired,
    bool Stopped,
    string Message);
