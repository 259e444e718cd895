/*
 * Checks two iOS mobile host failure paths with no Xcode or simulator involved: a native build
 * cache whose rebuild fails, and a simulator deployment whose process runner always fails. The
 * cache test calls AcquireAsync twice on the same folders and expects the same exception both
 * times. The simulator test assembles the compatibility manifest, resolved tools, operation
 * context and deployment request that MobileSimulatorDeploymentPhases takes, and gives it
 * FailingRunner in place of a real process runner.
 */
using System.Diagnostics;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Tests;

public sealed class MobileCacheAndSimulatorTests
{
    // A cache rebuild that fails releases its lease, so the next acquisition meets the same
    // failure instead of a locked lease file.
    [Fact]
    public async Task AFailedCacheRebuildReleasesItsLease()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        var parent = Path.Combine(root, "native");
        // The source folder exists but is empty, and the native parent folder is not created. Both
        // calls must throw FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => MobileNativeRunBuildCache.AcquireAsync(parent, source, "", TestContext.Current.CancellationToken));
        await Assert.ThrowsAsync<FileNotFoundException>(() => MobileNativeRunBuildCache.AcquireAsync(parent, source, "", TestContext.Current.CancellationToken));
    }

    // On a simulator without the app, the failed container query means no installed marker.
    [Fact]
    public async Task AnAppNotYetOnTheSimulatorHasNoMarker()
    {
        var combination = new MobileCompatibilityCombination
        {
            Identity = "c", StudioAssets = [], HostMacOS = "14.0", Arch = "arm64", DotnetSdk = "10.0.100",
            WorkloadSet = "", IosPack = "", Avalonia = "", Xcode = "", XcodeBuild = "", IosSdk = "iphoneos18.0",
            SimulatorRuntimes = [], Rids = ["iossimulator-arm64"], IosDeploymentMinimum = "", IpadOSDeploymentMinimum = "",
            Operations = [], DeviceFamilies = [], Channel = MobileManifestChannel.Stable, Status = MobileManifestStatus.Supported,
            QualifiedAtUtc = default, Evidence = "", Limits = [], SetupLinks = [],
        };
        var manifest = new MobileCompatibilityManifest
        {
            SchemaVersion = 1, Revision = 1, PublishedAtUtc = default, Combinations = [combination], Withdrawals = [],
            AppliesTo = new() { StudioMin = "", StudioMax = "", AssetIds = [] },
        };
        var tools = new MobileResolvedTools("osx", "arm64", "15.0",
            new([], MobileXcodeSelectionSource.System, null!, null!, "/Applications/Xcode.app/Contents/Developer", false),
            null!, new([], "/usr/local/share/dotnet/dotnet", "/usr/local/share/dotnet"));
        var context = new MobileOperationContext(Guid.NewGuid(), Guid.NewGuid(), "Run/Debug", MobileExecutionTarget.IosSimulator,
            "Debug", tools, new(manifest, false, default, null), Guid.NewGuid(), default);
        var request = new MobileDeploymentRequest(context, "iossimulator-arm64", "net10.0-ios18.0", "com.example.app",
            "App", "1.0", "1", "development", false, false, null!);
        using var phases = new MobileSimulatorDeploymentPhases(null!, null!, "/", Guid.NewGuid().ToString(), "",
            _ => Task.FromResult(""), runner: new FailingRunner());
        // Every process the phases start gets FailingRunner's result, so the container query fails
        // and InstalledMarkerAsync must return null.
        Assert.Null(await phases.InstalledMarkerAsync(request, TestContext.Current.CancellationToken));
    }

    /// <summary>
    /// Starts nothing: every call, whatever its ProcessStartInfo, returns the same fixed
    /// MobileProbeProcessResult carrying the error text "No such app.".
    /// </summary>
    private sealed class FailingRunner : IMobileDeploymentProcessRunner
    {
        public Task<MobileProbeProcessResult> RunAsync(ProcessStartInfo info, IProgress<string> progress, CancellationToken ct,
            bool captureFullStandardOutput = false) =>
            Task.FromResult(new MobileProbeProcessResult(2, "", "No such app.", false, false, null));
    }
}
