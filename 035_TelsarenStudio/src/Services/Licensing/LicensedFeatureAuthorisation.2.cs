/*
 * Proof object that exists only when a licence state allows licensed features; the private
 * constructor leaves FromState as the only way to get one, and it returns null otherwise.
 */
namespace Telsaren.Studio.Services.Licensing;

internal sealed class LicensedFeatureAuthorisation
{
    private LicensedFeatureAuthorisation()
    {
    }

    public static LicensedFeatureAuthorisation? FromState(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return state.CanUseLicensedFeatures
            ? new LicensedFeatureAuthorisation()
            : null;
    }
}
