namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Namespace policy: a namespace whose root segment is the reserved root
/// (compared case-insensitively) is claimable only by an official package id
/// (<c>dev.telsaren.*</c>); every other namespace is freely claimable.
/// </summary>
public static class PluginNamespaces
{
    public const string ReservedRoot = "Telsaren";

    /// <summary>Prefix of official package ids.</summary>
    public const string OfficialPackageIdPrefix = "dev.telsaren";

    public static bool IsReserved(string namespaceName)
    {
        if (string.IsNullOrEmpty(namespaceName))
        {
            return false;
        }

        var separator = namespaceName.IndexOf('.');
        // Only the first dot-separated segment counts. "telsaren.Tools" is reserved, but
        // "MyTelsaren" and "Tools.Telsaren" are not.
        var root = separator < 0 ? namespaceName : namespaceName[..separator];
        return string.Equals(root, ReservedRoot, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOfficialPackageId(string packageId)
    {
        if (string.IsNullOrEmpty(packageId))
        {
            return false;
        }

        // Unlike IsReserved, the check is case-sensitive and segment-based. "dev.telsaren" alone
        // qualifies, "DEV.telsaren.x" does not, and "dev.telsarenx" does not.
        var segments = packageId.Split('.');
        return segments.Length >= 2
               && string.Equals(segments[0], "dev", StringComparison.Ordinal)
               && string.Equals(segments[1], "telsaren", StringComparison.Ordinal);
    }

    /// <summary>True when the package <paramref name="packageId"/> is
    /// allowed to claim <paramref name="namespaceName"/>.</summary>
    public static bool IsClaimableBy(string namespaceName, string packageId) =>
        !IsReserved(namespaceName) || IsOfficialPackageId(packageId);

    public static string DescribeReservation(string namespaceName) =>
        $"The namespace '{namespaceName}' is reserved for use by Telsaren Studio / Almetro Industries; " +
        "choose a namespace rooted in your own brand or domain instead.";
}
