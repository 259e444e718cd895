/*
 * Runs the web host from command-line arguments. It prints usage and returns 0 when a help flag
 * appears anywhere in the arguments. Otherwise it discovers package defaults from the application
 * base directory, parses the arguments against those defaults, and runs the host service. A
 * bootstrap or parsing failure is printed to standard error and returns 2. Ctrl+C and, outside
 * Windows, SIGTERM both cancel one token that is passed to the service, and both hooks are removed
 * when the service returns or throws.
 */
namespace Telsaren.Host.Web;

using System.Runtime.InteropServices;

public static class WebHostEntryPoint
{
    public static async Task<int> RunAsync(string[] args)
    {
        // Help is checked before package discovery, so usage still prints when discovery would
        // fail.
        if (args.Any(argument => argument is "--help" or "-h"))
        {
            Console.WriteLine(
                """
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
                  --application-websocket      Enable the authenticated /api/voice route in deployment mode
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

        WebHostPackageBootstrap bootstrap;
        try
        {
            bootstrap = WebHostPackageBootstrap.Discover(AppContext.BaseDirectory);
        }
        catch (Exception ex)
        {
            // Only the exception message is printed, not the stack trace, and the host exits with
            // code 2, the same code as an argument error.
            Console.Error.WriteLine($"Fatal: {ex.Message}");
            return 2;
        }

        if (!WebHostArgumentParser.TryParse(args, bootstrap.Defaults, out var options, out var argumentError))
        {
            // The parser may report failure without a message, so a generic text is used instead.
            Console.Error.WriteLine(argumentError ?? "Unable to parse arguments.");
            return 2;
        }

        using var shutdown = new CancellationTokenSource();
        ConsoleCancelEventHandler cancelHandler = (_, eventArgs) =>
        {
            // Setting Cancel keeps the process alive, so the service can stop on its own when the
            // token is cancelled.
            eventArgs.Cancel = true;
            shutdown.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        IDisposable? terminateRegistration = null;
        if (!OperatingSystem.IsWindows())
        {
            terminateRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                // Cancelling the signal context suppresses the default termination on SIGTERM,
                // just as the Ctrl+C handler does.
                context.Cancel = true;
                shutdown.Cancel();
            });
        }

        try
        {
            var service = new WebHostService(options);
            // The service's own result becomes the process exit code.
            return await service.RunAsync(shutdown.Token);
        }
        finally
        {
            // Both hooks are released here, before the using-scoped token source is disposed at
            // method exit, so a late signal cannot cancel a disposed source.
            terminateRegistration?.Dispose();
            Console.CancelKeyPress -= cancelHandler;
        }
    }
}
