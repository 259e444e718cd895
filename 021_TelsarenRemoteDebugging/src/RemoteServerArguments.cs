/*
 * Turns command-line tokens into an immutable options record, and that record into server options
 * for the graphical, headless and agent shells. TryParse walks the tokens once and rebuilds the
 * record with `with` for each option it recognises. It stops at the first error, and a final check
 * requires the two Web options to come as a valid pair. ToServerOptions fills unset values with
 * port 9740 and the machine name. It binds loopback for a headless non-agent run and all addresses
 * otherwise.
 */
using System.Net;
using System.Globalization;
using System.IO;
using Telsaren.DebugProtocol;

namespace Telsaren.RemoteDebugging;

/// <summary>Command-line options common to both remote programs.</summary>
public sealed record RemoteServerArguments
{
    /// <summary>Use console mode instead of the graphical window.</summary>
    public bool Headless { get; init; }

    /// <summary>Print usage and exit.</summary>
    public bool Help { get; init; }

    /// <summary>Print version and exit.</summary>
    public bool Version { get; init; }

    /// <summary>Listen port; zero requests an operating-system assigned port.</summary>
    public int? Port { get; init; }

    /// <summary>IP address to bind; IPv4 or IPv6.</summary>
    public IPAddress? BindAddress { get; init; }

    /// <summary>Unique display and discovery name.</summary>
    public string? Name { get; init; }

    /// <summary>Disable mDNS discovery.</summary>
    public bool NoDiscovery { get; init; }

    /// <summary>Explicit directory containing separate application hosts for agent mode.</summary>
    public string? HostPath { get; init; }

    /// <summary>Optional loopback listener accepting only POST deployment-ready notifications.</summary>
    public string? WebListenUrl { get; init; }

    /// <summary>HTTPS public root announced by a deployment-ready notification.</summary>
    public string? WebPublicUrl { get; init; }

    /// <summary>Create server options; headless mode defaults to loopback, graphical and agent mode to all addresses.</summary>
    public RemoteServerOptions ToServerOptions(string version, bool agent = false) => new()
    {
        Port = this.Port ?? 9740,
        BindAddress = this.BindAddress ?? (Headless && !agent ? IPAddress.Loopback : IPAddress.Any),
        Name = this.Name ?? Environment.MachineName,
        Version = version,
        Advertise = !NoDiscovery,
        WebListenUrl = WebListenUrl,
        WebPublicUrl = WebPublicUrl,
    };

    /// <summary>Parse arguments; the first error is returned when an application should fail startup.</summary>
    public static bool TryParse(string[] args, bool agent, out RemoteServerArguments options, out string? error)
    {
        // Agent mode starts headless because the agent rejects --headless. ToServerOptions' agent
        // flag still makes it bind all addresses.
        options = new RemoteServerArguments { Headless = agent };
        error = null;
        // Holds the option tokens already handled. Values are skipped by the inner index increment
        // and never enter the set, so "--port 1 --port 2" fails but a value repeating an option
        // name does not.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            if (!seen.Add(arg))
            {
                error = $"Option '{arg}' was specified more than once.";
                return false;
            }

            switch (arg)
            {
                // The guard sends --headless to the unknown-option error in agent mode. Flags take
                // no value, so the loop moves straight to the next token.
                case "--headless" when !agent: options = options with { Headless = true }; break;
                case "--help": options = options with { Help = true }; break;
                case "--version": options = options with { Version = true }; break;
                case "--no-discovery": options = options with { NoDiscovery = true }; break;
                // --host-path joins this value-taking section only in agent mode; otherwise it
                // reaches default and is reported as unknown.
                case "--port" or "--bind" or "--name" or "--web-urls" or "--web-public-url":
                case "--host-path" when agent:
                    // Advances to the value. A missing or blank next token, or one starting with
                    // "--", counts as absent, so "--name --port" reports that --name requires a
                    // value.
                    if (++index >= args.Length || string.IsNullOrWhiteSpace(args[index]) || args[index].StartsWith("--", StringComparison.Ordinal))
                    {
                        error = $"{arg} requires a value.";
                        return false;
                    }

                    var value = args[index];
                    if (arg == "--port")
                    {
                        // NumberStyles.None rejects signs and spaces, so only the upper bound
                        // needs checking. "-1", "+5" and values beyond int range fail here, while
                        // "0" passes.
                        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port > 65535)
                        {
                            error = "--port must be an integer from 0 to 65535.";
                            return false;
                        }

                        options = options with { Port = port };
                    }
                    else if (arg == "--bind")
                    {
                        if (!IPAddress.TryParse(value, out var address))
                        {
                            error = "--bind must be an IPv4 or IPv6 address.";
                            return false;
                        }

                        options = options with { BindAddress = address };
                    }
                    else if (arg == "--web-urls") options = options with { WebListenUrl = value };
                    else if (arg == "--web-public-url") options = options with { WebPublicUrl = value };
                    else if (arg == "--name") options = options with { Name = value.Trim() };
                    else options = options with { HostPath = Path.GetFullPath(value) };
                    // Before this break, the remaining branches trim --name and resolve
                    // --host-path against the current directory into an absolute path.
                    break;
                // Reached for any unrecognised token, including a stray value and the
                // mode-restricted options.
                default:
                    error = $"Unknown option '{arg}'. Use --help for usage.";
                    return false;
            }
        }

        var webListenerConfigured = options.WebListenUrl != null;
        var webPublicOriginConfigured = options.WebPublicUrl != null;
        // Fails when exactly one Web option is given, or when both are given but the listen URL or
        // public origin is invalid. Giving neither passes. The check runs after all tokens are
        // read, so option order does not matter.
        if (webListenerConfigured != webPublicOriginConfigured ||
            options.WebListenUrl != null && (!Telsaren.Host.Web.WebHostArgumentParser.IsValidListenUrls(options.WebListenUrl) ||
                !DeploymentProtocol.IsWebPublicOrigin(options.WebPublicUrl!)))
        {
            error = "Specify --web-urls and --web-public-url together: a valid HTTP(S) listen address and an HTTPS public root origin (HTTP loopback is allowed for tunnels).";
            return false;
        }

        // Help and Version are only recorded here, not acted on.
        return true;
    }

    /// <summary>
    /// Switches the program name, description, mode-specific option line and default bind address
    /// on the agent flag, matching ToServerOptions.
    /// </summary>
    public static string Usage(bool agent = false) => $"""
Usage: {(agent ? "telsaren-remote-agent" : "\"Remote Debugger\"")} [options]
{(agent ? "Developer front end; requires separate application hosts." : "Starts the graphical debugger, or a console listener with --headless.")}

  {(agent ? "--host-path <path>  Directory containing separate application hosts" : "--headless          Run without a graphical display")}
  --port <port>       TCP port (default: 9740; 0 selects a free port)
  --bind <address>    IP address (default: {(agent ? "0.0.0.0" : "127.0.0.1 headless, 0.0.0.0 graphical")})
  --name <name>       Discovery name (default: computer name)
  --no-discovery      Disable mDNS discovery (always disabled for loopback)
  --web-urls <url>    Web host listener, e.g. http://127.0.0.1:8080
  --web-public-url <origin>  Public HTTPS root, e.g. https://debug.example.com
  --help              Show help
  --version           Show version

Supports Command Line, Desktop and Web debugging. Desktop applications still
require a graphical display. Web debugging requires both Web options above.
Preserve public Host and Origin headers and support WebSocket upgrades in
your HTTPS reverse proxy. The public Web endpoint does not carry debugger
traffic; Studio needs a separate connection to this listener's TCP port.
For a server, use loopback with an SSH tunnel. Bind to a LAN address only
on a trusted network: the debugger accepts application deployments.
""";
}
