namespace Telsaren.VM;

/// <summary>Host-owned HTTP-only remembered-login operations made available to
/// one isolated execution; cookie transport and revocation remain server-owned.</summary>
public interface IWebRememberedLoginContext
{
    /// <summary>Set by the host only from a verified remembered-login cookie.</summary>
    string? RememberedUserIdentifier { get; }

    /// <summary>Creates and emits a fresh random login secret.</summary>
    Task<bool> RememberLogin(TimeSpan lifetime, string accountVersion);

    /// <summary>Activates the application authentication context.</summary>
    bool RestoreRememberedLogin(
        string accountVersion,
        string displayName,
        IReadOnlyList<string> roles);

    /// <summary>Invalidates every remembered login for one account.</summary>
    void RevokeRememberedLogins(string userIdentifier);
}
