using System;
using System.Collections.Generic;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.VM;

namespace Telsaren.Studio.Services.MobileHost
{
    /// <summary>
    /// The inputs of a mobile native export: the solution and project, the export method, the build
    /// configuration, the output directory, the debug-capability choice, and the optional signing
    /// certificate and provisioning profile.
    /// </summary>
    internal sealed record MobileExportWorkflowRequest(
        TelsarenSolution Solution,
        TelsarenProject Project,
        MobileExportMethod Method,
        string Configuration,
        string OutputDirectory,
        // Debug capability is on unless the caller passes false.
        bool DebugCapability = true,
        // The signing certificate and provisioning profile; null when none is supplied.
        string SigningIdentitySha1 = null,
        string ProvisioningProfileUuid = null);

    /// <summary>
    /// The outcome of a mobile export: the native export result, the readiness report and the
    /// compiler diagnostics.
    /// </summary>
    internal sealed record MobileExportWorkflowResult(
        MobileNativeExportResult Native,
        MobileReadinessReport Readiness,
        IReadOnlyList<CompilationError> Diagnostics)
    {
        /// <summary>
        /// Success and cancellation come only from the native export result, whatever the readiness
        /// report or the diagnostics hold.
        /// </summary>
        internal bool Succeeded => Native.Succeeded;
        internal bool Cancelled => Native.Cancelled;

        /// <summary>
        /// Builds a failed result with no diagnostics; the readiness report stays null unless the
        /// caller supplies one.
        /// </summary>
        internal static MobileExportWorkflowResult Failed(string code, string message, MobileReadinessReport readiness = null)
            => new(MobileNativeExportResult.Failed(code, message), readiness, Array.Empty<CompilationError>());
    }

    internal sealed partial class MobileExportWorkflow
    {
        private readonly MobileHostReadinessCoordinator host;
        /// <summary>
        /// Optional, so it may be null; takes two strings and a flag and returns a string.
        /// </summary>
        private readonly Func<string, string, bool, string> runtimeAssets;
        private readonly IMobileDeploymentProcessRunner runner;

        public MobileExportWorkflow(
            MobileHostReadinessCoordinator host,
            Func<string, string, bool, string> runtimeAssets = null,
            IMobileDeploymentProcessRunner runner = null)
        {
            this.host = host;
            this.runtimeAssets = runtimeAssets;
            this.runner = runner;
        }

        /// <summary>
        /// An IProgress that drops every report, for calls that need a progress sink when no caller
        /// supplies one.
        /// </summary>
        private sealed class SilentProgress : IProgress<string> { internal static readonly SilentProgress Instance = new(); public void Report(string value) { } }
    }
}
