/*
 * Tests how the web host starts. Running Main with the help flag must print usage and return 0.
 * WebHostArgumentParser.TryParse combines command-line options with the defaults that
 * WebHostPackageBootstrap.Discover finds in an application directory. A directory holding
 * app.objoc and deployment.json gives deployment mode with that bytecode path. An empty directory
 * leaves the host asking for --bytecode. A packaged configuration file supplies the URLs when the
 * command line gives none.
 */
using Telsaren.Host.Web;
using Telsaren.StdLib.Web.Deployment;

namespace Telsaren.Host.Web.Tests;

public sealed class WebHostStartTests
{
    [Fact]
    public async Task HelpPrintsTheUsageAndExitsWithZero()
    {
        var output = new StringWriter();
        // Console.Out is swapped for a StringWriter so the usage text can be checked. The finally
        // block restores it even if Main throws, so later output does not keep going into this
        // buffer.
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, await Program.Main(["--help"]));
        }
        finally
        {
            Console.SetOut(previous);
        }
        Assert.Contains("Telsaren.Host.Web usage:", output.ToString());
        Assert.Contains("--urls <url>", output.ToString());
    }

    /// <summary>
    /// Builds a fresh temporary application directory holding a one-byte app.objoc and an empty
    /// JSON deployment.json, then returns what discovery finds there. The directory is passed back
    /// so callers can compare paths against it or add files to it.
    /// </summary>
    private static WebHostPackageBootstrap.PackageDefaults AppFiles(out string directory)
    {
        directory = Directory.CreateTempSubdirectory("telsaren-web-").FullName;
        File.WriteAllBytes(Path.Combine(directory, "app.objoc"), [1]);
        File.WriteAllText(Path.Combine(directory, "deployment.json"), "{}");
        return WebHostPackageBootstrap.Discover(directory).Defaults;
    }

    [Fact]
    public void ADevelopmentHostNeedsItsApplicationFiles()
    {
        // The directory is new and empty, so discovery finds no application files and a URL alone
        // is not enough.
        var defaults = WebHostPackageBootstrap.Discover(Directory.CreateTempSubdirectory().FullName).Defaults;
        Assert.False(WebHostArgumentParser.TryParse(["--urls", "http://127.0.0.1:5080"], defaults, out _, out var error));
        Assert.Contains("--bytecode", error);
    }

    [Fact]
    public void APackagedApplicationListensOnTheGivenUrls()
    {
        var defaults = AppFiles(out var directory);
        Assert.True(WebHostArgumentParser.TryParse(["--urls", "http://127.0.0.1:5080"], defaults, out var options, out _));
        Assert.Equal("http://127.0.0.1:5080", options.Urls);
        Assert.Equal(WebHostMode.Deployment, options.Mode);
        Assert.Equal(Path.Combine(directory, "app.objoc"), options.BytecodePath);
        Assert.False(options.IsIdeRun);
    }

    [Theory]
    [InlineData("--mode", "ide")]
    [InlineData("--mode", "studio")]
    [InlineData("--urls", "ftp://127.0.0.1")]
    [InlineData("--launch-credential", "x")]
    public void InvalidCommandLinesAreRefused(string option, string value)
    {
        // Every case gets valid application files, so the refusal comes from the option and value
        // alone.
        var defaults = AppFiles(out _);
        Assert.False(WebHostArgumentParser.TryParse([option, value], defaults, out _, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void ThePackagedHostSettingsAreTheDefaults()
    {
        AppFiles(out var directory);
        // The configuration is written after the first discovery, whose result is discarded.
        // Discovery runs again so the new file is read.
        File.WriteAllText(Path.Combine(directory, WebApplicationPackagingPaths.Configuration),
            WebHostDeploymentConfigurationSerializer.Serialize(new WebHostDeploymentConfiguration("http://127.0.0.1:9090", false)));
        var defaults = WebHostPackageBootstrap.Discover(directory).Defaults;
        // With no arguments at all, the URL can only come from the packaged configuration.
        Assert.True(WebHostArgumentParser.TryParse([], defaults, out var options, out _));
        Assert.Equal("http://127.0.0.1:9090", options.Urls);
    }
}
