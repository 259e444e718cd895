using System.Net;
using System.Net.Sockets;
using System.Text;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.VM;

namespace Telsaren.Studio.Tests;

public sealed class ServicesTests
{
    private const string Geometry = "Module Geometry\n  Function Square(n As Integer) As Integer\n    Return n * n\n  End Function\nEnd Module\n";

    [Fact]
    public void AProjectOfSeveralFilesCompilesAndRuns()
    {
        var vm = new Telsaren.VM.VM();
        var result = MultiFileCompiler.Compile(
            [("geometry.tel", Geometry), ("main.tel", "Print(Geometry.Square(3))\n")],
            TestContext.Current.CancellationToken,
            builtInApiCatalog: vm.SourceCompilationCatalog);

        Assert.Empty(result.Errors);
        Assert.NotNull(result.Function);
        var output = new StringBuilder();
        vm.OnOutput += text => output.Append(text);
        Assert.Equal(InterpretResult.Ok, vm.Execute(new TelsarenClosure(result.Function!)));
        Assert.Contains("9", output.ToString());
    }

    [Fact]
    public void ErrorsNameTheirFileAndStopEmission()
    {
        var catalog = new Telsaren.VM.VM().SourceCompilationCatalog;

        var typeError = MultiFileCompiler.Compile(
            [("geometry.tel", Geometry), ("main.tel", "Print(Geometry.Cube(3))\n")],
            TestContext.Current.CancellationToken, builtInApiCatalog: catalog);
        var syntaxError = MultiFileCompiler.Analyze(
            [("geometry.tel", Geometry), ("main.tel", "Var = \n")],
            TestContext.Current.CancellationToken, builtInApiCatalog: catalog);

        Assert.Null(typeError.Function);
        Assert.Contains(typeError.Errors, error => error.File == "main.tel" && error.Phase == "Type Error");
        // A file that does not parse leaves no programme to type-check.
        Assert.Contains(syntaxError.Errors, error => error.File == "main.tel");
        Assert.Null(syntaxError.TypeCheckResult);
        Assert.Null(syntaxError.Programme);
    }

    [Fact]
    public async Task TheGutterDiffMarksChangedAddedAndDeletedLines()
    {
        var diff = new LineDiffService(2000, 2_000_000L);

        var edited = await diff.CompareAsync("a\nb\nc", "a\nB\nc\nd", TestContext.Current.CancellationToken);
        var shortened = await diff.CompareAsync("a\nb\nc", "a\nc", TestContext.Current.CancellationToken);

        Assert.Equal(GitLineChangeKind.Unchanged, edited.GetChange(1));
        Assert.Equal(GitLineChangeKind.Modified, edited.GetChange(2));
        Assert.Equal(GitLineChangeKind.Unchanged, edited.GetChange(3));
        Assert.Equal(GitLineChangeKind.Added, edited.GetChange(4));
        Assert.Equal(GitLineChangeKind.DeletionAdjacent, shortened.GetChange(2));
        Assert.Equal(GitLineChangeKind.Unchanged, shortened.GetChange(1));
    }

    [Fact]
    public void BlobIdsMatchGit()
    {
        Assert.Equal("ce013625030ba8dba906f756967f9e9ca394464a",
            GitBlobObjectId.Compute(Encoding.ASCII.GetBytes("hello\n"), 40));
    }

    [Theory]
    [InlineData("{\"available\":true,\"version\":\"2.1.0\"}", "2.0.5", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("{\"available\":true,\"version\":\"v2.0.5\"}", "2.0.5", UpdateCheckStatus.UpToDate)]
    [InlineData("{\"available\":false}", "2.0.5", UpdateCheckStatus.NotAvailable)]
    [InlineData("{\"available\":true}", "2.0.5", UpdateCheckStatus.Failed)]
    public async Task TheUpdateCheckComparesTheFeedWithTheRunningVersion(string feed, string current, UpdateCheckStatus expected)
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(feed);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var service = new UpdateCheckService(new UpdateConfiguration { FeedUrl = new Uri($"http://127.0.0.1:{port}/stable.json") });

        var result = await service.CheckAsync(current, TestContext.Current.CancellationToken);
        await serve;

        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == UpdateCheckStatus.UpdateAvailable, result.Update?.Version == "2.1.0");
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
