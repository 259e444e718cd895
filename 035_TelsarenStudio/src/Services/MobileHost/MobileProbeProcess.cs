using System.ComponentModel;
using System.Diagnostics;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>One external tool run by a probe: no shell, the given environment added, bounded by its category's deadline.</summary>
internal sealed record MobileProbeProcessRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment,
    MobileProbeCategory Category);

/// <summary>What a probe's tool did: its exit code and output, or that it timed out or never started.</summary>
internal sealed record MobileProbeProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut,
    bool FailedToStart,
    string? FailureMessage)
{
    internal static MobileProbeProcessResult Timeout() => new(-1, "", "", true, false, null);
}

/// <summary>Runs probe tools as real processes; on its deadline the whole process tree is killed.</summary>
internal sealed class RealMobileProbeProcessRunner(MobileProbeDeadlines? deadlines = null) : IMobileProbeProcessRunner
{
    private readonly MobileProbeDeadlines _deadlines = deadlines ?? MobileProbeDeadlines.Default;

    public async Task<MobileProbeProcessResult> RunAsync(MobileProbeProcessRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(request.FileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in request.Arguments)
            info.ArgumentList.Add(argument);
        foreach (var (name, value) in request.Environment)
            info.Environment[name] = value;

        using var process = new Process { StartInfo = info };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new MobileProbeProcessResult(-1, "", "", false, true, ex.Message);
        }

        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(DeadlineOf(request.Category));
        try
        {
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                // It exited between the deadline and the kill.
            }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            await Task.WhenAll(output, errors).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return MobileProbeProcessResult.Timeout();
        }
        // A helper the tool left behind can hold the pipes open after it exits.
        try
        {
            await Task.WhenAll(output, errors).WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            ct.ThrowIfCancellationRequested();
            return MobileProbeProcessResult.Timeout();
        }
        return new MobileProbeProcessResult(process.ExitCode, await output.ConfigureAwait(false),
            await errors.ConfigureAwait(false), false, false, null);
    }

    private TimeSpan DeadlineOf(MobileProbeCategory category) => category switch
    {
        MobileProbeCategory.ToolInventory => _deadlines.ToolInventory,
        MobileProbeCategory.DeviceDetail => _deadlines.DeviceDetail,
        MobileProbeCategory.SigningInventory => _deadlines.SigningInventory,
        _ => _deadlines.FastEnvironment
    };
}
