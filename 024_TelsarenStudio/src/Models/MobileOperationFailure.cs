/*
 * Turns export results and readiness reports into a code, message and optional readiness for the
 * user, falling back to generic text when the source gives none.
 */
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Models;

/// <summary>User-visible guidance without exposing native exception details.</summary>
internal sealed record MobileOperationFailure(string Code, string Message, MobileReadinessReport? Readiness = null)
{
    /// <summary>
    /// Setup is offered when attached readiness is not Ready, or when the environment-changed code
    /// is present even with no report.
    /// </summary>
    internal bool CanOpenSetup => Readiness is { State: not MobileReadinessState.Ready } ||
                                  Code == "mob.env.changed";

    internal static MobileOperationFailure FromExport(MobileExportWorkflowResult result) =>
        new(result.Native.FailureCode ?? "mob.export.failed",
            result.Native.FailureMessage ?? "Mobile export failed.",
            result.Readiness);

    /// <summary>
    /// The environment-changed code is skipped when picking the code, and all recovery actions are
    /// joined into one message.
    /// </summary>
    internal static MobileOperationFailure FromReadiness(MobileReadinessReport report) =>
        new(report.DiagnosticCodes.FirstOrDefault(code => code != "mob.env.changed") ??
                "mob.probe.evidence.missing",
            string.Join(" ", report.RecoveryActions.DefaultIfEmpty(
                "Open Mobile Setup to check the tools for this operation.")),
            report);
}
