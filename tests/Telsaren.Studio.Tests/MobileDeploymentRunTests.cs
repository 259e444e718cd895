using System.Diagnostics;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

public sealed class MobileDeploymentRunTests
{
    private const string ExitLeavingAHelper = "sleep 20 & echo done";

    // A deployment tool that exits but leaves a helper holding its output ends when the caller
    // cancels, instead of waiting for the helper.
    [Fact]
    public async Task ADeploymentRunThatLeftAHelperEndsOnCancel()
    {
        var info = new ProcessStartInfo("sh", ["-c", ExitLeavingAHelper]) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var run = new MobileDeploymentProcessRunner().RunAsync(info, new Progress<string>(), cancel.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    // A probe tool that exits but leaves a helper holding its output times out at its deadline.
    [Fact]
    public async Task AProbeThatLeftAHelperTimesOut()
    {
        var runner = new RealMobileProbeProcessRunner(new MobileProbeDeadlines { FastEnvironment = TimeSpan.FromSeconds(1) });
        var request = new MobileProbeProcessRequest("sh", ["-c", ExitLeavingAHelper], new Dictionary<string, string>(), MobileProbeCategory.FastEnvironment);
        Assert.True((await runner.RunAsync(request, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10))).TimedOut);
    }

    // A profile's certificate cut off inside its subject's attribute type has no team, instead of throwing.
    [Fact]
    public void ACertificateCutOffInItsSubjectHasNoTeam() =>
        Assert.Null(MobileCertificateReader.ReadTeam(
            [0x30, 0x10, 0x30, 0x0E, 0x02, 0x01, 0x01, 0x30, 0x00, 0x30, 0x00, 0x30, 0x00, 0x30, 0x06, 0x31, 0x04, 0x30, 0x02, 0x06, 0x03, 0x55]));

    // A development-device export without its signing certificate shows the Signing row, which carries that failure.
    [Fact]
    public void ADeviceExportWithoutItsCertificateShowsTheSigningRowNeedingAction()
    {
        var context = new MobileOperationContext(Guid.NewGuid(), Guid.NewGuid(), "Export", MobileExecutionTarget.IosDevice,
            "Release", null!, null!, Guid.NewGuid(), default) { ExportMethod = MobileExportMethod.DevelopmentDeviceApp };
        var report = new Services.MobileHost.MobileReadinessReport(Services.MobileHost.MobileReadinessState.Blocked,
            ["mob.sign.identity.missing"], Services.MobileHost.MobileReadinessReport.NoValues, Services.MobileHost.MobileReadinessReport.NoValues,
            "signing", null, null, 0, false, null, [], context, context.StudioSessionId, false);
        var signing = Assert.Single(MobileSetupChecklist.FromReport(report), item => item.Area == MobileSetupArea.Signing);
        Assert.Equal(MobileSetupItemState.ActionRequired, signing.State);
        Assert.Equal(["mob.sign.identity.missing"], signing.DiagnosticCodes);
    }

    // A provisioning profile whose certificate data is not base64 is reported as malformed, instead of throwing.
    [Fact]
    public void AProfileWhoseCertificateDataIsNotBase64IsMalformed() =>
        Assert.Equal(MobileProbeStatus.Malformed, MobileTargetParsers.ParseProvisioningProfile(
            "<plist version=\"1.0\"><dict><key>UUID</key><string>A</string><key>Name</key><string>Dev</string>" +
            "<key>ExpirationDate</key><date>2030-01-01T00:00:00Z</date>" +
            "<key>DeveloperCertificates</key><array><data>not base64!</data></array></dict></plist>",
            "dev.mobileprovision").Status);

    // Creating a simulator with no model chosen leaves the reason in the setup progress text, instead of clearing it.
    [AvaloniaFact]
    public async Task CreatingASimulatorWithNoModelChosenShowsWhy()
    {
        var window = new MainWindowViewModel();
        var contexts = (Dictionary<MobileExecutionTarget, MobileOperationContext>)typeof(MainWindowViewModel)
            .GetField("_mobileHostContexts", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
        contexts[MobileExecutionTarget.IosSimulator] = new MobileOperationContext(Guid.NewGuid(), Guid.NewGuid(), "Run/Debug",
            MobileExecutionTarget.IosSimulator, "Debug", null!, null!, Guid.NewGuid(), default);
        await window.CreateMobileSimulatorCommand.ExecuteAsync("");
        Assert.Contains("Choose a simulator model first.", window.MobileSetupActionProgress);
    }
}
