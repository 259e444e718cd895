namespace Telsaren.Studio.Models;

/// <summary>
/// A file under a project's (or the shared) Resources/Files folder: its path below that folder,
/// its bytes, and whether it is stored with the execute permission.
/// </summary>
public sealed class ProjectResourceFile
{
    public string RelativePath { get; set; } = "";

    /// <summary>The file name: the last segment of <see cref="RelativePath"/>.</summary>
    public string Name => FolderHelper.GetLeafName(RelativePath);

    /// <summary>The folder part of <see cref="RelativePath"/>; empty at the top.</summary>
    public string Folder => FolderHelper.GetParent(RelativePath);

    public byte[] Data { get; set; } = [];

    public bool IsExecutable { get; set; }
}
