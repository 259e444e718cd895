using System.Security.Cryptography;
using System.Text;

namespace Telsaren.Host.Web;

public enum WebIdeLaunchExchangeResult
{
    Refused,
    NewSession,
    AuthenticatedRetry,
}

/// <summary>
/// Trades the Studio's one-time launch credential for a session cookie. The credential is accepted
/// once; afterwards only the session cookie authenticates the browser.
/// </summary>
public sealed class WebIdeLaunchAuthentication
{
    private readonly byte[] _launchCredential;
    private readonly object _gate = new();
    private bool _exchanged;

    public WebIdeLaunchAuthentication(string launchCredential)
    {
        ArgumentException.ThrowIfNullOrEmpty(launchCredential);
        _launchCredential = Encoding.UTF8.GetBytes(launchCredential);
        SessionCredential = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public string CookieName => "telsaren_ide_session";

    public string SessionCredential { get; }

    public bool IsAuthenticated(string? cookie)
        => cookie is not null && FixedTimeEquals(cookie, Encoding.UTF8.GetBytes(SessionCredential));

    public WebIdeLaunchExchangeResult TryExchange(string? presented, string? existingCookie)
    {
        // A browser that already holds the session cookie is only redirected.
        if (IsAuthenticated(existingCookie)) return WebIdeLaunchExchangeResult.AuthenticatedRetry;
        if (string.IsNullOrEmpty(presented) || !FixedTimeEquals(presented, _launchCredential))
            return WebIdeLaunchExchangeResult.Refused;
        lock (_gate)
        {
            if (_exchanged) return WebIdeLaunchExchangeResult.Refused;
            _exchanged = true;
            return WebIdeLaunchExchangeResult.NewSession;
        }
    }

    private static bool FixedTimeEquals(string candidate, byte[] expected)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate), expected);
}
