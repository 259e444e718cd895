namespace Telsaren.Studio.Services;

/// <summary>
/// Classifies where a documentation link points, or whether it points nowhere.
/// </summary>
internal enum DocumentationLinkKind
{
    Empty,
    Internal,
    External,
    Asset,
    Missing
}
