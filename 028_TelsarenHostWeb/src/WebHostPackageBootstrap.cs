using Telsaren.StdLib.Web.Deployment;

namespace Telsaren.Host.Web;

/// <summary>
/// Finds a packaged application beside the host executable: its bytecode, deployment input and
/// host settings (<see cref="WebApplicationPackagingPaths"/>). Without a package the defaults hold
/// only <see cref="WebHostDeploymentConfiguration.Default"/>, and the command line names the app.
/// </summary>
public sealed class WebHostPackageBootstrap
{
    /// <summary>The packaged host settings and the paths of a packaged application, when there is one.</summary>
    public sealed record PackageDefaults(
        WebHostDeploymentConfiguration Hosting,
        string? BytecodePath,
        string? DeploymentPath,
        string? ResourceRoot);

    private WebHostPackageBootstrap(PackageDefaults defaults) => Defaults = defaults;

    public PackageDefaults Defaults { get; }

    /// <summary>Throws when a packaged configuration is present but unreadable.</summary>
    public static WebHostPackageBootstrap Discover(string baseDirectory)
    {
        var hosting = WebHostDeploymentConfiguration.Default;
        var configurationPath = Path.Combine(baseDirectory, WebApplicationPackagingPaths.Configuration);
        if (File.Exists(configurationPath))
        {
            if (!WebHostDeploymentConfigurationSerializer.TryDeserialize(
                    File.ReadAllText(configurationPath), out var packaged, out var error))
                throw new InvalidDataException($"{WebApplicationPackagingPaths.Configuration}: {error}");
            hosting = packaged!;
        }

        var bytecode = Path.Combine(baseDirectory, WebApplicationPackagingPaths.Bytecode);
        var deployment = Path.Combine(baseDirectory, WebApplicationPackagingPaths.Deployment);
        var packagedApp = File.Exists(bytecode) && File.Exists(deployment);
        return new WebHostPackageBootstrap(new PackageDefaults(
            hosting,
            packagedApp ? bytecode : null,
            packagedApp ? deployment : null,
            packagedApp ? baseDirectory : null));
    }
}
