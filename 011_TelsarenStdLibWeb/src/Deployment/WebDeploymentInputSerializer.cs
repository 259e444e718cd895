/*
 * Turns a WebDeploymentInput into indented JSON and back using one shared set of serializer
 * options. TryDeserialize parses first and then runs Validate, so it succeeds only for input that
 * both parses and passes every check. Validate gathers all problems instead of stopping at the
 * first one, and IsValidLogicalImageName is the per-image check it applies.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>Reads, writes and checks deployment.json, the deployment input the Studio stages beside a web app.</summary>
public static class WebDeploymentInputSerializer
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read. Nulls are left out
    /// when writing and enums are written by name. Using the same options in both directions keeps
    /// Serialize output readable by TryDeserialize.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(WebDeploymentInput deployment)
    {
        ArgumentNullException.ThrowIfNull(deployment);
        return JsonSerializer.Serialize(deployment, Options);
    }

    /// <summary>Parses and validates; every false return leaves <paramref name="deployment"/> null.</summary>
    public static bool TryDeserialize(string? json, out WebDeploymentInput? deployment, out string? error)
    {
        deployment = null;
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "The Web deployment input is empty.";
            return false;
        }
        WebDeploymentInput? parsed;
        try
        {
            // Only JsonException is turned into an error message; any other exception thrown here
            // propagates to the caller.
            parsed = JsonSerializer.Deserialize<WebDeploymentInput>(json, Options);
        }
        catch (JsonException exception)
        {
            error = "The Web deployment input is not valid JSON: " + exception.Message;
            return false;
        }
        // A JSON document that is just the literal null parses without error but yields null, so
        // it is reported the same way as empty input.
        if (parsed is null)
        {
            error = "The Web deployment input is empty.";
            return false;
        }
        // Each issue becomes one clause of a single error string, joined by "; ".
        var issues = Validate(parsed);
        if (issues.Count > 0)
        {
            error = "The Web deployment input is invalid: " + string.Join("; ", issues);
            return false;
        }
        deployment = parsed;
        return true;
    }

    /// <summary>The deployment's faults, one line each; empty when it can be served.</summary>
    public static IReadOnlyList<string> Validate(WebDeploymentInput deployment)
    {
        ArgumentNullException.ThrowIfNull(deployment);
        var issues = new List<string>();
        if (deployment.Version != WebDeploymentInput.CurrentVersion)
            issues.Add($"version {deployment.Version} is not the supported version {WebDeploymentInput.CurrentVersion}");
        if (deployment.Pages is null || deployment.Resources is null)
            issues.Add("pages and resources are required");
        // A blank default page is allowed only when the deployment has a request handler. A named
        // default page must be found among Pages, and that lookup is skipped when Pages is null,
        // which the previous check has already reported.
        if (string.IsNullOrWhiteSpace(deployment.DefaultPage))
        {
            if (!deployment.HasRequestHandler)
                issues.Add("a default page or a request handler is required");
        }
        else if (deployment.Pages is not null && deployment.FindPage(deployment.DefaultPage) is null)
        {
            issues.Add($"the default page '{deployment.DefaultPage}' is not deployed");
        }
        // A missing Appearance is reported as a theme-mode issue. The match is ordinal, so "light"
        // fails where "Light" passes.
        if (deployment.Appearance is null
            || !WebDeploymentInput.ValidThemeModes.Contains(deployment.Appearance.ThemeMode, StringComparer.Ordinal))
            issues.Add("the theme mode must be System, Light or Dark");
        foreach (var image in deployment.ImageAssets)
        {
            // Each bad name adds its own line. For example, "logo-2.png" passes, while ".hidden",
            // a name of 129 characters, and one containing a non-ASCII letter all fail.
            if (!IsValidLogicalImageName(image.LogicalName))
                issues.Add($"the image name '{image.LogicalName}' is invalid");
        }
        return issues;
    }

    /// <summary>1 to 128 letters, digits, '_', '-' or '.', not starting with '.'.</summary>
    public static bool IsValidLogicalImageName(string? name)
        => !string.IsNullOrEmpty(name) && name.Length <= 128 && name[0] != '.'
            && name.All(character => char.IsAsciiLetterOrDigit(character) || character is '_' or '-' or '.');
}
