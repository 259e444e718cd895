/*
 * Drives the CLI in process through RunAsync, which swaps Console.Out and Console.Error for one
 * call and then restores them. The tests check its exit codes: 0 for success, 1 for a failing
 * test, a code error or an unreadable solution, and 2 for usage errors. CreateSolution saves a new
 * solution, with a test class and optionally a broken module, to its own temp folder and returns
 * the path.
 */
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace telsaren.Tests;

// One class: the tests swap Console.Out and Console.Error, so they must not run side by side.
public sealed class TelsarenCliTests
{
    private static async Task<(int Exit, string Output, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var exit = await TelsarenCli.RunAsync(args);
            return (exit, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    // A new command-line solution as the Studio makes it, with a test class Checks (TestSum
    // passes, TestOther fails) and, when given, one more module.
    private static string CreateSolution(string? extraModule = null)
    {
        // The project keeps the app source that CreateNew gives it; the run test expects Hello,
        // world! from that source.
        var solution = SolutionFactory.CreateNew("Hello");
        var project = solution.Projects[0];
        // Checks has test build scope, so the test command runs it; TestSum's assertion holds and
        // TestOther's does not.
        project.Sources.Add(new SourceFile
        {
            Name = "Checks", Kind = SourceKind.Class, BuildScope = SourceBuildScope.Test,
            Code = "Class Checks Inherits TestCase\nPublic Sub TestSum()\nAssert.Equal(4, 2 + 2)\nEnd Sub\n" +
                "Public Sub TestOther()\nAssert.Equal(5, 2 + 2)\nEnd Sub\nEnd Class",
        });
        if (extraModule is not null)
            project.Sources.Add(new SourceFile { Name = "Broken", Kind = SourceKind.Module, Code = extraModule });
        // A GUID folder for each call gives every solution its own path.
        var path = Path.Combine(Path.GetTempPath(), $"telsaren-cli-{Guid.NewGuid():N}", "Hello.telsaren");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        SolutionWriter.Save(solution, path);
        return path;
    }

    [Fact]
    public async Task RunPrintsTheCommandLineAppsOutput()
    {
        var (exit, output, error) = await RunAsync("run", CreateSolution());

        Assert.True(exit == 0, error);
        Assert.Contains("Hello, world!", output);
    }

    [Fact]
    public async Task TestWithAFilterRunsThatOneTestAndGivesItsResult()
    {
        var solution = CreateSolution();

        // With a filter only the named test runs: TestSum alone gives exit 0 and no mention of
        // TestOther, while TestOther alone gives exit 1.
        var (exit, output, error) = await RunAsync("test", solution, "--filter", "Checks.TestSum");
        Assert.True(exit == 0, error);
        Assert.Contains("PASS  Checks.TestSum", output);
        Assert.DoesNotContain("TestOther", output);

        (exit, output, _) = await RunAsync("test", solution, "--filter", "Checks.TestOther");
        Assert.Equal(1, exit);
        Assert.Contains("FAIL  Checks.TestOther", output);
    }

    [Fact]
    public async Task RunOfACodeErrorReportsItsFileAndLineAndFails()
    {
        var (exit, output, error) = await RunAsync("run", CreateSolution("Module Broken\nSub Go()\nDim x As Integer = \"text\"\nEnd Sub\nEnd Module"));

        Assert.Equal(1, exit);
        Assert.Contains("Broken(3,", error);
        Assert.DoesNotContain("Hello, world!", output);
    }

    [Theory]
    [InlineData("build")]
    [InlineData()]
    public async Task UnknownOrMissingCommandPrintsUsageAndFails(params string[] args)
    {
        var (exit, _, error) = await RunAsync(args);

        Assert.Equal(2, exit);
        Assert.Contains("Usage: telsaren <command>", error);
        Assert.Equal(args.Length > 0, error.Contains("Unknown command 'build'."));
    }

    [Fact]
    public async Task TestWithAFilterButNoPatternIsAUsageError()
    {
        // --filter comes last with no pattern after it, and no solution path is given either.
        var (exit, _, error) = await RunAsync("test", "--filter");

        Assert.Equal(2, exit);
        Assert.Contains("Usage:", error);
    }

    [Fact]
    public async Task RunOfAMissingSolutionReportsItAndFails()
    {
        // Neither the folder nor the file exists, so the read fails and run exits 1.
        var missing = Path.Combine(Path.GetTempPath(), $"telsaren-missing-{Guid.NewGuid():N}", "App.telsaren");

        var (exit, _, error) = await RunAsync("run", missing);

        Assert.Equal(1, exit);
        Assert.Contains("could not be read", error);
    }
}
