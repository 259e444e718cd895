using System.Net;
using System.Net.Sockets;
using LicenceServerStandIn;
using Telsaren.StdLib;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Tests;

// The licence check stays in force: the Studio's licence requests go to this machine, where the
// licence service stand-in refuses them, and no answer it can give unlocks the licensed features.
public sealed class AppTests
{
    private static KeyTowerLicenseService CreateService(Uri origin) => new(
        new HttpClient(),
        origin,
        StudioLicensing.KeyTowerSigningPublicKey,
        Directory.CreateTempSubdirectory("telsaren-licence-").FullName,
        new DateOnly(2026, 12, 1));

    [Fact]
    public void LicenceRequestsGoToThisMachine()
    {
        Assert.True(LicenseConfiguration.Default.LicensingOrigin?.IsLoopback);
    }

    [Fact]
    public async Task ActivationIsRefusedByTheLicenceService()
    {
        using var server = LicenceServer.Start();

        var result = await CreateService(new Uri(server.BaseUrl)).ActivateAsync(" ABCD-1234 ", CancellationToken.None);

        Assert.False(result.Success);
        Assert.False(result.State.CanUseLicensedFeatures);
        Assert.Equal(LicenseCondition.InvalidKey, result.State.Condition);
        Assert.Equal(["/v1/licences/activate"], server.Requests);
    }

    [Fact]
    public async Task AnUnreachableLicenceServiceLeavesTheStudioUnlicensed()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var result = await CreateService(new Uri($"http://127.0.0.1:{port}/")).ActivateAsync("ABCD-1234", CancellationToken.None);

        Assert.False(result.Success);
        Assert.False(result.State.CanUseLicensedFeatures);
        Assert.Equal(LicenseCondition.Offline, result.State.Condition);
    }

    // The files a run is deployed with are found where the runtime looks: the project's resource
    // file replaces the shared one of the same path, and its string table is read by the StdLib.
    [Fact]
    public void DeployedResourcesAreWhereTheRuntimeReadsThem()
    {
        var solution = new TelsarenSolution();
        var project = new TelsarenProject { Name = "App" };
        solution.Projects.Add(project);
        solution.SharedResourceFiles.Add(new ProjectResourceFile { RelativePath = "data/words.txt", Data = [1] });
        project.ResourceFiles.Add(new ProjectResourceFile { RelativePath = "data/words.txt", Data = [2] });
        var table = new LocalisedStringTable { Locale = "en-GB" };
        table.Entries["Greeting"] = "Hello";
        project.LocalisedStrings.Add(table);

        var resources = ProjectAssetDeployment.CollectResources(solution, project);

        var file = Assert.Single(resources, resource => resource.RelativePath == "Resources/Files/data/words.txt");
        Assert.Equal([2], file.Data);
        var strings = LocalisationResourceProvider.FromResourceFiles(
            resources.Select(resource => (resource.RelativePath, resource.Data)), LocalisationPlatform.Any);
        Assert.Equal("Hello", strings.Localise("Greeting", "en-GB", null));
    }
}
