/*
 * Turns a manifest capture and a readiness report into a sorted list of setup options for a Mac
 * host; a report whose detected OS is not "osx" gets an empty list. Rank walks every manifest
 * combination once. Withdrawn combinations are always listed, and combinations ruled out by this
 * Mac's arch or macOS version are dropped. Combinations for which UpgradeRequirement returns a
 * value are labelled UpgradeRequired, and the rest are labelled by whether the detected toolchain
 * already matches them. Compare then orders the list, and AnyNoActionRequired asks whether any
 * ranked entry reports NoActionRequired.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services.MobileHost;

internal static class MobileSetupRecommendation
{
    internal static IReadOnlyList<MobileSetupRecommendationEntry> Rank(
        MobileManifestRevisionCapture capture,
        MobileReadinessReport report)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(report);
        // A missing "os" value falls back to the empty string, so a report without it yields no
        // entries at all.
        if (!string.Equals(report.DetectedValues.GetValueOrDefault("os", ""), "osx", StringComparison.Ordinal))
        {
            return Array.Empty<MobileSetupRecommendationEntry>();
        }

        var entries = new List<MobileSetupRecommendationEntry>();
        foreach (var combination in capture.Manifest.Combinations)
        {
            // Withdrawn combinations skip the arch and host checks below, so they appear even on a
            // Mac that could not run them; the fallback reason covers a capture with no matching
            // withdrawal record.
            if (combination.Status == MobileManifestStatus.Withdrawn)
            {
                var withdrawal = capture.FindWithdrawal(combination.Identity);
                entries.Add(new MobileSetupRecommendationEntry(
                    combination,
                    MobileSetupRecommendationLabel.Withdrawn,
                    IsCurrent(combination, report),
                    0,
                    ChannelText(combination),
                    Summary(combination),
                    withdrawal?.Reason ?? "This combination was withdrawn.",
                    withdrawal?.Remedy,
                    null));
                continue;
            }

            // Combinations this Mac cannot host are left out entirely rather than given a label.
            if (!SupportedByThisMac(combination, report))
            {
                continue;
            }

            // The upgrade check runs before the install match, so even an installed combination
            // that needs an upgrade is labelled UpgradeRequired, with 0 changes.
            var upgradeRequired = MobileCompatibilityImplementation.UpgradeRequirement(combination, capture);
            if (upgradeRequired is not null)
            {
                entries.Add(new MobileSetupRecommendationEntry(
                    combination,
                    MobileSetupRecommendationLabel.UpgradeRequired,
                    IsCurrent(combination, report),
                    0,
                    ChannelText(combination),
                    Summary(combination),
                    null,
                    null,
                    upgradeRequired));
                continue;
            }

            var installed = InstalledMatches(combination, report);
            // IsCurrent runs the same test as InstalledMatches, so current always equals installed
            // here. Recommended additionally needs the report state to be Ready; a matching
            // toolchain in a non-Ready report becomes Compatible.
            var current = IsCurrent(combination, report);
            var label = installed && current && report.State == MobileReadinessState.Ready
                ? MobileSetupRecommendationLabel.Recommended
                : installed
                    ? MobileSetupRecommendationLabel.Compatible
                    : MobileSetupRecommendationLabel.SetupRequired;
            // Changes are counted only when the combination is not installed; an installed match
            // always reports 0.
            entries.Add(new MobileSetupRecommendationEntry(
                combination,
                label,
                current,
                installed ? 0 : CountChanges(combination, report),
                ChannelText(combination),
                Summary(combination),
                null,
                null,
                null));
        }

        entries.Sort(Compare);
        return entries;
    }

    /// <summary>
    /// Returns false for an empty list.
    /// </summary>
    internal static bool AnyNoActionRequired(IReadOnlyList<MobileSetupRecommendationEntry> ranked)
        => ranked.Any(entry => entry.NoActionRequired);

    /// <summary>
    /// Orders by label class first. Two withdrawn entries sort by identity alone. All other pairs
    /// sort by fewer changes, then channel enum order, then newer Xcode, then newer .NET SDK, then
    /// iOS pack text, and finally identity as the tiebreak.
    /// </summary>
    private static int Compare(MobileSetupRecommendationEntry left, MobileSetupRecommendationEntry right)
    {
        var classOrder = CompareBy(ClassOf(left.Label), ClassOf(right.Label));
        if (classOrder != 0)
        {
            return classOrder;
        }

        if (left.Label == MobileSetupRecommendationLabel.Withdrawn
            && right.Label == MobileSetupRecommendationLabel.Withdrawn)
        {
            return string.Compare(left.Combination.Identity, right.Combination.Identity, StringComparison.Ordinal);
        }

        var changes = left.ChangesRequired.CompareTo(right.ChangesRequired);
        if (changes != 0)
        {
            return changes;
        }

        var channel = left.Combination.Channel.CompareTo(right.Combination.Channel);
        if (channel != 0)
        {
            return channel;
        }

        var version = CompareVersionTuples(left.Combination, right.Combination);
        return version != 0
            ? version
            : string.Compare(left.Combination.Identity, right.Combination.Identity, StringComparison.Ordinal);
    }

    /// <summary>
    /// Withdrawn, and any label not listed, falls into class 4, after UpgradeRequired.
    /// </summary>
    private static int ClassOf(MobileSetupRecommendationLabel label) => label switch
    {
        MobileSetupRecommendationLabel.Recommended => 0,
        MobileSetupRecommendationLabel.Compatible => 1,
        MobileSetupRecommendationLabel.SetupRequired => 2,
        MobileSetupRecommendationLabel.UpgradeRequired => 3,
        _ => 4
    };

    private static int CompareBy(int left, int right) => left.CompareTo(right);

    private static int CompareVersionTuples(
        MobileCompatibilityCombination left,
        MobileCompatibilityCombination right)
    {
        var xcode = CompareOptionalVersions(left.Xcode, right.Xcode);
        if (xcode != 0)
        {
            return xcode;
        }

        var dotnet = CompareOptionalVersions(left.DotnetSdk, right.DotnetSdk);
        return dotnet != 0
            ? dotnet
            : string.Compare(left.IosPack, right.IosPack, StringComparison.Ordinal);
    }

    /// <summary>
    /// Sorts newer versions first: left 16.2 against right 16.1 gives 16.1.CompareTo(16.2) &lt; 0,
    /// so 16.2 comes first. If either side does not parse as a Version, the pair counts as equal
    /// and the next key decides.
    /// </summary>
    private static int CompareOptionalVersions(string left, string right)
    {
        if (!Version.TryParse(left, out var leftValue) || !Version.TryParse(right, out var rightValue))
        {
            return 0;
        }

        return rightValue.CompareTo(leftValue);
    }

    /// <summary>
    /// The arch must match the detected value exactly. The host check passes whenever either
    /// version fails to parse, so only a parsed host below a parsed requirement excludes a
    /// combination, e.g. host 14.5 against a requirement of 15.0.
    /// </summary>
    private static bool SupportedByThisMac(
        MobileCompatibilityCombination combination,
        MobileReadinessReport report)
    {
        var detected = report.DetectedValues;
        return string.Equals(combination.Arch, detected.GetValueOrDefault("arch", ""), StringComparison.Ordinal)
            && (!Version.TryParse(detected.GetValueOrDefault("host.version", ""), out var host)
                || !Version.TryParse(combination.HostMacOS, out var required)
                || host >= required);
    }

    /// <summary>
    /// Each scalar key must match exactly under ordinal comparison. The iOS pack is instead looked
    /// up in the detected value, because that value holds a comma-separated list.
    /// </summary>
    private static bool InstalledMatches(
        MobileCompatibilityCombination combination,
        MobileReadinessReport report)
    {
        var detected = report.DetectedValues;
        return Matches(detected, "xcode.version", combination.Xcode)
            && Matches(detected, "xcode.build", combination.XcodeBuild)
            && Matches(detected, "sdk.device", combination.IosSdk)
            && Matches(detected, "dotnet.sdk", combination.DotnetSdk)
            && Matches(detected, "dotnet.workload", combination.WorkloadSet)
            && ListContains(detected.GetValueOrDefault("ios.pack", ""), combination.IosPack);
    }

    private static bool IsCurrent(MobileCompatibilityCombination combination, MobileReadinessReport report)
        => InstalledMatches(combination, report);

    /// <summary>
    /// Counts from 0 to 4 changes. Any mismatch in Xcode version, Xcode build or device SDK counts
    /// once in total, and the .NET SDK, workload set and iOS pack each count once. For example, a
    /// different Xcode build plus a missing pack gives 2.
    /// </summary>
    private static int CountChanges(MobileCompatibilityCombination combination, MobileReadinessReport report)
    {
        var detected = report.DetectedValues;
        var changes = 0;
        if (!Matches(detected, "xcode.version", combination.Xcode)
            || !Matches(detected, "xcode.build", combination.XcodeBuild)
            || !Matches(detected, "sdk.device", combination.IosSdk))
        {
            changes++;
        }
        if (!Matches(detected, "dotnet.sdk", combination.DotnetSdk))
        {
            changes++;
        }
        if (!Matches(detected, "dotnet.workload", combination.WorkloadSet))
        {
            changes++;
        }
        if (!ListContains(detected.GetValueOrDefault("ios.pack", ""), combination.IosPack))
        {
            changes++;
        }

        return changes;
    }

    private static bool Matches(
        IReadOnlyDictionary<string, string> detected,
        string key,
        string required)
        => string.Equals(detected.GetValueOrDefault(key, ""), required, StringComparison.Ordinal);

    /// <summary>
    /// Parts are trimmed before comparing, so "18.0.1, 18.2.0" contains "18.2.0".
    /// </summary>
    private static bool ListContains(string detectedList, string required)
        => detectedList
            .Split(',')
            .Select(part => part.Trim())
            .Any(part => string.Equals(part, required, StringComparison.Ordinal));

    /// <summary>
    /// Any channel other than Stable is shown as "preview".
    /// </summary>
    private static string ChannelText(MobileCompatibilityCombination combination)
        => combination.Channel == MobileManifestChannel.Stable ? "stable" : "preview";

    /// <summary>
    /// Builds one line such as "Xcode 16.2, .NET 9.0.100, iOS pack 18.2.0, iOS 18.2 SDK", stripping
    /// "iphoneos" from an SDK name like "iphoneos18.2".
    /// </summary>
    private static string Summary(MobileCompatibilityCombination combination)
        => string.Join(
            ", ",
            ["Xcode " + combination.Xcode,
             ".NET " + combination.DotnetSdk,
             "iOS pack " + combination.IosPack,
             "iOS " + combination.IosSdk.Replace("iphoneos", "", StringComparison.Ordinal) + " SDK"]);
}
