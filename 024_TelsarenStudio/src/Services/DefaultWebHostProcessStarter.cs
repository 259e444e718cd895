/*
 * Launches a process from the given start info and wraps it for the caller. Output and error are
 * forced to be redirected with no shell, so both streams can be read line by line. The wrapper
 * exposes the id, the exit state, line reads, waiting for exit, and killing the whole process
 * tree.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

/// <summary>
/// Starts the Web host as an operating-system process with redirected output.
/// </summary>
internal sealed class DefaultWebHostProcessStarter : IWebHostProcessStarter
{
    public static readonly DefaultWebHostProcessStarter Instance = new();

    public IWebHostProcess Start(ProcessStartInfo startInfo)
    {
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        // Process.Start can return null instead of throwing, and that case becomes an exception
        // here.
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The Web host process could not be started.");
        return new WebHostProcess(process);
    }

    private sealed class WebHostProcess(Process process) : IWebHostProcess
    {
        private volatile bool _terminationRequested;

        public int Id => process.Id;
        public bool HasExited => process.HasExited;
        /// <summary>
        /// ExitCode throws while the process runs, so it is read only after HasExited is true; a
        /// running process gives null.
        /// </summary>
        public int? ExitCode => process.HasExited ? process.ExitCode : null;
        public bool TerminationRequested => _terminationRequested;

        public Task<string?> ReadStandardOutputLineAsync(CancellationToken ct) =>
            process.StandardOutput.ReadLineAsync(ct).AsTask();

        public Task<string?> ReadStandardErrorLineAsync(CancellationToken ct) =>
            process.StandardError.ReadLineAsync(ct).AsTask();

        public Task WaitForExitAsync(CancellationToken ct) => process.WaitForExitAsync(ct);

        public void KillTree()
        {
            // The flag is set before the kill, and is volatile so another thread sees it, which
            // lets a reader tell a requested end from a crash. The catch covers a process that
            // exits between the check and the kill.
            _terminationRequested = true;
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        }

        public void Dispose() => process.Dispose();
    }
}
