/*
 * Labels for a setup recommendation; the numbers are not in preference order, with None at five.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileSetupRecommendationLabel
{
    Recommended = 0,
    Compatible = 1,
    SetupRequired = 2,
    Withdrawn = 3,
    UpgradeRequired = 4,
    None = 5,
    AvailableWithSetup = 6,
    Unsupported = 7,
    UpdateRequired = 8,
}
