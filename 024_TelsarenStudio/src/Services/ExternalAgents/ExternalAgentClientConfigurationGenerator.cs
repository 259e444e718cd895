/*
 * Builds a paste-ready MCP server configuration for one of four agent clients, pointing the client
 * at the bundled MCP executable and passing the pairing's client id and token as environment
 * variables. Generate first assembles one neutral command description: the absolute executable
 * path, an empty argument list and two environment entries. A switch then picks a renderer for
 * that description. Codex gets hand-built TOML, and the other clients get JSON serialized through
 * the shared options. The executable path comes from a delegate that defaults to a
 * platform-specific location under the application's base directory, and a caller can supply a
 * different one.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.ExternalAgents;

/// <summary>Generates human-ready MCP configuration for supported agent clients.</summary>
internal sealed class ExternalAgentClientConfigurationGenerator
{
    /// <summary>
    /// Written unquoted into TOML table headers, so it must stay a valid TOML bare key (letters,
    /// digits, dashes, underscores).
    /// </summary>
    private const string ServerName = "telsaren-studio";

    /// <summary>
    /// Shared by every JSON renderer; properties whose value is null are left out of the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Func<string> _executablePath;

    public ExternalAgentClientConfigurationGenerator(Func<string>? executablePath = null)
    {
        // A null argument selects the bundled location, so the delegate is never null.
        _executablePath = executablePath ?? ResolveBundledExecutablePath;
    }

    /// <summary>Renders a paste-ready configuration block for the selected client.</summary>
    public string Generate(ExternalAgentClientKind client, ExternalAgentPairing pairing)
    {
        ArgumentNullException.ThrowIfNull(pairing);

        // Arguments are always empty. The environment dictionary carries the credentials the MCP
        // process reads.
        var command = new ExternalAgentClientConfiguration(
            ResolveExecutablePath(),
            [],
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["TELSAREN_STUDIO_MCP_CLIENT_ID"] = pairing.Client.ClientId,
                ["TELSAREN_STUDIO_MCP_TOKEN"] = pairing.Token,
            });

        // An undefined enum value, such as an arbitrary integer cast to the enum, throws here
        // rather than producing output.
        return client switch
        {
            ExternalAgentClientKind.Codex => GenerateCodexToml(command),
            ExternalAgentClientKind.ClaudeCode => GenerateClaudeJson(command),
            ExternalAgentClientKind.VisualStudioCode => GenerateVisualStudioCodeJson(command),
            ExternalAgentClientKind.OtherMcpClient => GenerateGenericJson(command),
            _ => throw new ArgumentOutOfRangeException(nameof(client), client, null),
        };
    }

    /// <summary>Resolves the absolute path of the bundled MCP process.</summary>
    public string ResolveExecutablePath() => Path.GetFullPath(_executablePath());

    /// <summary>Resolves the bundled MCP process path without applying user-controlled path input.</summary>
    public static string ResolveBundledExecutablePath()
    {
        var executableName = OperatingSystem.IsWindows()
            ? "telsaren-studio-mcp.exe"
            : "telsaren-studio-mcp";
        var runtimeIdentifier = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;
        var baseDirectory = AppContext.BaseDirectory;
        // On macOS the path goes up one level into Resources. For a base directory of
        // /A/Contents/MacOS/ and the identifier osx-arm64, it yields
        // /A/Contents/Resources/McpServer/osx-arm64/telsaren-studio-mcp. On other systems it goes
        // straight into McpServer.
        return OperatingSystem.IsMacOS()
            ? Path.GetFullPath(Path.Combine(baseDirectory, "..", "Resources", "McpServer", runtimeIdentifier, executableName))
            : Path.GetFullPath(Path.Combine(baseDirectory, "McpServer", runtimeIdentifier, executableName));
    }

    private static string GenerateCodexToml(ExternalAgentClientConfiguration configuration)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"[mcp_servers.{ServerName}]");
        builder.Append("command = ").AppendLine(ToTomlString(configuration.Command));
        // With no arguments the join is empty, giving args = [].
        builder.Append("args = [")
            .Append(string.Join(", ", configuration.Arguments.Select(ToTomlString)))
            .AppendLine("]");
        builder.AppendLine();
        builder.AppendLine($"[mcp_servers.{ServerName}.env]");
        // Ordinal key order keeps output stable: CLIENT_ID comes before TOKEN. Keys are written
        // bare, so they must stay TOML-safe.
        foreach (var item in configuration.Environment.OrderBy(item => item.Key, StringComparer.Ordinal))
            builder.Append(item.Key).Append(" = ").AppendLine(ToTomlString(item.Value));
        return builder.ToString();
    }

    private static string GenerateClaudeJson(ExternalAgentClientConfiguration configuration)
    {
        // Produces {"mcpServers": {"telsaren-studio": {...}}}.
        var payload = new ClaudeConfiguration(new Dictionary<string, StdioServerConfiguration>(StringComparer.Ordinal)
        {
            [ServerName] = ToStdioServer(configuration),
        });
        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    private static string GenerateVisualStudioCodeJson(ExternalAgentClientConfiguration configuration)
    {
        // Same server entry as the Claude form, nested under "servers" instead of "mcpServers".
        var payload = new VisualStudioCodeConfiguration(new Dictionary<string, StdioServerConfiguration>(StringComparer.Ordinal)
        {
            [ServerName] = ToStdioServer(configuration),
        });
        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    private static string GenerateGenericJson(ExternalAgentClientConfiguration configuration)
    {
        // Flat object carrying the server name and transport as fields instead of a keyed map.
        var payload = new GenericConfiguration(
            ServerName,
            "stdio",
            configuration.Command,
            configuration.Arguments,
            configuration.Environment);
        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    private static StdioServerConfiguration ToStdioServer(ExternalAgentClientConfiguration configuration) =>
        new("stdio", configuration.Command, configuration.Arguments, configuration.Environment);

    private static string ToTomlString(string value)
    {
        // The capacity fits the value plus both quotes when nothing needs escaping.
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('"');
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '\\' => "\\\\",
                '"' => "\\\"",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ when char.IsControl(character) => $"\\u{(int)character:x4}",
                _ => character.ToString(),
            });
        }
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Explicit property names fix the JSON keys, so the serializer options do not rename them.
    /// </summary>
    private sealed record StdioServerConfiguration(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("command")] string Command,
        [property: JsonPropertyName("args")] IReadOnlyList<string> Arguments,
        [property: JsonPropertyName("env")] IReadOnlyDictionary<string, string> Environment);

    private sealed record ClaudeConfiguration(
        [property: JsonPropertyName("mcpServers")] IReadOnlyDictionary<string, StdioServerConfiguration> McpServers);

    private sealed record VisualStudioCodeConfiguration(
        [property: JsonPropertyName("servers")] IReadOnlyDictionary<string, StdioServerConfiguration> Servers);

    private sealed record GenericConfiguration(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("transport")] string Transport,
        [property: JsonPropertyName("command")] string Command,
        [property: JsonPropertyName("args")] IReadOnlyList<string> Arguments,
        [property: JsonPropertyName("env")] IReadOnlyDictionary<string, string> Environment);
}
