/*
 * Caps on request and response values: header, query and cookie name lengths, value lengths and
 * counts, cookie age, redirect length and status code range.
 */
namespace Telsaren.StdLib.Web;

public static class WebRequestValueLimits
{
    public const int MaximumHeaderNameLength = 256;
    public const int MaximumHeaderValueLength = 8192;
    public const int MaximumHeaderCount = 128;
    public const int MaximumQueryNameLength = 256;
    public const int MaximumQueryParameterCount = 256;
    public const int MaximumCookieNameLength = 128;
    public const int MaximumCookieValueLength = 4096;
    public const int MaximumCookieCount = 64;
    /// <summary>
    /// Stored as a long but bounded by int.MaxValue seconds.
    /// </summary>
    public const long MaximumCookieAgeSeconds = int.MaxValue;
    public const int MaximumRedirectLocationLength = 2048;
    /// <summary>
    /// Status codes are allowed from 200 to 599 inclusive, which excludes 1xx codes.
    /// </summary>
    public const int MinimumStatusCode = 200;
    public const int MaximumStatusCode = 599;
}
