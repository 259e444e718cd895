/*
 * Keeps the state of one web session: a required identifier, the initial query string with its
 * parsed values, a connection flag, and the signed-in identity (user identifier, display name and
 * roles). The mutable identity and connection fields are read and written under one lock.
 * IdentityChanged is raised outside that lock after the identity is replaced or cleared.
 * Remembered-login calls go to the optional RememberedLogin object; when none is set they return
 * false, an empty string or do nothing. End runs the supplied end callback at most once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public sealed class WebSessionContext :IWebSessionContext, IWebRememberedLoginContext
{
    readonly Action _requestEnd;
    readonly object _gate = new();
    readonly string _initialQueryString;
    readonly IReadOnlyList<KeyValuePair<string, string>> _initialQueryValues;

    bool _connected;

    /// <summary>
    /// Lets End run the end callback only on the first call, even when several threads call it.
    /// </summary>
    bool _endRequested;

    string _userIdentifier = "";

    string _displayName = "";

    string[] _roles = Array.Empty<string>();

    public WebSessionContext(
        string identifier,
        Action requestEnd,
        string initialQueryString = "")
    {
        Identifier = string.IsNullOrWhiteSpace(identifier)
            ? throw new ArgumentException(
                "A session identifier is required.",
                nameof(identifier))
            : identifier;
        _requestEnd = requestEnd ?? throw new ArgumentNullException(nameof(requestEnd));
        _initialQueryString = initialQueryString ??
            throw new ArgumentNullException(nameof(initialQueryString));
        // Construction fails on any string that WebInitialQuery.TryParse rejects, so
        // InitialQueryValues is always the parsed form of InitialQueryString.
        if (!WebInitialQuery.TryParse(
            _initialQueryString,
            out var queryValues))
            throw new ArgumentException(
                "The initial query string is malformed or outside its permitted bounds.",
                nameof(initialQueryString));
        _initialQueryValues = queryValues;
    }

    public string Identifier { get; }

    public bool IsConnected
    {
        get
        {
            lock ( _gate ) return _connected;
        }
    }

    public bool IsAuthenticated
    {
        get
        {
            lock ( _gate ) return _userIdentifier.Length > 0;
        }
    }

    public string UserIdentifier
    {
        get
        {
            lock ( _gate ) return _userIdentifier;
        }
    }

    public string DisplayName
    {
        get
        {
            lock ( _gate ) return _displayName;
        }
    }

    public IReadOnlyList<string> Roles
    {
        get
        {
            // Hands out a copy, so callers cannot change the stored role array outside the lock.
            lock ( _gate ) return _roles.ToArray();
        }
    }

    public string InitialQueryString => _initialQueryString;

    public IReadOnlyList<
        KeyValuePair<string, string>> InitialQueryValues => _initialQueryValues;

    public event Action? IdentityChanged;

    public IWebRememberedLogin? RememberedLogin { get; set; }

    public string RememberedUserIdentifier =>
        RememberedLogin?.RememberedUserIdentifier ?? "";

    public Task<bool> RememberLogin(
        TimeSpan lifetime,
        string accountVersion) =>
        RememberedLogin?.RememberLogin(lifetime, accountVersion) ??
        Task.FromResult(false);

    /// <summary>
    /// Gives true only when a remembered-login object exists and reports success; with none set,
    /// null == true is false.
    /// </summary>
    public bool RestoreRememberedLogin(
        string accountVersion,
        string displayName,
        IReadOnlyList<string> roles) =>
        RememberedLogin?.RestoreRememberedLogin(
            accountVersion,
            displayName,
            roles) == true;

    public void RevokeRememberedLogins(
        string userIdentifier) =>
        RememberedLogin?.RevokeRememberedLogins(userIdentifier);

    public void Authenticate(
        string userIdentifier,
        string displayName,
        IReadOnlyList<string> roles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userIdentifier);
        ArgumentNullException.ThrowIfNull(displayName);
        ArgumentNullException.ThrowIfNull(roles);
        // Tells the remembered-login object that the identity is being replaced before the new
        // identity is stored; this call runs outside the lock.
        RememberedLogin?.IdentityReplaced();
        // Trims roles, drops null or blank entries and removes case-insensitive duplicates,
        // keeping the first spelling. For example, [" Admin", "admin", null, "User"] becomes
        // ["Admin", "User"].
        var normalised = roles
            .Select(static role => role?.Trim() ?? "")
            .Where(static role => role.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        lock ( _gate )
        {
            _userIdentifier = userIdentifier.Trim();
            _displayName = displayName;
            _roles = normalised;
        }
        // Raised on every successful Authenticate, even if the identity did not change, and only
        // after the lock is released.
        IdentityChanged?.Invoke();
    }

    public void SignOut()
    {
        // The finally clears the local identity even if the remembered-login sign-out throws; the
        // exception still propagates afterwards.
        try
        {
            RememberedLogin?.SignOut();
        }
        finally
        {
            ClearIdentity();
        }
    }

    void ClearIdentity()
    {
        var changed = false;
        lock ( _gate )
        {
            // The event fires only if some identity field was set, so signing out a session that
            // is already empty raises nothing.
            changed = _userIdentifier.Length > 0 ||
                      _displayName.Length > 0 ||
                      _roles.Length > 0;
            _userIdentifier = "";
            _displayName = "";
            _roles = Array.Empty<string>();
        }
        if ( changed ) IdentityChanged?.Invoke();
    }

    public bool HasRole(string role)
    {
        // A null, empty or whitespace role never matches. Otherwise the trimmed name is compared
        // case-insensitively, so " ADMIN " matches a stored "Admin".
        if ( string.IsNullOrWhiteSpace(role) ) return false;
        lock ( _gate )
        {
            return _roles.Contains(
                role.Trim(),
                StringComparer.OrdinalIgnoreCase);
        }
    }

    public void End()
    {
        lock ( _gate )
        {
            if ( _endRequested ) return;
            _endRequested = true;
        }
        // The callback runs after the lock is released, so it does not hold _gate while it
        // executes.
        _requestEnd();
    }

    public void SetConnected(bool connected)
    {
        lock ( _gate ) _connected = connected;
    }
}
