/*
 * Parses one JSON object describing a qualified host and toolchain combination into an immutable
 * record, and writes it back as canonical JSON text. TryParse validates in stages: member names
 * through the manifest's ExpectMembers, then the non-empty scalar strings, the nested
 * deploymentMinima object, the channel and status words, and the qualifiedAt timestamp. The record
 * is built only after every stage passes, so a false return always leaves combination null.
 * WriteCanonical emits the members by hand in the same order TryParse lists them, using the
 * manifest's shared escape, array and timestamp helpers.
 */
using System.Text;
using System.Text.Json;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// A qualified Studio+SDK+host+tooling combination. Every member is exact;
/// absence anywhere invalidates the whole parse.
/// </summary>
internal sealed record MobileCompatibilityCombination
{
    /// <summary>Stable combination identity.</summary>
    public required string Identity { get; init; }
    /// <summary>Studio-side miscellaneous asset identities.</summary>
    public required IReadOnlyList<string> StudioAssets { get; init; }
    /// <summary>Host macOS version.</summary>
    public required string HostMacOS { get; init; }
    /// <summary>Host architecture.</summary>
    public required string Arch { get; init; }
    /// <summary>.NET SDK version.</summary>
    public required string DotnetSdk { get; init; }
    /// <summary>Workload set identifier.</summary>
    public required string WorkloadSet { get; init; }
    /// <summary>iOS workload/pack version.</summary>
    public required string IosPack { get; init; }
    /// <summary>Avalonia version.</summary>
    public required string Avalonia { get; init; }
    /// <summary>Xcode version.</summary>
    public required string Xcode { get; init; }
    /// <summary>xcodebuild version.</summary>
    public required string XcodeBuild { get; init; }
    /// <summary>iOS SDK version.</summary>
    public required string IosSdk { get; init; }
    /// <summary>Pinned simulator runtimes.</summary>
    public required IReadOnlyList<string> SimulatorRuntimes { get; init; }
    /// <summary>Device RIDs covered by this combination.</summary>
    public required IReadOnlyList<string> Rids { get; init; }
    /// <summary>Recommended iOS deployment minimum.</summary>
    public required string IosDeploymentMinimum { get; init; }
    /// <summary>Recommended iPadOS deployment minimum.</summary>
    public required string IpadOSDeploymentMinimum { get; init; }
    /// <summary>Operation ids this combination targets.</summary>
    public required IReadOnlyList<string> Operations { get; init; }
    /// <summary>Supported device families.</summary>
    public required IReadOnlyList<string> DeviceFamilies { get; init; }
    /// <summary>Channel.</summary>
    public required MobileManifestChannel Channel { get; init; }
    /// <summary>Qualification status.</summary>
    public required MobileManifestStatus Status { get; init; }
    /// <summary>Qualification timestamp.</summary>
    public required DateTimeOffset QualifiedAtUtc { get; init; }
    /// <summary>Evidence identifier.</summary>
    public required string Evidence { get; init; }
    /// <summary>Known limits.</summary>
    public required IReadOnlyList<string> Limits { get; init; }
    /// <summary>Setup links.</summary>
    public required IReadOnlyList<string> SetupLinks { get; init; }

    public static bool TryParse(JsonElement element, out MobileCompatibilityCombination? combination,
                                out string reason)
    {
        // Both outs are set first so that every early return leaves combination null.
        combination = null;
        reason = "";
        // On a name mismatch, the reason set by ExpectMembers is the one returned; this list also
        // fixes the member order that WriteCanonical follows.
        if (element.ValueKind != JsonValueKind.Object
            || !MobileCompatibilityManifest.ExpectMembers(element, out reason, "identity",
                "studioAssets", "hostMacOS", "arch", "dotnetSdk", "workloadSet", "iosPack",
                "avalonia", "xcode", "xcodeBuild", "iosSdk", "simulatorRuntimes", "rids",
                "deploymentMinima", "operations", "deviceFamilies", "channel", "status",
                "qualifiedAt", "evidence", "limits", "setupLinks"))
        {
            return false;
        }

        // Ordinal keys let the initializer below look values up by the exact JSON member names
        // used in this loop.
        var scalars = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the eleven plain string members are collected here; arrays, deploymentMinima,
        // channel, status and qualifiedAt are read separately.
        foreach (string member in new[] {
            "identity", "hostMacOS", "arch", "dotnetSdk", "workloadSet", "iosPack",
            "avalonia", "xcode", "xcodeBuild", "iosSdk", "evidence" })
        {
            string value = MobileCompatibilityManifest.RequireString(element, member);
            // The first empty value stops the parse. For example, "xcode": "" yields the reason
            // "Member 'xcode' must not be empty." and no later member is checked.
            if (value.Length == 0)
            {
                reason = $"Member '{member}' must not be empty.";
                return false;
            }
            scalars[member] = value;
        }

        // The nested minima object gets its own name check with exactly the two keys ios and
        // ipados, again passing ExpectMembers' reason through on failure.
        JsonElement minima = element.GetProperty("deploymentMinima");
        if (minima.ValueKind != JsonValueKind.Object
            || !MobileCompatibilityManifest.ExpectMembers(minima, out reason, "ios", "ipados"))
        {
            return false;
        }
        string ios = MobileCompatibilityManifest.RequireString(minima, "ios");
        string ipados = MobileCompatibilityManifest.RequireString(minima, "ipados");
        // One shared reason covers both entries, so it does not say which one was empty.
        if (ios.Length == 0 || ipados.Length == 0)
        {
            reason = "deploymentMinima entries must not be empty.";
            return false;
        }

        string channelText = MobileCompatibilityManifest.RequireString(element, "channel");
        string statusText = MobileCompatibilityManifest.RequireString(element, "status");
        // The words must match exactly and are case-sensitive, so "Stable" fails where "stable"
        // passes. Because of short-circuiting, status is not examined when channel fails, and both
        // failures report the same reason.
        if (!TryChannel(channelText, out var channel) || !TryStatus(statusText, out var status))
        {
            reason = "channel/status values are not recognised.";
            return false;
        }
        // This call writes its own failure text into reason, which is returned as is.
        if (!MobileCompatibilityManifest.TryReadTimestamp(element, "qualifiedAt",
                out var qualifiedAt, out reason))
        {
            return false;
        }

        // The array members are read here, after all checks, and no emptiness rule is applied to
        // them in this method.
        combination = new MobileCompatibilityCombination
        {
            Identity = scalars["identity"],
            StudioAssets = MobileCompatibilityManifest.ReadStringArray(element, "studioAssets"),
            HostMacOS = scalars["hostMacOS"],
            Arch = scalars["arch"],
            DotnetSdk = scalars["dotnetSdk"],
            WorkloadSet = scalars["workloadSet"],
            IosPack = scalars["iosPack"],
            Avalonia = scalars["avalonia"],
            Xcode = scalars["xcode"],
            XcodeBuild = scalars["xcodeBuild"],
            IosSdk = scalars["iosSdk"],
            SimulatorRuntimes = MobileCompatibilityManifest.ReadStringArray(element, "simulatorRuntimes"),
            Rids = MobileCompatibilityManifest.ReadStringArray(element, "rids"),
            IosDeploymentMinimum = ios,
            IpadOSDeploymentMinimum = ipados,
            Operations = MobileCompatibilityManifest.ReadStringArray(element, "operations"),
            DeviceFamilies = MobileCompatibilityManifest.ReadStringArray(element, "deviceFamilies"),
            Channel = channel,
            Status = status,
            QualifiedAtUtc = qualifiedAt,
            Evidence = scalars["evidence"],
            Limits = MobileCompatibilityManifest.ReadStringArray(element, "limits"),
            SetupLinks = MobileCompatibilityManifest.ReadStringArray(element, "setupLinks"),
        };
        // This resets whatever TryReadTimestamp left in reason, so a successful parse always
        // reports an empty reason.
        reason = "";
        return true;
    }

    /// <summary>
    /// Appends a single JSON object with no whitespace. The key order matches the ExpectMembers
    /// list in TryParse, so a parsed record is always written back in the same member order.
    /// </summary>
    public void WriteCanonical(StringBuilder builder)
    {
        builder.Append("{\"identity\":"); MobileCompatibilityManifest.WriteEscapedString(builder, Identity);
        // The array members go through WriteStringArray with their key, and no comma is appended
        // here, unlike the scalar members.
        MobileCompatibilityManifest.WriteStringArray(builder, "studioAssets", StudioAssets);
        builder.Append(",\"hostMacOS\":"); MobileCompatibilityManifest.WriteEscapedString(builder, HostMacOS);
        builder.Append(",\"arch\":"); MobileCompatibilityManifest.WriteEscapedString(builder, Arch);
        builder.Append(",\"dotnetSdk\":"); MobileCompatibilityManifest.WriteEscapedString(builder, DotnetSdk);
        builder.Append(",\"workloadSet\":"); MobileCompatibilityManifest.WriteEscapedString(builder, WorkloadSet);
        builder.Append(",\"iosPack\":"); MobileCompatibilityManifest.WriteEscapedString(builder, IosPack);
        builder.Append(",\"avalonia\":"); MobileCompatibilityManifest.WriteEscapedString(builder, Avalonia);
        builder.Append(",\"xcode\":"); MobileCompatibilityManifest.WriteEscapedString(builder, Xcode);
        builder.Append(",\"xcodeBuild\":"); MobileCompatibilityManifest.WriteEscapedString(builder, XcodeBuild);
        builder.Append(",\"iosSdk\":"); MobileCompatibilityManifest.WriteEscapedString(builder, IosSdk);
        MobileCompatibilityManifest.WriteStringArray(builder, "simulatorRuntimes", SimulatorRuntimes);
        MobileCompatibilityManifest.WriteStringArray(builder, "rids", Rids);
        builder.Append(",\"deploymentMinima\":{\"ios\":");
        MobileCompatibilityManifest.WriteEscapedString(builder, IosDeploymentMinimum);
        builder.Append(",\"ipados\":");
        MobileCompatibilityManifest.WriteEscapedString(builder, IpadOSDeploymentMinimum);
        builder.Append('}');
        MobileCompatibilityManifest.WriteStringArray(builder, "operations", Operations);
        MobileCompatibilityManifest.WriteStringArray(builder, "deviceFamilies", DeviceFamilies);
        // The enum name is lowercased and written without escaping. For example, Preview becomes
        // "preview" and Withdrawn becomes "withdrawn", which are the words TryChannel and
        // TryStatus accept.
        builder.Append(",\"channel\":\"").Append(Channel.ToString().ToLowerInvariant());
        builder.Append("\",\"status\":\"").Append(Status.ToString().ToLowerInvariant());
        // The output of FormatTimestamp is wrapped in quotes here rather than passed through
        // WriteEscapedString.
        builder.Append("\",\"qualifiedAt\":\"").Append(MobileCompatibilityManifest.FormatTimestamp(QualifiedAtUtc));
        builder.Append('"');
        builder.Append(",\"evidence\":"); MobileCompatibilityManifest.WriteEscapedString(builder, Evidence);
        MobileCompatibilityManifest.WriteStringArray(builder, "limits", Limits);
        MobileCompatibilityManifest.WriteStringArray(builder, "setupLinks", SetupLinks);
        builder.Append('}');
    }

    /// <summary>
    /// Maps the exact lowercase words to enum values. On an unknown word, Stable is only a
    /// placeholder for the out value, and the false return tells the caller to discard it.
    /// </summary>
    private static bool TryChannel(string text, out MobileManifestChannel channel)
    {
        switch (text)
        {
            case "stable":
                channel = MobileManifestChannel.Stable;
                return true;
            case "preview":
                channel = MobileManifestChannel.Preview;
                return true;
            default:
                channel = MobileManifestChannel.Stable;
                return false;
        }
    }

    /// <summary>
    /// Works the same way as TryChannel for the three status words, with Qualified as the
    /// placeholder value when it returns false.
    /// </summary>
    private static bool TryStatus(string text, out MobileManifestStatus status)
    {
        switch (text)
        {
            case "qualified":
                status = MobileManifestStatus.Qualified;
                return true;
            case "recommended":
                status = MobileManifestStatus.Recommended;
                return true;
            case "withdrawn":
                status = MobileManifestStatus.Withdrawn;
                return true;
            default:
                status = MobileManifestStatus.Qualified;
                return false;
        }
    }
}
