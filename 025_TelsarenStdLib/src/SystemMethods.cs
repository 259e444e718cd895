/*
 * Registers the script-visible System members on a VM through a native registry, grouped so each
 * host profile can pick the set it allows. RegisterCore supplies platform, environment, network
 * and version queries, RegisterClock the two tick counters, RegisterHostActions the members that
 * act on the desktop or end the run, RegisterSleep the blocking wait, and RegisterOutput the raw
 * and error writers. The full Register takes every group, while the web, worker, studio-script and
 * mobile entry points each take a subset. Only the shared Stopwatch carries state, and the groups
 * can be registered in any order.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The System module. Every profile gets the platform, environment and clock members; the
/// desktop and command-line profiles add the host actions (Beep, OpenURL, Quit) and the blocking
/// Sleep; output (Write, ErrorPrint, ErrorWrite) is registered on its own.
/// </summary>
internal static class SystemMethods
{
    /// <summary>
    /// Started once when the class is initialized, so every VM in the process reads the same clock,
    /// not one restarted per script.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Wraps the VM in a VmNativeRegistry so the same grouping code serves both VM hosts and any
    /// other registry.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    /// <summary>
    /// The full set, used by profiles that may touch the desktop and block their thread.
    /// </summary>
    internal static void Register(IExecutionNativeRegistry registry)
    {
        RegisterCore(registry);
        RegisterClock(registry);
        RegisterHostActions(registry);
        RegisterSleep(registry);
        RegisterOutput(registry);
    }

    /// <summary>Server-side web sessions share one process: no host actions and no blocking sleep.</summary>
    public static void RegisterWeb(VM.VM vm)
    {
        var registry = new VmNativeRegistry(vm);
        RegisterCore(registry);
        RegisterClock(registry);
    }

    /// <summary>A worker process may block its own thread, but has no desktop to act on.</summary>
    public static void RegisterWorker(VM.VM vm)
    {
        var registry = new VmNativeRegistry(vm);
        RegisterCore(registry);
        RegisterClock(registry);
        RegisterSleep(registry);
    }

    /// <summary>
    /// A studio script gets exactly the worker set: core, clock and Sleep.
    /// </summary>
    public static void RegisterStudioScript(VM.VM vm) => RegisterWorker(vm);

    /// <summary>
    /// Registers only Ticks and TicksMilliseconds; no core or output members come with it.
    /// </summary>
    public static void RegisterMobileClock(VM.VM vm) => RegisterClock(new VmNativeRegistry(vm));

    public static void RegisterOutput(VM.VM vm) => RegisterOutput(new VmNativeRegistry(vm));

    private static void RegisterOutput(IExecutionNativeRegistry registry)
    {
        // Sends the text with no line ending added, unlike ErrorPrint below.
        registry.RegisterNativeSharedMethod("System", "Write", 1, (execution, args) =>
        {
            execution.SendOutput(Text(execution, args[0]));
            return Value.NothingValue;
        });
        registry.RegisterNativeSharedMethod("System", "ErrorPrint", 1, (execution, args) =>
        {
            // ErrorPrint and ErrorWrite differ only in the appended platform newline.
            execution.SendErrorOutput(Text(execution, args[0]) + Environment.NewLine);
            return Value.NothingValue;
        });
        registry.RegisterNativeSharedMethod("System", "ErrorWrite", 1, (execution, args) =>
        {
            execution.SendErrorOutput(Text(execution, args[0]));
            return Value.NothingValue;
        });
    }

    private static void RegisterClock(IExecutionNativeRegistry registry)
    {
        // Ticks counts sixtieths of a second since start, TicksMilliseconds milliseconds.
        registry.RegisterNativeSharedProperty("System", "Ticks", (_, _) => Value.Dbl(Clock.Elapsed.TotalSeconds * 60));
        // Example: 2.5 seconds after the clock started, Ticks reads 150.0 and TicksMilliseconds
        // 2500.0.
        registry.RegisterNativeSharedProperty("System", "TicksMilliseconds", (_, _) => Value.Dbl(Clock.Elapsed.TotalMilliseconds));
    }

    private static void RegisterSleep(IExecutionNativeRegistry registry)
        => registry.RegisterNativeSharedMethod("System", "Sleep", 1, (_, args) =>
        {
            // DurationBackend turns the script value into a TimeSpan and reports problems under
            // the name System.Sleep; the calling thread stays blocked for that whole span.
            Thread.Sleep(DurationBackend.ToTimerTimeSpan(args[0], "System.Sleep"));
            return Value.NothingValue;
        });

    private static void RegisterHostActions(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeSharedMethod("System", "Beep", 0, (_, _) =>
        {
            // Writes the bell character to the console; nothing happens where no console is
            // attached.
            Console.Write('\a');
            return Value.NothingValue;
        });
        registry.RegisterNativeSharedMethod("System", "OpenURL", 1, (_, args) =>
        {
            try
            {
                // Shell execution hands the string to the operating system, so URLs and documents
                // open in their default handler; the using disposes only the local Process handle.
                using var process = Process.Start(new ProcessStartInfo(args[0].AsString) { UseShellExecute = true });
                // Process.Start can return null when the shell reuses an existing process, and
                // that case is reported as false too.
                return Value.Bool(process != null);
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Only these two launch failures become false; any other exception propagates to
                // the caller.
                return Value.Bool(false);
            }
        });
        registry.RegisterNativeSharedMethod("System", "Quit", 0, (execution, _) =>
        {
            execution.Quit(0);
            return Value.NothingValue;
        });
        registry.RegisterNativeSharedMethod("System", "Quit", 1, (execution, args) =>
        {
            // The script integer is cast to int before being passed as the exit code.
            execution.Quit((int)args[0].AsIntegral);
            return Value.NothingValue;
        });
    }

    private static void RegisterCore(IExecutionNativeRegistry registry)
    {
        // Two objects compare by identity; any other pair, including an object against a
        // non-object, falls back to Value's own Equals.
        registry.RegisterNativeSharedMethod("System", "ReferenceEquals", 2, (_, args) =>
            Value.Bool(args[0].IsObject && args[1].IsObject
                ? ReferenceEquals(args[0].AsObject, args[1].AsObject)
                : args[0].Equals(args[1])));
        // Reads the execution's running count of allocations at the moment of the call.
        registry.RegisterNativeSharedProperty("System", "AllocationCount", (execution, _) => Value.Int(execution.TotalAllocationCount));
        registry.RegisterNativeSharedProperty("System", "Platform", (_, _) =>
            Value.Int(OperatingSystem.IsWindows() ? 0 : OperatingSystem.IsMacOS() ? 1 : 2));
        registry.RegisterNativeSharedProperty("System", "IsMacOS", (_, _) => Value.Bool(OperatingSystem.IsMacOS()));
        registry.RegisterNativeSharedProperty("System", "IsWindows", (_, _) => Value.Bool(OperatingSystem.IsWindows()));
        registry.RegisterNativeSharedProperty("System", "IsLinux", (_, _) => Value.Bool(OperatingSystem.IsLinux()));
        registry.RegisterNativeSharedProperty("System", "IsDebuggerAttached", (execution, _) => Value.Bool(execution.IsDebuggerAttached));
        registry.RegisterNativeSharedMethod("System", "EnvironmentVariable", 1, (_, args) =>
            Value.Str(Environment.GetEnvironmentVariable(args[0].AsString) ?? ""));
        registry.RegisterNativeSharedProperty("System", "Username", (_, _) => Value.Str(Environment.UserName));
        registry.RegisterNativeSharedProperty("System", "ComputerName", (_, _) => Value.Str(Environment.MachineName));
        // A null family keeps addresses of every family.
        registry.RegisterNativeSharedProperty("System", "LocalIPAddresses", (execution, _) => Addresses(execution, null));
        registry.RegisterNativeSharedProperty("System", "LocalIPv4Addresses", (execution, _) => Addresses(execution, AddressFamily.InterNetwork));
        registry.RegisterNativeSharedProperty("System", "LocalIPv6Addresses", (execution, _) => Addresses(execution, AddressFamily.InterNetworkV6));
        registry.RegisterNativeSharedProperty("System", "ProcessorCount", (_, _) => Value.Int(Environment.ProcessorCount));
        registry.RegisterNativeSharedProperty("System", "LocaleCode", (_, _) => Value.Str(System.Globalization.CultureInfo.CurrentCulture.Name));
        registry.RegisterNativeSharedProperty("System", "OSVersion", (_, _) => Value.Str(Environment.OSVersion.Version.ToString()));
        registry.RegisterNativeSharedProperty("System", "OSDescription", (_, _) => Value.Str(RuntimeInformation.OSDescription));
        registry.RegisterNativeSharedProperty("System", "OSArchitecture", (_, _) => Value.Str(RuntimeInformation.OSArchitecture.ToString()));
        registry.RegisterNativeSharedProperty("System", "ProcessArchitecture", (_, _) => Value.Str(RuntimeInformation.ProcessArchitecture.ToString()));
        // ProcessPath can be null, which becomes an empty string.
        registry.RegisterNativeSharedProperty("System", "ExecutablePath", (_, _) => Value.Str(Environment.ProcessPath ?? ""));
        registry.RegisterNativeSharedProperty("System", "WorkingDirectory", (_, _) => Value.Str(Environment.CurrentDirectory));
        // ObjoVersion and Version return the same value, and both give an empty string when the
        // execution reports no version.
        registry.RegisterNativeSharedProperty("System", "ObjoVersion", (execution, _) => Value.Str(execution.TelsarenVersion ?? ""));
        registry.RegisterNativeSharedProperty("System", "Version", (execution, _) => Value.Str(execution.TelsarenVersion ?? ""));
        // The AtLeast tests take one, two or three version parts.
        registry.RegisterNativeSharedMethod("System", "OSVersionAtLeast", -1, (_, args) =>
            Value.Bool(AtLeast(Environment.OSVersion.Version, args)));
        // An execution version that is null or not parseable by Version.TryParse makes the test
        // false, whatever the arguments.
        registry.RegisterNativeSharedMethod("System", "ObjoVersionAtLeast", -1, (execution, args) =>
            Value.Bool(Version.TryParse(execution.TelsarenVersion, out var version) && AtLeast(version, args)));
    }

    /// <summary>
    /// Compares part by part and stops at the first difference. Example: actual 10.0.19045 against
    /// (10, 0, 22000) gives equal, equal, then 19045 &lt; 22000, so false. No parts, or parts all
    /// equal, gives true, and parts beyond the third are ignored.
    /// </summary>
    private static bool AtLeast(Version version, ReadOnlySpan<Value> parts)
    {
        // System.Version reports Minor and Build as -1 when they were not given, so they are
        // lifted to 0: a version of "12" counts as 12.0.0.
        var actual = new[] { version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build) };
        for (var i = 0; i < parts.Length && i < 3; i++)
        {
            var wanted = parts[i].AsIntegral;
            if (actual[i] != wanted) return actual[i] > wanted;
        }

        return true;
    }

    /// <summary>
    /// Only interfaces whose status is Up contribute, loopback included when it is up; each unicast
    /// address becomes its string form, and the result is a script array that is empty when nothing
    /// matches.
    /// </summary>
    private static Value Addresses(ITelsarenExecution execution, AddressFamily? family)
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Select(item => item.Address)
            .Where(address => family == null || address.AddressFamily == family)
            .Select(address => Value.Str(address.ToString()))
            .ToArray();
        return execution.CreateArray(addresses);
    }

    private static string Text(ITelsarenExecution execution, Value value)
        => value.IsString ? value.AsString : execution.StringifyValue(value);
}
