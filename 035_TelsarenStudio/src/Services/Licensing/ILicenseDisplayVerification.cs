namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// Proves by an e-mailed code that the user may see the details of a licence activation: a code is
/// requested for the purchase address, then checked against the challenge it came with.
/// </summary>
internal interface ILicenseDisplayVerification
{
    /// <summary>The challenge for the code sent, or null with the reason.</summary>
    Task<(string? Challenge, string? Error)> RequestDisplayCodeAsync(string instance, string email, CancellationToken ct);

    /// <summary>Null when the code is accepted, else the reason it is not.</summary>
    Task<string?> VerifyDisplayCodeAsync(string instance, string challenge, string code, CancellationToken ct);
}
