namespace Telsaren.Studio.Models;

/// <summary>
/// Kind of project the studio builds. CommandLine is 0, so it is the default value.
/// </summary>
public enum ProjectType
{
    CommandLine = 0,
    Desktop = 1,
    Web = 2,
    Worker = 3,
    Mobile = 4,
}
