/*
 * Starts a preview host process and forwards each output or error line to a callback, flagged true
 * for stderr. It also lets callers wait for exit, write scenario lines to stdin and kill the
 * process tree. KillTree acts at most once, and Dispose kills, waits up to three seconds, then
 * disposes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

/// <summary>Owns exactly one bundled headless preview host process graph.</summary>
internal sealed class MobilePreviewProcess : IMobilePreviewProcess
{
   private readonly Process _process;
   private int _terminated;
   public bool TerminationRequested => Volatile.Read(ref _terminated) != 0;

   internal MobilePreviewProcess(ProcessStartInfo startInfo, Action<string, bool> infrastructureOutput)
   {
      // startInfo must redirect input, output and error, otherwise the async reads and
      // StandardInput fail.
      _process = new() { StartInfo = startInfo };
      // Host output is infrastructure only.
      _process.OutputDataReceived += (_, line) => { if (line.Data is not null) infrastructureOutput(line.Data + "\n", false); };
      _process.ErrorDataReceived += (_, line) => { if (line.Data is not null) infrastructureOutput(line.Data + "\n", true); };
      // If start or reading fails, the process object is disposed before the exception is
      // rethrown.
      try
      {
         if (!_process.Start()) throw new IOException("Mobile Preview could not start its bundled host.");
         _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
      }
      catch { _process.Dispose(); throw; }
   }

   public async Task<int> WaitForExitAsync(CancellationToken ct)
   {
      await _process.WaitForExitAsync(ct).ConfigureAwait(false);
      // The parameterless wait lets the redirected output events finish before the exit code is
      // read.
      _process.WaitForExit(); return _process.ExitCode;
   }

   public async Task WriteScenarioAsync(string message, CancellationToken ct)
   {
      await _process.StandardInput.WriteLineAsync(message.AsMemory(), ct).ConfigureAwait(false);
      await _process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
   }

   public void KillTree()
   {
      // Only the first caller kills; later calls return at once.
      if (Interlocked.Exchange(ref _terminated, 1) != 0) return;
      try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
      catch (InvalidOperationException) { }
   }

   public void Dispose()
   {
      KillTree();
      try { _process.WaitForExit(3000); }
      catch (InvalidOperationException) { }
      _process.Dispose();
   }
}
