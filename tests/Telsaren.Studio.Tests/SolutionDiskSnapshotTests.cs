using Telsaren.Studio.IO;

namespace Telsaren.Studio.Tests;

public sealed class SolutionDiskSnapshotTests
{
    // A project folder of a package solution turned into a link after the baseline: its files are
    // not followed, and they are reported with the link as unreadable, not as deleted.
    [Fact]
    public void FilesBelowAProjectFolderThatBecameALinkAreNotReportedDeleted()
    {
        var root = Directory.CreateTempSubdirectory("telsaren-snapshot-").FullName;
        var project = Directory.CreateDirectory(Path.Combine(root, "Projects", "App")).FullName;
        File.WriteAllText(Path.Combine(project, "project.json"), "{}");
        var baseline = SolutionDiskSnapshot.Capture(root);
        Directory.Move(project, Path.Combine(root, "App"));
        Directory.CreateSymbolicLink(project, Path.Combine(root, "App"));

        var changes = baseline.CompareTo(SolutionDiskSnapshot.Capture(root)).Changes;

        Assert.Equal([(SolutionDiskChangeKind.Unreadable, "Projects/App")], changes.Select(change => (change.Kind, change.RelativePath)));
    }
}
