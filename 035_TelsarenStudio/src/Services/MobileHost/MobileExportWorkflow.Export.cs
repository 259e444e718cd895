using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Services.MobileHost
{
    /// <summary>
    /// The export entry point: licence, project, host readiness and compilation checks run here.
    /// The native Xcode archive and IPA step has no implementation in this Studio
    /// (MobileNativeExporter holds only its helpers), so an export that passes every check ends
    /// with that step's failure code.
    /// </summary>
    internal sealed partial class MobileExportWorkflow
    {
        internal async Task<MobileExportWorkflowResult> ExportAsync(
            MobileExportWorkflowRequest request,
            LicensedFeatureAuthorisation authorisation,
            CancellationToken ct,
            IProgress<string> progress = null)
        {
            progress ??= SilentProgress.Instance;
            if (authorisation == null)
                return MobileExportWorkflowResult.Failed("mob.export.licence", "Mobile export needs a licence that includes licensed features.");
            if (!Guid.TryParse(request.Solution.Id, out var solutionId) || !Guid.TryParse(request.Project.Id, out var projectId)
                || request.Project.Type != ProjectType.Mobile)
                return MobileExportWorkflowResult.Failed("mob.export.project.invalid", "Select a Mobile application project before exporting.");

            progress.Report("Checking iOS export readiness...");
            var target = request.Method == MobileExportMethod.SimulatorApp ? MobileExecutionTarget.IosSimulator : MobileExecutionTarget.IosDevice;
            var context = host.CaptureContext(solutionId, projectId, "Export", target, request.Configuration) with
            {
                ExportMethod = request.Method,
                ExportBundleIdentifier = MobileExportSettings.Resolve(request.Project).BundleIdentifier,
                ExportSigningIdentitySha1 = request.SigningIdentitySha1,
                ExportProvisioningProfileUuid = request.ProvisioningProfileUuid,
            };
            var readiness = await host.EvaluateAsync(context, forceRecheck: true, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (!OperatingSystem.IsMacOS() || context.Tools.OperatingSystem != "osx")
                return MobileExportWorkflowResult.Failed("mob.host.os.unsupported", "Native iOS export requires a Mac.", readiness);
            if (readiness.State != MobileReadinessState.Ready)
                return MobileExportWorkflowResult.Failed(
                    readiness.DiagnosticCodes.FirstOrDefault() ?? "mob.export.not.ready",
                    "The Mac is not ready for iOS export. Open Mobile Setup to see what is missing.", readiness);

            progress.Report("Compiling the app...");
            var compiled = await Task.Run(() => request.Solution.CompileProject(request.Project, CompilationTarget.Application,
                CompilationTargetOS.MacOS, ct), ct).ConfigureAwait(false);
            var diagnostics = compiled.Errors.Concat(compiled.Warnings ?? Enumerable.Empty<CompilationError>()).ToArray();
            if (compiled.Function == null || compiled.Errors.Count > 0)
                return new(MobileNativeExportResult.Failed("mob.build.compile.failed", "The app has compile errors."), readiness, diagnostics);

            progress.Report("Building the app export...");
            return new(MobileNativeExportResult.Failed("mob.export.native.unavailable",
                "This Studio has no native Xcode export step; the app compiled and the Mac is ready, but no archive was built."),
                readiness, diagnostics);
        }
    }
}
