namespace Telsaren.Studio.Models;

/// <summary>
/// A file under a project's (or the shared) Resources/Files folder: its path below that folder,
/// its bytes, and whether it is stored with the execute permission.
/// </summary>
public sealed class ProjectResourceFile
{
    public string RelativePath { get; set; } = "";

    public byte[] Data { get; set; } = [];

    public bool IsExecutable { get; set; }
}
