/*
 * Remembers logins across browser sessions. A session's transport hands the browser a single-use,
 * 64-character capability, and the browser presents it in a header to a dedicated endpoint that
 * sets or deletes an HttpOnly remember cookie. Each session gets a Binding that looks up its
 * cookie token in a file-backed store, issues, restores and revokes records, and queues exchanges
 * through Queue. Pending exchanges sit in one shared dictionary keyed by capability.
 * ExchangeAsync, ExpireAsync and Cancel each remove an entry before completing it, so only one of
 * them acts on any exchange.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.StdLib.Web;
using Telsaren.VM;
using Microsoft.AspNetCore.Http;

namespace Telsaren.Host.Web;

/// Browser-exchange dispatcher for opaque remembered-login capabilities.
internal sealed class WebRememberedLogins
{
    internal const string ExchangePath = "/__telsaren/remembered-login";
    internal const string ExchangeHeader = "X-Telsaren-Remembered-Login";
    private readonly WebRememberedLoginStore _store;
    private readonly WebHostOptions _options;
    private readonly ConcurrentDictionary<string, Exchange> _exchanges = new(StringComparer.Ordinal);

    internal WebRememberedLogins(WebHostOptions options)
    {
        _options = options;
        // Without a configured path, the store sits under local application data in a folder named
        // by a hash of the full bytecode path, so different programs on one machine keep separate
        // login files.
        string account = _options.RememberedLoginStorePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telsaren",
            "WebAuthentication", WebRememberedLoginStore.Hash(Path.GetFullPath(options.BytecodePath)), "logins.json");
        _store = new WebRememberedLoginStore(account, null);
        // The cookie name carries the first 16 characters of a hash of the store path, so hosts
        // with different stores use different cookie names.
        CookieSuffix = "telsaren_remember_" + WebRememberedLoginStore.Hash(_store.Path)[..16];
    }

    internal string CookieSuffix { get; }
    internal string CookieName(HttpRequest request)
        => (IsSecure(request) ? "__Host-" : "") + CookieSuffix;
    /// <summary>
    /// Both the plain and the prefixed form count as ours, so a cookie set over HTTP is still
    /// recognised when HTTPS is used.
    /// </summary>
    internal bool IsOwnCookie(string name)
        => name == CookieSuffix || name == $"__Host-{CookieSuffix}";

    private bool IsSecure(HttpRequest request)
        => _options.PublicUrl?.Scheme == Uri.UriSchemeHttps || request.IsHttps;

    private bool IsPermitted(HttpContext context)
    {
        if (!IsSecure(context.Request) &&
            (_options.PublicUrl == null || _options.PublicUrl.IsLoopback) &&
            Uri.TryCreate($"{Uri.UriSchemeHttp}://{context.Request.Host}", UriKind.Absolute, out Uri? host) &&
            host.IsLoopback &&
            context.Connection.RemoteIpAddress is { } address)
        {
            return IPAddress.IsLoopback(address);
        }
        return IsSecure(context.Request);
    }

    internal void Attach(WebSessionContext context, HttpContext request)
        => context.RememberedLogin = new Binding(this, context,
            request.Request.Cookies[CookieName(request.Request)], IsPermitted(request));

    internal async Task ExchangeAsync(HttpContext context)
    {
        WebRequestRouter.SetSecurityHeaders(context.Response);
        string capability = context.Request.Headers[ExchangeHeader].ToString();
        // The capability must be 64 characters long, matching Queue's hex output, and is removed
        // on lookup, so it works only once and ExpireAsync or Cancel can no longer complete it.
        if (!IsPermitted(context) ||
            capability.Length != 64 ||
            !_exchanges.TryRemove(capability, out Exchange? exchange))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        try
        {
            // A passed deadline, or an issued token revoked in the meantime (for example by
            // SignOut or a user-wide revocation), gets a 409 and reports failure to the waiting
            // caller.
            if (exchange.Deadline <= DateTimeOffset.UtcNow ||
                (exchange.Token != null && _store.Find(exchange.Token) == null))
            {
                exchange.Completion.TrySetResult(false);
                context.Response.StatusCode = StatusCodes.Status409Conflict;
                return;
            }
            CookieOptions options = new()
            {
                Path = "/",
                HttpOnly = true,
                Secure = IsSecure(context.Request),
                SameSite = SameSiteMode.Strict,
                IsEssential = true,
                Expires = exchange.Expires,
                MaxAge = exchange.Expires - DateTimeOffset.UtcNow
            };
            // A null token marks a deletion exchange: the token the browser currently holds is
            // revoked, then the cookie is expired with the same options so that path and Secure
            // match.
            if (exchange.Token == null)
            {
                string? current = context.Request.Cookies[CookieName(context.Request)];
                if (current != null) _store.RevokeToken(current);
                context.Response.Cookies.Delete(CookieName(context.Request), options);
            }
            else context.Response.Cookies.Append(CookieName(context.Request), exchange.Token, options);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            // Success is signalled only after the 204 has been flushed, so a waiting RememberLogin
            // does not learn of success before the response is written.
            await context.Response.CompleteAsync();
            exchange.Completion.TrySetResult(true);
        }
        catch (Exception error) when (IsStorageError(error) || error is OperationCanceledException)
        {
            // Storage failures or cancellation report failure, and set 503 only if headers have
            // not gone out yet.
            exchange.Completion.TrySetResult(false);
            if (!context.Response.HasStarted)
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        }
    }

    private Task<bool> Queue(Binding owner, string? token, DateTimeOffset? expires, Func<string, bool> send)
    {
        // Pending exchanges are capped at 10000; beyond that the call fails at once instead of
        // growing the dictionary.
        if (_exchanges.Count >= 10000)
            return Task.FromResult(false);
        // 32 random bytes give 64 lowercase hex characters, which is the length ExchangeAsync
        // checks.
        string capability = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        TaskCompletionSource<bool> completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Exchange exchange = new(owner, token, expires, DateTimeOffset.UtcNow.AddSeconds(30), completion);
        // The entry is added before sending, so the browser can redeem the capability as soon as
        // it receives the body.
        _exchanges[capability] = exchange;
        string body = JsonSerializer.Serialize(new { rememberedLoginExchange = capability });
        if (!send(body))
        {
            _exchanges.TryRemove(capability, out _);
            completion.TrySetResult(false);
        }
        // The expiry timer starts even when sending failed; its TryRemove then finds nothing, and
        // it does nothing.
        _ = ExpireAsync(capability, exchange);
        return completion.Task;
    }

    private async Task ExpireAsync(string capability, Exchange exchange)
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        if (_exchanges.TryRemove(capability, out _))
            exchange.Completion.TrySetResult(false);
    }

    private void Cancel(Binding binding)
    {
        // Enumerating a ConcurrentDictionary tolerates concurrent removals, and TryRemove decides
        // which remover completes each exchange.
        foreach (KeyValuePair<string, Exchange> pair in _exchanges.Where(pair => pair.Value.Owner == binding))
            if (_exchanges.TryRemove(pair.Key, out Exchange? exchange))
                exchange.Completion.TrySetResult(false);
    }

    private static bool IsStorageError(Exception error)
        => error is IOException or UnauthorizedAccessException or JsonException;

    private sealed record Exchange(Binding Owner, string? Token, DateTimeOffset? Expires,
        DateTimeOffset Deadline, TaskCompletionSource<bool> Completion);

    /// <summary>
    /// Holds per-session state between the session context and the store. Every mutable field is
    /// read and written under _gate, except during construction.
    /// </summary>
    private sealed class Binding : IWebRememberedLogin, IWebRememberedLoginContext
    {
        private readonly WebRememberedLogins _owner;
        private readonly WebSessionContext _context;
        private readonly bool _permitted;
        private readonly object _gate = new();
        private string? _token;
        private string? _browserIdentifier;
        private WebRememberedLoginStore.Record? _candidate;
        private Func<string, bool>? _send;
        private bool _restoring;
        private bool _deletePending;
        private bool _issuing;

        internal Binding(WebRememberedLogins owner, WebSessionContext context,
            string? token, bool permitted)
        {
            _owner = owner;
            _context = context;
            _permitted = permitted;
            if (token == null) return;
            // A token is looked up only on permitted connections. An unknown, revoked or
            // unreadable token, or any token on a non-permitted connection, is dropped, and a
            // deletion is scheduled for when a transport arrives.
            try { _candidate = permitted ? owner._store.Find(token) : null; }
            catch (Exception error) when (IsStorageError(error)) { }
            _token = _candidate != null ? token : null;
            _browserIdentifier = _candidate?.Identifier;
            _deletePending = _candidate == null;
        }

        public string RememberedUserIdentifier
        {
            get { lock (_gate) try {
                // The record is looked up again on every read, so a revocation made after
                // construction yields an empty string.
                return _candidate != null && _owner._store.Find(_token!) != null
                    ? _candidate.UserIdentifier : "";
            } catch (Exception error) when (IsStorageError(error)) { return ""; } }
        }

        public Task<bool> RememberLogin(TimeSpan lifetime, string accountVersion)
        {
            lock (_gate)
            {
                // Calling this requires an authenticated session, a transport and no issue already
                // in flight; otherwise it throws.
                if (!_context.IsAuthenticated || _send == null || _issuing)
                    throw new InvalidOperationException();
                if (!_permitted) return Task.FromResult(false);
                try
                {
                    (string token, WebRememberedLoginStore.Record record) =
                        _owner._store.Issue(_browserIdentifier,
                            _context.UserIdentifier, accountVersion, lifetime);
                    // The new token becomes current at once, and FinishIssueAsync revokes it if
                    // the browser never redeems the exchange.
                    _token = token;
                    _browserIdentifier = record.Identifier;
                    _candidate = record;
                    // This flag blocks a second RememberLogin until the pending exchange has
                    // finished.
                    _issuing = true;
                    return FinishIssueAsync(token,
                        _owner.Queue(this, token, record.Expires, _send));
                }
                catch (Exception error) when (IsStorageError(error)) { return Task.FromResult(false); }
            }
        }

        private async Task<bool> FinishIssueAsync(string token, Task<bool> exchange)
        {
            bool success = await exchange.ConfigureAwait(false);
            lock (_gate)
            {
                _issuing = false;
                // On failure the cookie was never set, so the freshly issued token is revoked
                // rather than left valid in the store.
                if (!success) try { _owner._store.RevokeToken(token); }
                    catch (Exception error) when (IsStorageError(error)) { }
            }
            return success;
        }

        public bool RestoreRememberedLogin(string accountVersion, string displayName,
            IReadOnlyList<string> roles)
        {
            lock (_gate)
            {
                try
                {
                    WebRememberedLoginStore.Record? current =
                        _candidate == null ? null : _owner._store.Find(_token!);
                    // A missing record, or an account version that differs from the stored one
                    // (for example "3" stored and "4" passed), signs out, which revokes the record
                    // and deletes the cookie.
                    if (current == null || current.AccountVersion != accountVersion)
                    {
                        SignOut();
                        return false;
                    }
                    // While this flag is set, IdentityReplaced skips sign-out if Authenticate
                    // calls it on this thread; the lock is re-entrant for the same thread.
                    _restoring = true;
                    try { _context.Authenticate(current.UserIdentifier, displayName, roles); }
                    finally { _restoring = false; }
                    return true;
                }
                catch (Exception error) when (IsStorageError(error)) { return false; }
            }
        }

        public void IdentityReplaced()
        {
            // Outside a restore, any identity change discards an existing remembered login.
            lock (_gate) if (!_restoring && _browserIdentifier != null) SignOut();
        }

        public void SignOut()
        {
            lock (_gate)
            {
                // Pending issue exchanges are cancelled first, so their FinishIssueAsync reports
                // false and revokes their tokens.
                _owner.Cancel(this);
                if (_browserIdentifier != null) _owner._store.Revoke(_browserIdentifier);
                _candidate = null;
                _token = null;
                _deletePending = true;
                DeliverDeletion();
            }
        }

        public void RevokeRememberedLogins(string userIdentifier)
            => _owner._store.RevokeUser(userIdentifier);

        public void SetTransport(Func<string, bool> sendExchange)
        {
            lock (_gate)
            {
                _send = sendExchange;
                // With no transport, pending exchanges can no longer be delivered, so they are
                // failed at once; a new transport instead flushes any pending deletion.
                if (_send == null) _owner.Cancel(this);
                else DeliverDeletion();
            }
        }
        private void DeliverDeletion()
        {
            if (!_deletePending || _send == null) return;
            // The flag is cleared before queuing and the result is ignored, so a failed delivery
            // is not retried by later calls.
            _deletePending = false;
            _owner.Queue(this, null, null, _send);
        }
    }
}
