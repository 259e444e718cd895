/*
 * Holds a mobile app's privacy declarations: required-reason API entries, collected-data entries,
 * a tracking flag and tracking domains. DeepClone copies each list and clones each entry through
 * its own DeepClone. ContentEquals compares two instances value by value. EnsureValid stops at the
 * first broken rule by throwing InvalidOperationException.
 */
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Models;

public sealed class MobilePrivacyDeclarationsMetadata
{
    public List<MobileRequiredReasonDeclarationMetadata> RequiredReasonApis { get; set; } = new();
    public List<MobileCollectedDataDeclarationMetadata> CollectedData { get; set; } = new();
    public bool Tracking { get; set; }
    public List<string> TrackingDomains { get; set; } = new();

    public bool IsEmpty() =>
        RequiredReasonApis.Count == 0 &&
        CollectedData.Count == 0 &&
        !Tracking &&
        TrackingDomains.Count == 0;

    public MobilePrivacyDeclarationsMetadata DeepClone() => new()
    {
        RequiredReasonApis = RequiredReasonApis.Select(api => api.DeepClone()).ToList(),
        CollectedData = CollectedData.Select(data => data.DeepClone()).ToList(),
        Tracking = Tracking,
        TrackingDomains = TrackingDomains.ToList()
    };

    /// <summary>
    /// Lists are compared position by position, so the same entries in another order are unequal.
    /// The count checks come first because Zip stops at the shorter list and would otherwise accept
    /// a matching prefix. Domains compare ordinally, so a case difference counts.
    /// </summary>
    public bool ContentEquals(MobilePrivacyDeclarationsMetadata? other) =>
        other is not null &&
        RequiredReasonApis.Count == other.RequiredReasonApis.Count &&
        RequiredReasonApis.Zip(other.RequiredReasonApis).All(pair => pair.First.ContentEquals(pair.Second)) &&
        CollectedData.Count == other.CollectedData.Count &&
        CollectedData.Zip(other.CollectedData).All(pair => pair.First.ContentEquals(pair.Second)) &&
        Tracking == other.Tracking &&
        TrackingDomains.SequenceEqual(other.TrackingDomains, StringComparer.Ordinal);

    public void EnsureValid()
    {
        // Each category may appear only once; HashSet.Add returns false on a repeat. An integer
        // cast to the enum but outside its members is rejected before the duplicate check.
        var apiCategories = new HashSet<MobilePrivacyApiCategory>();
        foreach (var api in RequiredReasonApis)
        {
            if (!Enum.IsDefined(api.Category))
                throw new InvalidOperationException("Invalid privacy required-reason category.");
            if (!apiCategories.Add(api.Category))
                throw new InvalidOperationException($"Duplicate privacy required-reason category: {api.Category}.");
            // Each entry needs at least one reason code, with no ordinal repeats: ["A", "A"] has 1
            // distinct code out of 2 and throws.
            if (api.ReasonCodes.Count == 0 ||
                api.ReasonCodes.Distinct(StringComparer.Ordinal).Count() != api.ReasonCodes.Count)
            {
                throw new InvalidOperationException("Privacy required-reason declarations need distinct reason codes.");
            }

            foreach (var reasonCode in api.ReasonCodes)
            {
                if (!MobilePrivacyManifestCatalogue.IsReasonCodeOf(api.Category, reasonCode))
                    throw new InvalidOperationException($"Reason code '{reasonCode}' is not an approved reason for {api.Category}.");
            }
        }

        var dataTypes = new HashSet<MobilePrivacyCollectedDataType>();
        foreach (var item in CollectedData)
        {
            if (!Enum.IsDefined(item.DataType))
                throw new InvalidOperationException("Invalid privacy collected-data type.");
            if (!dataTypes.Add(item.DataType))
                throw new InvalidOperationException($"Duplicate privacy collected-data type: {item.DataType}.");
            // Purposes follow the same rule as reason codes: non-empty, no repeats, and each a
            // defined enum member.
            if (item.Purposes.Count == 0 ||
                item.Purposes.Distinct().Count() != item.Purposes.Count ||
                item.Purposes.Any(purpose => !Enum.IsDefined(purpose)))
            {
                throw new InvalidOperationException("Privacy collected-data declarations need distinct purposes.");
            }
        }

        foreach (var domain in TrackingDomains)
        {
            var trimmed = domain.Trim();
            // A domain must already be trimmed and must not be classed Unknown by
            // Uri.CheckHostName. " example.com" trims to a different string and throws, as does an
            // empty or all-whitespace entry.
            if (trimmed.Length == 0 || trimmed != domain || Uri.CheckHostName(trimmed) == UriHostNameType.Unknown)
                throw new InvalidOperationException("Privacy tracking domains must be bare host names.");
        }
    }
}
