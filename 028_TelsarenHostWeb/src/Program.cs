/*
 * Starts the web host: prints usage and exits when help is requested, otherwise locates the
 * packaged defaults beside the executable and parses the command line against them. Ctrl+C and,
 * off Windows, SIGTERM both cancel one shared token instead of ending the process, so the running
 * service can stop on its own. The process exit code is 0 for help, 2 for a discovery or parse
 * failure, or whatever the service returns.
 */
using System.Runtime.InteropServices;
using Telsaren.Compiler;

namespace Telsaren.Host.Web;

/// <summary>
/// The web host's entry point. It parses the command line against the packaged defaults and runs a
/// <see cref="WebHostService"/> until Ctrl+C or SIGTERM requests shutdown.
/// </summary>
public static class WebHostEntryPoint
{
    public static async Task<int> RunAsync(string[] args)
    {
        // Help is checked before package discovery, so usage still prints when the package cannot
        // be found.
        if (args.Any(argument => argument is "--help" or "-h"))
        {
            Console.WriteLine("""
Telsaren.Host.Web usage:
  --bytecode <path>            Compiled .objoc bytecode file (required for a development host)
  --deployment <path>          Validated deployment-input JSON file (required for a development host)
  --resources <dir>            Asset/resource root directory (required for a development host)
  --plugin-runtime <path>      Plugin runtime manifest (app.runtime.json); default: staged beside the bytecode
  --urls <url>                 Semicolon-separated listen URL(s) (default deployment: http://0.0.0.0:8080,
                               IDE: http://127.0.0.1:0 for an OS-assigned port;
                               ASPNETCORE_URLS is also honoured)
  --public-url <origin>        Externally navigable deployment origin (or TELSAREN_WEB_PUBLIC_URL)
  --no-public-url             Ignore environment and packaged public origins for this launch
  --remembered-login-store <path> Private durable login store (or TELSAREN_WEB_REMEMBERED_LOGIN_STORE)
  --mode <ide|remote-debug|deployment>      Host mode (default: deployment)
  --launch-credential <value>  Studio per-run one-time launch credential (IDE and remote-debug modes)
  --readiness-nonce <nonce>    Studio readiness nonce (IDE and remote-debug modes)
  --debug-pipe <name>          Named debug pipe to attach (optional)
  --debug-tcp <connection>     TCP debug connection info (optional)
  --open-browser               Open the effective URL in the default browser
  --no-open-browser            Do not open a browser (the deployment default)
  --help                       Show this help
""");
            return 0;
        }

        WebHostPackageBootstrap package;
        // Any discovery failure is reported by message only and becomes exit code 2.
        try
        {
            package = WebHostPackageBootstrap.Discover(AppContext.BaseDirectory);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Fatal: " + exception.Message);
            return 2;
        }
        // Package defaults fill in options the command line leaves out; a null error falls back to
        // a generic message.
        if (!WebHostArgumentParser.TryParse(args, package.Defaults, out var options, out var error))
        {
            Console.Error.WriteLine(error ?? "Unable to parse arguments.");
            return 2;
        }

        using var shutdown = new CancellationTokenSource();
        ConsoleCancelEventHandler cancelHandler = (_, eventArgs) =>
        {
            // Cancelling the event stops the default immediate termination, leaving shutdown to
            // the token.
            eventArgs.Cancel = true;
            shutdown.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        IDisposable? terminateRegistration = null;
        // SIGTERM registration is skipped on Windows; setting context.Cancel suppresses the
        // default termination in the same way.
        if(!OperatingSystem.IsWindows())
            terminateRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                shutdown.Cancel();
            });

        try
        {
            var service = new WebHostService(options);
            return await service.RunAsync(shutdown.Token);
        }
        finally
        {
            // Both handlers are removed here, before the token source's using scope disposes it at
            // method exit, so a late signal cannot cancel a disposed source.
            terminateRegistration?.Dispose();
            Console.CancelKeyPress -= cancelHandler;
        }
    }
}
