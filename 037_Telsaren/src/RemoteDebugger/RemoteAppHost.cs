/*
 * Loads a serialised bytecode app, builds a VM wired either to the console or to a debug
 * connection, runs it and returns the app's exit code. Both entry points call TryLoad, CreateVm
 * and Execute in that order. The desktop entry point also registers the desktop standard library
 * and publishes the VM through HostDesktopApp. It then runs the VM on a background thread while
 * Avalonia's lifetime holds the calling thread. With a debugger, Execute waits for its initial
 * configuration, then reports termination and disposes the connection, both on timeout and after
 * the run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Telsaren.DebugProtocol;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Telsaren.VM.Serialisation;
using DebugConnection = Telsaren.VM.Debugging.RemoteDebugger;

namespace Telsaren.RemoteDebugger;

/// <summary>
/// Runs a deployed command-line or desktop app inside this process, the way the separate hosts
/// do: `--bytecode &lt;file&gt;` names the app and `--debug-tcp &lt;host:port&gt;` the debug
/// connection; the remaining arguments are the app's own.
/// </summary>
internal static class RemoteAppHost
{
    internal static int RunCommandLine(string[] args)
    {
        // TryLoad has already printed its Fatal message, so only exit code 1 is left to return.
        if (!TryLoad(args, out var function, out var appName, out var appArgs, out var debugger))
            return 1;
        var vm = CreateVm(appName, appArgs, debugger);
        return Execute(vm, function, debugger);
    }

    internal static int RunDesktop(string[] args)
    {
        if (!TryLoad(args, out var function, out var appName, out var appArgs, out var debugger))
            return 1;
        var vm = CreateVm(appName, appArgs, debugger);
        if (debugger != null)
            vm.DebugPropertyInvoker = func => Avalonia.Threading.Dispatcher.UIThread.Invoke(func);
        StdLibDesktopRegistry.Register(vm);
        HostDesktopApp.Vm = vm;

        // The code starts at 1, so a VM thread that never finishes leaves a failure code.
        var exitCode = 1;
        // A background thread, so it cannot keep the process alive once the UI lifetime ends.
        var vmThread = new Thread(() =>
        {
            // Execution waits on HostDesktopApp.PlatformReady, so the app starts only after the
            // desktop side has signalled it is ready.
            HostDesktopApp.PlatformReady.Wait();
            exitCode = Execute(vm, function, debugger);
            // With ShutdownMode.OnExplicitShutdown, closing windows alone does not end the
            // lifetime; this posted Shutdown ends it with the VM's exit code.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                    lifetime.Shutdown(exitCode);
            });
        }) { IsBackground = true, Name = "Telsaren VM" };
        vmThread.Start();
        // This blocks the calling thread until shutdown; the lifetime receives only the app's own
        // arguments.
        AppBuilder.Configure<HostDesktopApp>().UsePlatformDetect().LogToTrace()
            .StartWithClassicDesktopLifetime(appArgs, ShutdownMode.OnExplicitShutdown);
        // The join waits at most five seconds; if the VM thread is still running, the code
        // returned is whatever exitCode holds at that moment.
        vmThread.Join(TimeSpan.FromSeconds(5));
        return exitCode;
    }

    private static bool TryLoad(string[] args, out TelsarenFunction function, out string appName,
        out string[] appArgs, out DebugConnection? debugger)
    {
        var rest = new List<string>(args);
        function = null!;
        appName = "";
        appArgs = [];
        debugger = null;
        // --bytecode and its value may appear anywhere and are removed from the app's arguments;
        // `a --bytecode app.bin b` leaves a and b.
        var bytecodeIndex = rest.IndexOf("--bytecode");
        if (bytecodeIndex < 0 || bytecodeIndex + 1 >= rest.Count)
        {
            Console.Error.WriteLine("Fatal: no bytecode file given (--bytecode <file>).");
            return false;
        }
        var bytecodePath = rest[bytecodeIndex + 1];
        rest.RemoveRange(bytecodeIndex, 2);
        if (!File.Exists(bytecodePath))
        {
            Console.Error.WriteLine($"Fatal: bytecode file not found: {bytecodePath}");
            return false;
        }
        // Only the function and the app name are kept from the deserialised tuple.
        using (var reader = new BinaryReader(File.OpenRead(bytecodePath)))
            (function, appName, _, _, _, _, _) = BytecodeSerializer.Deserialize(reader);

        // --debug-tcp is optional; when nothing follows it, it stays among the app's arguments and
        // no debugger is created.
        var debugIndex = rest.IndexOf("--debug-tcp");
        if (debugIndex >= 0 && debugIndex + 1 < rest.Count)
        {
            var connection = rest[debugIndex + 1];
            rest.RemoveRange(debugIndex, 2);
            try
            {
                // A failed connection ends the load instead of running the app without a debugger.
                debugger = new DebugConnection(TcpClientTransport.FromConnectionInfo(connection));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Fatal: failed to connect debug TCP: {ex.Message}");
                return false;
            }
        }
        appArgs = rest.ToArray();
        return true;
    }

    private static VM.VM CreateVm(string appName, string[] appArgs, DebugConnection? debugger)
    {
        var vm = new VM.VM();
        if (debugger != null) vm.Debugger = debugger;
        StdLibRegistry.Register(vm);
        vm.AppName = appName;
        vm.CommandLineArgs = appArgs;
        // Under a debugger the output travels over the debug connection; otherwise to the console.
        if (debugger == null)
        {
            vm.OnOutput += Console.Write;
            vm.OnErrorOutput += Console.Error.Write;
        }
        // Input always comes from the console, and end of input is read as an empty string.
        vm.OnInput = () => Console.ReadLine() ?? "";
        return vm;
    }

    private static int Execute(VM.VM vm, TelsarenFunction function, DebugConnection? debugger)
    {
        // Under a debugger, execution waits up to 15 seconds for the initial configuration; on
        // timeout the debugger is told the app ended with code 1.
        if (debugger != null && !debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(15)))
        {
            const string message = "The debugger did not provide its initial breakpoint and watchpoint configuration.";
            Console.Error.WriteLine($"Fatal: {message}");
            debugger.NotifyTerminated(1, message);
            debugger.Dispose();
            return 1;
        }
        var result = vm.Execute(new TelsarenClosure(function));
        // Only a runtime error counts as failed for the error report; any result other than Ok
        // gives exit code 1, and Ok returns the app's own ExitCode.
        var failed = result == InterpretResult.RuntimeError;
        // Without a debugger the error is printed here; with one, its diagnostic message goes in
        // the termination notice instead.
        if (failed && vm.LastError != null && debugger == null)
            Console.Error.WriteLine(vm.LastError.ToString());
        var exitCode = result == InterpretResult.Ok ? vm.ExitCode : 1;
        debugger?.NotifyTerminated(exitCode, failed ? vm.LastError?.DiagnosticMessage : null);
        debugger?.Dispose();
        return exitCode;
    }
}
