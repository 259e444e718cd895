/*
 * Converts a response cookie to a Set-Cookie header string and parses such a header back into a
 * cookie. Serialise always writes Path and SameSite, and writes Domain, Expires and Max-Age only
 * when they are set. TryParse reads the name=value pair first and then matches the attributes by
 * name, ignoring case. Both methods use the RFC 1123 "R" date format and the invariant culture, so
 * a written Expires value parses back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Telsaren.StdLib.Web;

/// <summary>Serialises and parses web response cookies.</summary>
public static class WebResponseCookieSerialiser
{
    /// <summary>Serialises a response cookie to a set-cookie header.</summary>
    public static string Serialise(WebResponseCookie cookie)
    {
        var builder = new StringBuilder(cookie.Name + "=" + cookie.Value);
        if (!string.IsNullOrEmpty(cookie.Domain))
        {
            builder.Append($"; Domain={cookie.Domain}");
        }
        builder.Append($"; Path={cookie.Path}");
        if (cookie.Expires.HasValue)
        {
            // The "R" format writes the date as RFC 1123 GMT text, the same form that TryParse
            // reads back.
            builder.Append($"; Expires={cookie.Expires.Value.ToString("R", CultureInfo.InvariantCulture)}");
        }
        // Zero means no Max-Age, so a zero value is not written, and TryParse returns zero when
        // the attribute is absent.
        if (cookie.MaximumAgeSeconds != 0)
        {
            builder.Append($"; Max-Age={cookie.MaximumAgeSeconds.ToString(CultureInfo.InvariantCulture)}");
        }
        if (cookie.Secure)
        {
            builder.Append("; Secure");
        }
        if (cookie.HttpOnly)
        {
            builder.Append("; HttpOnly");
        }
        builder.Append($"; SameSite={cookie.SameSite}");
        return builder.ToString();
    }

    /// <summary>Tries parsing a response cookie from a set-cookie header.</summary>
    public static bool TryParse(string header, out WebResponseCookie cookie)
    {
        // On failure the out value is this default cookie with path "/" and SameSite "Lax".
        cookie = new WebResponseCookie("", "", "/", "", null, 0, false, false, "Lax");
        var parts = header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return false;
        }
        var pair = parts[0];
        var index = pair.IndexOf('=');
        // A pair with no '=' or with an empty name, such as "=x", is rejected.
        if (index <= 0)
        {
            return false;
        }

        var name = pair[..index];
        // The value is split at the first '=' only, so "a=b=c" gives name "a" and value "b=c".
        var value = pair[(index + 1)..];
        string? path = null;
        string? domain = null;
        DateTimeOffset? expires = null;
        long maximumAge = 0;
        var secure = false;
        var httpOnly = false;
        var sameSite = "Lax";
        foreach (var part in parts.Skip(1))
        {
            var assignment = part.IndexOf('=');
            var partName = assignment <= 0 ? part : part[..assignment];
            // A flag with no '=', such as "Secure", gets an empty value, and any later repeat of
            // an attribute overwrites the earlier one.
            var partValue = assignment <= 0 ? "" : part[(assignment + 1)..];
            switch (partName.ToLowerInvariant())
            {
                case "domain":
                    domain = partValue;
                    break;
                case "path":
                    path = partValue;
                    break;
                case "expires":
                    // An Expires or Max-Age value that fails to parse is skipped, and the cookie
                    // is still returned.
                    if (DateTimeOffset.TryParseExact(partValue, "R", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                    {
                        expires = parsed;
                    }
                    break;
                case "max-age":
                    if (long.TryParse(partValue, CultureInfo.InvariantCulture, out var parsedAge))
                    {
                        maximumAge = parsedAge;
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
        // For example, "id=7; Path=/a; Secure" gives name "id", value "7", path "/a", secure true
        // and SameSite "Lax".
        cookie = new WebResponseCookie(name, value, path ?? "/", domain ?? "", expires, maximumAge, secure, httpOnly, sameSite);
        return true;
    }
}
