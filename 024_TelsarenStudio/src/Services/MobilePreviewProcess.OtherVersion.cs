/*
 * Starts a host process, forwards each line it writes to a callback with a flag set for stderr
 * lines, sends scenario messages on its stdin, and ends it. A termination flag that is set once
 * lets KillTree and Dispose be called repeatedly, and Dispose kills, waits briefly, then releases
 * the process.
 */
using System.Diagnostics;

namespace Telsaren.Studio.Services;

internal sealed class MobilePreviewProcess : IMobilePreviewProcess
{
    readonly Process _process;
    /// <summary>
    /// Stays 0 until the first KillTree, then 1.
    /// </summary>
    int _terminated;

    internal MobilePreviewProcess(
        ProcessStartInfo startInfo,
        Action<string, bool> infrastructureOutput)
    {
        _process = new Process { StartInfo = startInfo };
        // Data is null when the stream closes, so only real lines reach the callback, each with
        // its newline restored.
        _process.OutputDataReceived +=
            (_, line) => { if (line.Data is not null) infrastructureOutput(line.Data + "\n", false); };
        _process.ErrorDataReceived +=
            (_, line) => { if (line.Data is not null) infrastructureOutput(line.Data + "\n", true); };
        try
        {
            if (!_process.Start())
                throw new IOException("Mobile Preview could not start its bundled host.");
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }
        catch
        {
            // Releases the Process before rethrowing when the start fails.
            _process.Dispose();
            throw;
        }
    }

    public bool TerminationRequested => Volatile.Read(ref _terminated) != 0;
    public async Task<int> WaitForExitAsync(CancellationToken ct)
    {
        // The parameterless wait after process exit also drains the
        // redirected output streams before the exit code is reported.
        await _process.WaitForExitAsync(ct).ConfigureAwait(false);
        _process.WaitForExit();
        return _process.ExitCode;
    }
    public async Task WriteScenarioAsync(string message, CancellationToken ct)
    {
        await _process.StandardInput.WriteLineAsync(message.AsMemory(), ct).ConfigureAwait(false);
        // Flushing sends the line to the host at once instead of leaving it in the writer's
        // buffer.
        await _process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
    }

    public void KillTree()
    {
        // Only the first caller proceeds to kill.
        if (Interlocked.Exchange(ref _terminated, 1) != 0) return;
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        KillTree();
        // Gives the killed tree up to 3000 ms to exit before the handle is disposed.
        try { _process.WaitForExit(3000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
