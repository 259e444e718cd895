/*
 * Maps the service's free-text error messages to an error kind by case-insensitive substring
 * search on the trimmed text, then maps each kind to the message shown to users.
 */
namespace Telsaren.Studio.Services.Licensing;

internal static class LicenseErrorClassifier
{
    public static LemonSqueezyErrorKind Classify(string error)
    {
        // Null, empty or whitespace-only text means there is no error.
        if (string.IsNullOrWhiteSpace(error))
            return LemonSqueezyErrorKind.None;

        var message = error.Trim();
        // Checks run in this order and the first fragment found wins, so 'license disabled and
        // expired' is Disabled, not Expired.
        if (Contains(message, "instance_id not found"))
            return LemonSqueezyErrorKind.InstanceNotFound;
        if (Contains(message, "license_key not found"))
            return LemonSqueezyErrorKind.InvalidKey;
        if (Contains(message, "activation limit"))
            return LemonSqueezyErrorKind.ActivationLimitReached;
        if (Contains(message, "already been activated"))
            return LemonSqueezyErrorKind.AlreadyActivated;
        if (Contains(message, "disabled"))
            return LemonSqueezyErrorKind.Disabled;
        if (Contains(message, "expired"))
            return LemonSqueezyErrorKind.Expired;
        // Text matching no fragment is Unknown, which is distinct from None for an empty message.
        return LemonSqueezyErrorKind.Unknown;
    }

    /// <summary>
    /// None, Unknown and any kind not listed fall through to the generic message.
    /// </summary>
    public static string ToUserMessage(LemonSqueezyErrorKind kind) => kind switch
    {
        LemonSqueezyErrorKind.InvalidKey => "Invalid license key.",
        LemonSqueezyErrorKind.InstanceNotFound =>
            "The saved activation is no longer recognised by the licence service. Use Repair Activation to create a fresh activation, or Forget Local Activation to remove the local record.",
        LemonSqueezyErrorKind.ActivationLimitReached =>
            "This license has reached its activation limit. Remove an activation from the Lemon Squeezy dashboard, or use a different license.",
        LemonSqueezyErrorKind.AlreadyActivated => "This license is already activated on this computer.",
        LemonSqueezyErrorKind.Disabled => "This license has been disabled.",
        LemonSqueezyErrorKind.Expired => "This license has expired.",
        _ => "The license could not be used for this operation."
    };

    private static bool Contains(string message, string fragment) =>
        message.Contains(fragment, StringComparison.OrdinalIgnoreCase);
}
