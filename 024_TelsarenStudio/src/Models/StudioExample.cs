namespace Telsaren.Studio.Models;

/// <summary>
/// An example solution offered by the solution chooser.
/// </summary>
public sealed record StudioExample(
    string Title,
    string KindDisplayName,
    string Category,
    string Level,
    string Summary,
    string TagsDisplay,
    string FilePath);
