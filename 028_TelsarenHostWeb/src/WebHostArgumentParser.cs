/*
 * Turns the host's command line into a WebHostOptions, or fails with one message describing the
 * first problem found. Tokens are first sorted into value options and bare flags, and then checked
 * in a fixed order: mode, the three input paths, listen URLs, public URL, the launch credential
 * rules, and the plugin manifest. Most settings fall back from the command line to an environment
 * variable and then to the packaged defaults.
 */
namespace Telsaren.Host.Web;

/// <summary>Parses the web host's command line (see the usage in <see cref="WebHostEntryPoint"/>).</summary>
public static class WebHostArgumentParser
{
    /// <summary>
    /// Listen address for IDE and remote-debug runs when neither --urls nor ASPNETCORE_URLS is set;
    /// port 0 lets the server choose a free port.
    /// </summary>
    private const string IdeDefaultUrls = "http://127.0.0.1:0";

    /// <summary>Accepts one or more semicolon-separated absolute http or https listen URLs.</summary>
    public static bool IsValidListenUrls(string? urls)
    {
        if (string.IsNullOrWhiteSpace(urls)) return false;
        var parts = urls.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 && parts.All(part =>
            Uri.TryCreate(part, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && !string.IsNullOrEmpty(uri.Host)
            && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0);
    }

    /// <summary>
    /// Returns false with error set at the first failing check. On true, error is null and options
    /// is fully populated.
    /// </summary>
    public static bool TryParse(
        string[] args,
        WebHostPackageBootstrap.PackageDefaults defaults,
        out WebHostOptions options,
        out string? error)
    {
        // Out parameters must be assigned before any return, so callers may read options only when
        // the method returns true.
        options = null!;
        error = null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var flags = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            switch (argument)
            {
                // A value option always consumes the next token, even one starting with "--", so
                // "--urls --mode" takes "--mode" as the URL.
                case "--bytecode" or "--deployment" or "--resources" or "--plugin-runtime" or "--urls"
                    or "--public-url" or "--remembered-login-store" or "--mode" or "--launch-credential"
                    or "--readiness-nonce" or "--debug-pipe" or "--debug-tcp":
                    if (index + 1 >= args.Length)
                    {
                        error = $"Missing value for {argument}.";
                        return false;
                    }
                    // A repeated value option overwrites the earlier value, so the last occurrence
                    // wins.
                    values[argument] = args[++index];
                    break;
                case "--no-public-url" or "--application-websocket" or "--open-browser" or "--no-open-browser":
                    flags.Add(argument);
                    break;
                // Any other token, positional values included, stops parsing.
                default:
                    error = $"Unknown argument '{argument}'. Use --help for usage.";
                    return false;
            }
        }

        var mode = WebHostMode.Deployment;
        if (values.TryGetValue("--mode", out var modeText))
        {
            // Unrecognised text maps to -1, which is not a defined member, so the IsDefined check
            // below rejects it.
            mode = modeText switch
            {
                "ide" => WebHostMode.Ide,
                "remote-debug" => WebHostMode.RemoteDebug,
                "deployment" => WebHostMode.Deployment,
                _ => (WebHostMode)(-1),
            };
            if (!Enum.IsDefined(mode))
            {
                error = $"Unknown mode '{modeText}': expected ide, remote-debug or deployment.";
                return false;
            }
        }

        // A command-line path replaces the packaged default. If no package sits beside the host,
        // all three must be given.
        var bytecode = values.GetValueOrDefault("--bytecode") ?? defaults.BytecodePath;
        var deployment = values.GetValueOrDefault("--deployment") ?? defaults.DeploymentPath;
        var resources = values.GetValueOrDefault("--resources") ?? defaults.ResourceRoot;
        if (bytecode is null || deployment is null || resources is null)
        {
            error = "--bytecode, --deployment and --resources are required when no packaged application sits beside the host.";
            return false;
        }
        // Only existence is checked here; the contents are read when the service runs.
        if (!File.Exists(bytecode))
        {
            error = $"Bytecode file not found: {bytecode}";
            return false;
        }
        if (!File.Exists(deployment))
        {
            error = $"Deployment file not found: {deployment}";
            return false;
        }
        if (!Directory.Exists(resources))
        {
            error = $"Resource directory not found: {resources}";
            return false;
        }

        var urls = values.GetValueOrDefault("--urls")
            ?? Environment.GetEnvironmentVariable("ASPNETCORE_URLS")
            ?? (mode == WebHostMode.Deployment ? defaults.Hosting.Urls : IdeDefaultUrls);
        if (!IsValidListenUrls(urls))
        {
            error = $"Invalid listen URL(s) '{urls}'.";
            return false;
        }

        // --no-public-url suppresses every source, including the environment variable and the
        // packaged default.
        string? publicUrlText = flags.Contains("--no-public-url")
            ? null
            : values.GetValueOrDefault("--public-url")
              ?? Environment.GetEnvironmentVariable("TELSAREN_WEB_PUBLIC_URL")
              ?? defaults.Hosting.PublicUrl;
        Uri? publicUrl = null;
        if (!string.IsNullOrWhiteSpace(publicUrlText)
            && (!Uri.TryCreate(publicUrlText, UriKind.Absolute, out publicUrl)
                || publicUrl.Scheme is not ("http" or "https")
                || publicUrl.AbsolutePath != "/" || publicUrl.Query.Length != 0))
        {
            error = $"Invalid public URL '{publicUrlText}': expected an http or https origin.";
            return false;
        }
        // This check also fails when --no-public-url was given or the value was blank.
        if (mode == WebHostMode.RemoteDebug && publicUrl is null)
        {
            error = "Remote-debug mode requires --public-url.";
            return false;
        }

        var launchCredential = values.GetValueOrDefault("--launch-credential");
        var readinessNonce = values.GetValueOrDefault("--readiness-nonce");
        // Deployment mode rejects both values. The other modes require a non-empty credential,
        // while the readiness nonce stays optional.
        if (mode == WebHostMode.Deployment && (launchCredential is not null || readinessNonce is not null))
        {
            error = "--launch-credential and --readiness-nonce are only accepted in IDE and remote-debug modes.";
            return false;
        }
        if (mode != WebHostMode.Deployment && string.IsNullOrEmpty(launchCredential))
        {
            error = "IDE and remote-debug modes require --launch-credential.";
            return false;
        }

        var pluginRuntime = values.GetValueOrDefault("--plugin-runtime");
        if (pluginRuntime is null)
        {
            // Without --plugin-runtime, the host looks beside the bytecode: bytecode at
            // /srv/app/main gives /srv/app/app.runtime.json. The manifest is used only if that
            // file exists; otherwise the path stays null.
            var staged = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(bytecode))!, "app.runtime.json");
            if (File.Exists(staged)) pluginRuntime = staged;
        }

        // The three input paths are stored as absolute paths. --open-browser always wins;
        // otherwise a browser opens only in deployment mode, when the package enables it and
        // --no-open-browser is absent.
        options = new WebHostOptions
        {
            Mode = mode,
            BytecodePath = Path.GetFullPath(bytecode),
            DeploymentPath = Path.GetFullPath(deployment),
            ResourceRoot = Path.GetFullPath(resources),
            PluginRuntimePath = pluginRuntime,
            Urls = urls,
            PublicUrl = publicUrl,
            RememberedLoginStorePath = values.GetValueOrDefault("--remembered-login-store")
                ?? Environment.GetEnvironmentVariable("TELSAREN_WEB_REMEMBERED_LOGIN_STORE"),
            ApplicationWebSocket = flags.Contains("--application-websocket"),
            LaunchCredential = launchCredential,
            ReadinessNonce = readinessNonce,
            DebugPipe = values.GetValueOrDefault("--debug-pipe"),
            DebugTcp = values.GetValueOrDefault("--debug-tcp"),
            OpenBrowser = flags.Contains("--open-browser")
                || (!flags.Contains("--no-open-browser") && mode == WebHostMode.Deployment && defaults.Hosting.OpenBrowser),
        };
        return true;
    }
}
