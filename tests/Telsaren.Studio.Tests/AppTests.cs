/*
 * Tests the Studio's licence client in two cases. When a local licence server rejects the key,
 * activation is refused. When nothing answers, the state is reported as offline. In both cases the
 * licensed features stay locked.
 */
using System.Net;
using System.Net.Sockets;
using LicenceServerStandIn;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Tests;

// The licence check stays in force: the Studio's licence requests go to this machine, where the
// licence service stand-in refuses them, and no answer it can give unlocks the licensed features.
public sealed class AppTests
{
    /// <summary>
    /// Each service gets a fresh temporary directory, so no two tests share one.
    /// </summary>
    private static KeyTowerLicenseService CreateService(Uri origin) => new(
        new HttpClient(),
        origin,
        StudioLicensing.KeyTowerSigningPublicKey,
        Directory.CreateTempSubdirectory("telsaren-licence-").FullName,
        new DateOnly(2026, 12, 1));

    [Fact]
    public async Task ActivationIsRefusedByTheLicenceService()
    {
        using var server = LicenceServer.Start();

        var result = await CreateService(new Uri(server.BaseUrl)).ActivateAsync(" ABCD-1234 ", CancellationToken.None);

        Assert.False(result.Success);
        Assert.False(result.State.CanUseLicensedFeatures);
        Assert.Equal(LicenseCondition.InvalidKey, result.State.Condition);
        // Exactly one request, to the activate path, reached the server.
        Assert.Equal(["/v1/licences/activate"], server.Requests);
    }

    [Fact]
    public async Task AnUnreachableLicenceServiceLeavesTheStudioUnlicensed()
    {
        // Binding port 0 and stopping at once yields a port with nothing listening, so the
        // activation request's connection is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var result = await CreateService(new Uri($"http://127.0.0.1:{port}/")).ActivateAsync("ABCD-1234", CancellationToken.None);

        Assert.False(result.Success);
        Assert.False(result.State.CanUseLicensedFeatures);
        Assert.Equal(LicenseCondition.Offline, result.State.Condition);
    }
}
