/*
 * Parses and writes the appliesTo object, which bounds the Studio versions that metadata covers
 * for a list of asset identities. TryParse checks the three member names, requires each bound to
 * be either empty or a string accepted by Version.TryParse, and then reads the asset id array.
 * WriteCanonical writes the same three members back in the same order.
 */
using System.Text;
using System.Text.Json;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Studio-version applicability constraints for a miscellaneous asset.
/// Empty bounds are open-ended in that direction.
/// </summary>
internal sealed record MobileManifestApplicability
{
    /// <summary>Lowest Studio version this metadata applies to, or empty.</summary>
    public required string StudioMin { get; init; }
    /// <summary>Highest Studio version this metadata applies to, or empty.</summary>
    public required string StudioMax { get; init; }
    /// <summary>Miscellaneous asset identities this constraint governs.</summary>
    public required IReadOnlyList<string> AssetIds { get; init; }

    public static bool TryParse(JsonElement element, out MobileManifestApplicability? applicability,
                                out string reason)
    {
        applicability = null;
        reason = "";
        // As in the combination parser, a failure reported by ExpectMembers keeps that helper's
        // reason.
        if (element.ValueKind != JsonValueKind.Object
            || !MobileCompatibilityManifest.ExpectMembers(element, out reason,
                "studioMin", "studioMax", "assetIds"))
        {
            return false;
        }

        string minimum = MobileCompatibilityManifest.RequireString(element, "studioMin");
        string maximum = MobileCompatibilityManifest.RequireString(element, "studioMax");
        // For example, "1.4" and "" pass, while "1" fails because Version.TryParse requires at
        // least a major and a minor part, and "v1.4" also fails.
        if (!IsVersionOrEmpty(minimum) || !IsVersionOrEmpty(maximum))
        {
            reason = "appliesTo studio bounds must be empty or dotted version numbers.";
            return false;
        }

        // The bounds are kept as their original text rather than as Version values, so any later
        // comparison has to parse them again.
        applicability = new MobileManifestApplicability
        {
            StudioMin = minimum,
            StudioMax = maximum,
            AssetIds = MobileCompatibilityManifest.ReadStringArray(element, "assetIds"),
        };
        reason = "";
        return true;
    }

    /// <summary>
    /// An empty bound means that side of the range is open-ended.
    /// </summary>
    private static bool IsVersionOrEmpty(string value)
        => value.Length == 0 || Version.TryParse(value, out _);

    public void WriteCanonical(StringBuilder builder)
    {
        builder.Append("{\"studioMin\":");
        MobileCompatibilityManifest.WriteEscapedString(builder, StudioMin);
        builder.Append(",\"studioMax\":");
        MobileCompatibilityManifest.WriteEscapedString(builder, StudioMax);
        // The asset ids are written inline, with a comma before every element except the first, so
        // an empty list produces "assetIds":[].
        builder.Append(",\"assetIds\":[");
        for (int i = 0; i < AssetIds.Count; i++)
        {
            if (i > 0) builder.Append(',');
            MobileCompatibilityManifest.WriteEscapedString(builder, AssetIds[i]);
        }
        builder.Append("]}");
    }
}
