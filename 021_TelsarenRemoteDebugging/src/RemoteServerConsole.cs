/*
 * Runs a server until it finishes or is asked to stop. Ctrl+C, and SIGINT and SIGTERM outside
 * Windows, all cancel one linked token passed to the server. Its log and ready messages go to the
 * console. Returns 0 on normal completion and 1 after printing any exception.
 */
using System.Runtime.InteropServices;

namespace Telsaren.RemoteDebugging;

/// <summary>Console mode for Linux and macOS services or Windows command-line use.</summary>
public static class RemoteServerConsole
{
    public static async Task<int> RunAsync(RemoteDebuggerServer server, CancellationToken ct = default)
    {
        using var shutdown = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Console.CancelKeyPress += OnCancelKeyPress;
        using var interrupt = OperatingSystem.IsWindows() ? null : PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSigInt);
        using var terminate = OperatingSystem.IsWindows() ? null : PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSigTerm);
        server.LogMessage += message => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        server.Ready += endpoint => Console.WriteLine($"Ready on {endpoint}");
        try
        {
            await server.RunAsync(shutdown.Token);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Remote debugger failed: " + ex.Message);
            return 1;
        }
        finally
        {
            // Runs before the using declarations dispose the token source, so a late Ctrl+C cannot
            // cancel a disposed source.
            Console.CancelKeyPress -= OnCancelKeyPress;
        }

        void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs args)
        {
            // Cancelling the default action keeps the process alive, so the server stops through
            // the token instead.
            args.Cancel = true;
            shutdown.Cancel();
        }

        void OnSigInt(PosixSignalContext context)
        {
            context.Cancel = true;
            shutdown.Cancel();
        }

        void OnSigTerm(PosixSignalContext context)
        {
            context.Cancel = true;
            shutdown.Cancel();
        }
    }
}
