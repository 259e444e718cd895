/*
 * Proof that licensed features may be used. Only FromState can create one; it throws on a null
 * state and returns null when the state forbids those features.
 */
namespace Telsaren.Studio.Services.Licensing;

internal sealed class LicensedFeatureAuthorisation
{
    private LicensedFeatureAuthorisation()
    {
    }

    public static LicensedFeatureAuthorisation? FromState(LicenseState? state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!state.CanUseLicensedFeatures)
            return null;

        return new LicensedFeatureAuthorisation();
    }
}
