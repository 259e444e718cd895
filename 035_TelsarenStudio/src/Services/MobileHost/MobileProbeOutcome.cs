namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// The result of one host probe: evidence (Value) when it succeeded, otherwise how it fell short,
/// with the tool's exit code, a diagnostic code where one applies, and a message.
/// </summary>
internal sealed record MobileProbeOutcome<T>(
    MobileProbeStatus Status,
    T? Value,
    int? ExitCode,
    string? DiagnosticCode,
    string? Message)
{
    /// <summary>Only a successful probe carries evidence; nothing else is guessed from.</summary>
    public bool IsEvidence => Status == MobileProbeStatus.Succeeded;

    /// <summary>Why a probe gave no evidence: its message, else its diagnostic code, else its status.</summary>
    public string Reason => Message ?? DiagnosticCode ?? Status.ToString();

    internal static MobileProbeOutcome<T> Ok(T value) => new(MobileProbeStatus.Succeeded, value, 0, null, null);

    internal static MobileProbeOutcome<T> Failed(int? exitCode, string? diagnosticCode, string? message) =>
        new(MobileProbeStatus.Failed, default, exitCode, diagnosticCode, message);

    internal static MobileProbeOutcome<T> Malformed(string message) =>
        new(MobileProbeStatus.Malformed, default, null, null, message);

    internal static MobileProbeOutcome<T> TimedOut() =>
        new(MobileProbeStatus.TimedOut, default, null, null, "The probe did not finish in time.");

    internal static MobileProbeOutcome<T> NotRun(string message) =>
        new(MobileProbeStatus.NotRun, default, null, null, message);
}
