/*
 * Tests the text round trip behind navigator copy and paste: Collect gathers a source into a
 * snapshot, Serialize turns it into text, and TryRead parses it back. TryRead tells three cases
 * apart: a valid copy yields a snapshot, plain text that is no copy returns false with a null
 * error, and a copy that fails validation returns false with an error naming the copied item.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Tests;

public sealed class Views2Tests
{
    [Fact]
    public void ANavigatorCopyIsReadBackForPaste()
    {
        var source = new SourceFile { Name = "Shape", Kind = SourceKind.Class, Code = "Class Shape\nEnd Class\n" };
        var copied = NavigatorTransferSnapshot.Collect([source], [], source, "", null).Serialize();

        Assert.True(NavigatorTransferSnapshot.TryRead(copied, out var snapshot, out var error));
        Assert.Null(error);
        Assert.Equal("Shape", snapshot!.Name);
        Assert.Equal(source.Code, Assert.Single(snapshot.Sources).Code);
    }

    [Fact]
    public void PasteRejectsForeignTextQuietlyAndABrokenCopyWithItsReason()
    {
        Assert.False(NavigatorTransferSnapshot.TryRead("Class Shape\nEnd Class\n", out var snapshot, out var error));
        Assert.Null(snapshot);
        Assert.Null(error);

        var source = new SourceFile { Name = "Shape", Kind = SourceKind.Class, Code = "Class Shape\nEnd Class\n" };
        var copied = NavigatorTransferSnapshot.Collect([source], [], source, "", null).Serialize();
        // The declared type no longer matches the copied name, so the copy fails validation.
        var tampered = copied.Replace("Class Shape", "Class Circle");

        Assert.False(NavigatorTransferSnapshot.TryRead(tampered, out snapshot, out error));
        Assert.Null(snapshot);
        Assert.Contains("Shape", error);
    }
}
