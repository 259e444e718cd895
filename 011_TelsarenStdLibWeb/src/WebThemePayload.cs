/*
 * Builds a theme payload from a mode string and an accent colour, carrying both light and dark
 * token sets whatever the mode.
 */
using System;

namespace Telsaren.StdLib.Web;

public sealed record WebThemePayload(string Mode, string Accent, WebTokenSet Light, WebTokenSet Dark)
{
    public static WebThemePayload Compute(string mode, string accentColour)
    {
        // Any string other than "Dark" or "Light", compared ignoring case, such as "auto", maps to
        // System.
        var modeEnum = mode.Equals("Dark", StringComparison.OrdinalIgnoreCase) ? WebThemeMode.Dark
            : mode.Equals("Light", StringComparison.OrdinalIgnoreCase) ? WebThemeMode.Light
            : WebThemeMode.System;
        var light = WebThemeTokens.ForLight(accentColour);
        var dark = WebThemeTokens.ForDark(accentColour);
        // The payload's Accent comes from the light tokens.
        return new WebThemePayload(modeEnum.ToString(), light.Accent, WebTokenSet.From(light), WebTokenSet.From(dark));
    }
}
