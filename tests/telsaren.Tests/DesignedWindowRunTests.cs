/*
 * Two tests on a desktop solution whose Window1 has a designed layout with a VideoPlayer. One runs
 * the solution through the CLI in process, with Console.Error captured, and checks the exit code
 * and the position of a type error. The other only compiles it and checks the standard-library
 * features detected in the result.
 */
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace telsaren.Tests;

// `telsaren run` of a desktop solution whose window is designed: an error in the window's
// code is printed at its line in the Studio's code editor, and a designed VideoPlayer gets video support.
public sealed class DesignedWindowRunTests
{
    private const string VideoLayout = """
        <Window width="600" height="400" title="Window1" menuBar="MainMenuBar">
          <Label name="Label1" x="20" y="330" width="300" height="24" text="Label" />
          <VideoPlayer name="VideoPlayer1" x="20" y="20" width="400" height="300" videoResourceName="clip.mp4" videoAutoPlay="true" />
        </Window>
        """;

    [Fact]
    public async Task AnErrorInADesignedWindowsCodeIsPrintedAtItsLineInTheCodeEditor()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var window1 = solution.Projects[0].Sources.First(source => source.Name == "Window1");
        window1.Layout = VideoLayout;
        // The bad assignment is the sixth line, counting the blank second line, so the expected
        // prefix is Window1(6,.
        window1.Code = "Class Window1 Inherits Window\n\nSub Greet()\nVar count As Integer = 0\ncount = count + 1\nVar x As Integer = \"text\"\nEnd Sub\nEnd Class";
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-designed-").FullName, "Desk.telsaren");
        SolutionWriter.Save(solution, path);
        var error = new StringWriter();
        var oldError = Console.Error;
        // Console.Error is process-wide; the finally restores it and removes the temp folder even
        // when the run throws.
        Console.SetError(error);
        int exit;
        try
        {
            exit = await TelsarenCli.RunAsync(["run", path]);
        }
        finally
        {
            Console.SetError(oldError);
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }

        Assert.Equal(1, exit);
        Assert.StartsWith("Window1(6,", error.ToString());
    }

    [Fact]
    public void AWindowWithADesignedVideoPlayerIsRunWithVideoSupport()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        solution.Projects[0].Sources.First(source => source.Name == "Window1").Layout = VideoLayout;

        // Only the layout differs from what CreateNew made, so the Video feature is expected to
        // come from the layout's VideoPlayer.
        var compiled = solution.CompileProject(solution.Projects[0], CompilationTarget.Run);

        Assert.Empty(compiled.Errors);
        Assert.True(StdLibFeatureDetector.Detect(compiled.Function!).HasFlag(StdLibFeature.Video));
    }
}
