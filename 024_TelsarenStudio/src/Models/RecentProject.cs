namespace Telsaren.Studio.Models;

/// <summary>
/// A solution the user opened recently, newest first in Preferences.RecentProjects.
/// </summary>
public sealed class RecentProject
{
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    public DateTime LastOpened { get; set; }
}
