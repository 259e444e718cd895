/*
 * Converts response cookies to and from Set-Cookie style header text. Serialise writes the name
 * and value first, then appends each attribute that is set, in a fixed order. TryParse splits a
 * header on semicolons, reads the first piece as name and value, and reads the remaining pieces as
 * attributes with case-insensitive keys. Attributes that are missing or unreadable keep their
 * defaults: path "/", empty domain, no expiry, zero max-age, both flags off and SameSite "Lax".
 */
using System;
using System.Globalization;
using System.Linq;

namespace Telsaren.StdLib.Web
{
    public static class WebResponseCookieSerialiser
    {
        public static string Serialise(WebResponseCookie cookie)
        {
            var result = new System.Text.StringBuilder(cookie.Name + "=" + cookie.Value);
            if (!String.IsNullOrEmpty(cookie.Domain))
            {
                result.Append($"; Domain={cookie.Domain}");
            }
            // Path and SameSite are written even when empty, unlike Domain.
            result.Append($"; Path={cookie.Path}");
            if (cookie.Expires.HasValue)
            {
                // The "R" format is the same one TryParse uses to read Expires back.
                result.Append($"; Expires={cookie.Expires.Value.ToString("R", CultureInfo.InvariantCulture)}");
            }
            // Zero means no max-age, so it is left out, and a parsed "Max-Age=0" does not reappear
            // on output.
            if (cookie.MaximumAgeSeconds != 0)
            {
                result.Append($"; Max-Age={cookie.MaximumAgeSeconds.ToString(CultureInfo.InvariantCulture)}");
            }
            if (cookie.Secure)
            {
                result.Append($"; Secure");
            }
            if (cookie.HttpOnly)
            {
                result.Append($"; HttpOnly");
            }
            result.Append($"; SameSite={cookie.SameSite}");
            return result.ToString();
        }

        public static bool TryParse(string header, out WebResponseCookie cookie)
        {
            // Callers still receive this default cookie when false is returned.
            cookie = new WebResponseCookie("", "", "/", "", null, 0, false, false, "Lax");
            var parts = header.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }
            var nameValue = parts[0];
            var equalsIndex = nameValue.IndexOf('=');
            // Rejects a first piece with no '=' (index -1) or an empty name (index 0), such as
            // "=abc".
            if (equalsIndex <= 0)
            {
                return false;
            }
            var name = nameValue.Substring(0, equalsIndex);
            // Later '=' characters stay in the value: "a=b=c" gives name "a" and value "b=c".
            var value = nameValue.Substring(equalsIndex + 1);
            string? path = null;
            string? domain = null;
            DateTimeOffset? expires = null;
            var maximumAgeSeconds = 0L;
            var secure = false;
            var httpOnly = false;
            var sameSite = "Lax";
            foreach (var part in parts.Skip(1))
            {
                var separatorIndex = part.IndexOf('=');
                // A piece with no '=', such as "Secure", uses the whole piece as its key and an
                // empty value.
                var partKey = separatorIndex <= 0 ? part : part.Substring(0, separatorIndex);
                var partValue = separatorIndex <= 0 ? "" : part.Substring(separatorIndex + 1);
                switch (partKey.ToLowerInvariant())
                {
                    case "domain":
                        domain = partValue;
                        break;

                    case "path":
                        path = partValue;
                        break;

                    case "expires":
                        // An unreadable date is skipped and keeps any earlier value; for other
                        // repeated attributes, the last one wins.
                        if (DateTimeOffset.TryParseExact(partValue, "R", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedExpires))
                        {
                            expires = parsedExpires;
                        }
                        break;

                    case "max-age":
                        if (long.TryParse(partValue, CultureInfo.InvariantCulture, out var parsedMaximumAgeSeconds))
                        {
                            maximumAgeSeconds = parsedMaximumAgeSeconds;
                        }
                        break;

                    case "secure":
                        secure = true;
                        break;

                    case "httponly":
                        httpOnly = true;
                        break;

                    case "samesite":
                        sameSite = partValue;
                        break;
                }
            }
            cookie = new WebResponseCookie(name, value, path ?? "/", domain ?? "", expires, maximumAgeSeconds, secure, httpOnly, sameSite);
            return true;
        }
    }
}
