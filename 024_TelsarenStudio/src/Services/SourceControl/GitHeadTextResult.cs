/*
 * Carries a success flag with text, plus an error message that defaults to null.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitHeadTextResult(
    bool Succeeded,
    string? Text,
    string? ErrorMessage = null);
