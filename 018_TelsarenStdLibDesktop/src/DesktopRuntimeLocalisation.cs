/*
 * Returns the provider's localised text for a key, falling back to the default text with tokens
 * applied when the provider is null, when it returns blank text, or when it returns the key
 * itself, which counts as a miss.
 */
using Telsaren.VM;
using System.Collections.Generic;

namespace Telsaren.StdLib.Desktop;

internal static class DesktopRuntimeLocalisation
{
    internal static string ResolveSystemString( ILocalisationProvider localisationProvider,
        string localisationKey,
        string defaultText,
        string localeIdentifier = null,
        IReadOnlyDictionary< string, string > tokenValues = null )
    {
        var resolved = localisationProvider?.Localise( localisationKey, localeIdentifier, tokenValues );
        return string.IsNullOrWhiteSpace( resolved ) || string.Equals( resolved, localisationKey, System.StringComparison.Ordinal )
            ? LocaleMethods.ApplyTokenValues( defaultText, tokenValues )
            : resolved;
    }
}
