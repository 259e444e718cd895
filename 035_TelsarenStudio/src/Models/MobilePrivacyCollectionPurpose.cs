/*
 * Purposes for using collected data, numbered in alphabetical order of name.
 */
namespace Telsaren.Studio.Models;

public enum MobilePrivacyCollectionPurpose
{
    Analytics = 0,
    AppFunctionality = 1,
    DeveloperAdvertising = 2,
    Other = 3,
    ProductPersonalization = 4,
    ThirdPartyAdvertising = 5,
}
