/*
 * Reports whether the signing preference was read, its default, or error text.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitCommitSigningPreferenceResult(
    bool Succeeded,
    bool SignByDefault,
    string? ErrorMessage = null);
