/*
 * Reports whether an author identity was obtained, with name, email or error text.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitAuthorIdentityResult(
    bool Succeeded,
    string? Name,
    string? Email,
    string? ErrorMessage = null);
