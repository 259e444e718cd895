using Avalonia;
using Telsaren.RemoteDebugging;

namespace Telsaren.RemoteDebugger;

/// <summary>
/// The Remote Debugger's start. With --host-cli, --host-desktop or --host-web the process is the
/// application host that EmbeddedHostResolver launches for a deployed app; otherwise it parses its
/// options and runs the server in a window, or in the console with --headless.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            switch (args[0])
            {
                case "--host-cli": return RemoteAppHost.RunCommandLine(args[1..]);
                case "--host-desktop": return RemoteAppHost.RunDesktop(args[1..]);
                case "--host-web": return Telsaren.Host.Web.WebHostEntryPoint.RunAsync(args[1..]).GetAwaiter().GetResult();
            }
        }

        if (!RemoteServerArguments.TryParse(args, agent: false, out var options, out var error))
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine(RemoteServerArguments.Usage());
            return 2;
        }
        if (options.Help)
        {
            Console.WriteLine(RemoteServerArguments.Usage());
            return 0;
        }
        if (options.Version)
        {
            Console.WriteLine(RemoteDebuggerBuildInfo.Version);
            return 0;
        }
        if (options.Headless)
        {
            var server = new RemoteDebuggerServer(
                options.ToServerOptions(RemoteDebuggerBuildInfo.Version), EmbeddedHostResolver.Resolve);
            return RemoteServerConsole.RunAsync(server).GetAwaiter().GetResult();
        }

        App.Options = options;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
