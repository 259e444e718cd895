/*
 * Holds the host's listening URLs, a browser-opening flag and an optional public URL, and converts
 * this record to and from JSON. Both directions share one options instance that uses Web defaults
 * with indentation and leaves out a null PublicUrl when writing. TryDeserialize reports empty
 * text, malformed JSON and missing URLs through an error message instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>
/// Configures the process boundary used to serve generated Web assets.
/// </summary>
public sealed record WebHostDeploymentConfiguration(string Urls, bool OpenBrowser, string? PublicUrl = null)
{
    /// <summary>
    /// Listens on all IPv4 interfaces at port 8080 and does not open a browser.
    /// </summary>
    public static readonly WebHostDeploymentConfiguration Default = new("http://0.0.0.0:8080", false);
}

public static class WebHostDeploymentConfigurationSerializer
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(WebHostDeploymentConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return JsonSerializer.Serialize(configuration, Options);
    }

    public static bool TryDeserialize(
        string json,
        out WebHostDeploymentConfiguration? configuration,
        out string? error)
    {
        // Clearing both outputs first ensures that every failure path returns a null
        // configuration.
        configuration = null;
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "The Web host configuration is empty.";
            return false;
        }

        try
        {
            // Only JsonException is caught here; a literal "null" document yields null and is
            // handled below.
            configuration = JsonSerializer.Deserialize<WebHostDeploymentConfiguration>(json, Options);
        }
        catch (JsonException exception)
        {
            error = "The Web host configuration is not valid JSON: " + exception.Message;
            return false;
        }

        // The result is cleared here so callers never receive a record with blank Urls.
        if (configuration is null || string.IsNullOrWhiteSpace(configuration.Urls))
        {
            configuration = null;
            error = "The Web host configuration must specify at least one URL.";
            return false;
        }

        return true;
    }
}
