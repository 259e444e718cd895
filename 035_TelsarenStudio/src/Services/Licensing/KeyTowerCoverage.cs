namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// What a verified licence covers: updates released up to UpdateCutoff (null: none) and use until
/// UseUntil (null: no end).
/// </summary>
internal sealed record KeyTowerCoverage(DateOnly? UpdateCutoff, DateTimeOffset? UseUntil);
