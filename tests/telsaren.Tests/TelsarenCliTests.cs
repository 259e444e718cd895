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
        var (exit, _, error) = await RunAsync("test", "--filter");

        Assert.Equal(2, exit);
        Assert.Contains("Usage:", error);
    }

    [Fact]
    public async Task RunOfAMissingSolutionReportsItAndFails()
    {
        var missing = Path.Combine(Path.GetTempPath(), $"telsaren-missing-{Guid.NewGuid():N}", "App.telsaren");

        var (exit, _, error) = await RunAsync("run", missing);

        Assert.Equal(1, exit);
        Assert.Contains("could not be read", error);
    }
}
