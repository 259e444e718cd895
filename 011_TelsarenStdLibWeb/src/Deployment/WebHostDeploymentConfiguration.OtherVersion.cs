/*
 * Holds the address settings for a Web host and converts them to and from JSON. The serializer
 * uses the Web defaults, so JSON property names are camelCase and are matched without regard to
 * case when read. Output is indented, and a null PublicUrl is left out. TryDeserialize never
 * throws for bad JSON; it returns false with a message for blank text, malformed JSON, a JSON
 * null, or a blank Urls value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>
/// Host settings for a Web deployment.
/// </summary>
public sealed record WebHostDeploymentConfiguration(
    string Urls,
    bool OpenBrowser,
    string? PublicUrl = null)
{
  /// <summary>
  /// Listens on every IPv4 interface at port 8080, does not open a browser, and has no public URL.
  /// </summary>
  public static readonly WebHostDeploymentConfiguration Default = new(
      "http://0.0.0.0:8080", false);
}

/// <summary>JSON serializer for the Web host settings.</summary>
public static class WebHostDeploymentConfigurationSerializer
{
  private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
  {
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  public static string Serialize(WebHostDeploymentConfiguration configuration)
  {
    ArgumentNullException.ThrowIfNull(configuration);
    return JsonSerializer.Serialize(configuration, Options);
  }

  public static bool TryDeserialize(string? json,
      out WebHostDeploymentConfiguration? configuration,
      out string? error)
  {
    configuration = null;
    error = null;
    if (string.IsNullOrWhiteSpace(json))
    {
      error = "The Web host configuration is empty.";
      return false;
    }
    try
    {
      configuration = JsonSerializer.Deserialize<WebHostDeploymentConfiguration>(
          json, Options);
    }
    catch (JsonException exception)
    {
      error = "The Web host configuration is not valid JSON: " + exception.Message;
      return false;
    }
    // The JSON text "null" parses without error to a null configuration, so it is rejected here
    // together with a blank Urls value.
    if (configuration is null || string.IsNullOrWhiteSpace(configuration.Urls))
    {
      configuration = null;
      error = "The Web host configuration must specify at least one URL.";
      return false;
    }
    return true;
  }
}
