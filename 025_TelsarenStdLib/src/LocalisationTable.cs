namespace Telsaren.StdLib;

/// <summary>The platform a string table applies to; Any is the shared table.</summary>
public enum LocalisationPlatform
{
    Any,
    Windows,
    MacOS,
    Linux
}

/// <summary>One locale's key/value strings, for all platforms unless Platform names one.</summary>
public sealed record LocalisationTable(
    string Locale,
    IReadOnlyDictionary<string, string> Entries,
    LocalisationPlatform Platform = LocalisationPlatform.Any);
