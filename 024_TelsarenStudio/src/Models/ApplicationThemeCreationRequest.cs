namespace Telsaren.Studio.Models;

/// <summary>
/// What the new-theme dialog starts from: the suggested name and the names already taken.
/// </summary>
public sealed record ApplicationThemeCreationRequest(string SuggestedName, IReadOnlyList<string> ExistingNames);
