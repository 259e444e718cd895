/*
 * Checks the Apple privacy manifests shipped by dependencies against the app author's own privacy
 * declarations and collects the required-reason API uses they declare. Contributions walks each
 * manifest's top-level dictionary and throws InvalidDataException on any unknown key, malformed
 * entry, or declaration the author has not also made. The Dictionary, Array, String and Boolean
 * helpers parse the property-list XML shapes and throw on anything unexpected. Any failure aborts
 * the whole call, so a caller gets either a complete result or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.MobileHost;

internal static class MobileDependencyPrivacy
{
    /// <summary>
    /// Only required-reason API declarations produce output; tracking, tracking domains and
    /// collected data are only checked for consistency with the author's declarations.
    /// </summary>
    internal static IReadOnlyList<(
        MobilePrivacyApiCategory Category,
        string ReasonCode)> Contributions(
        IEnumerable<XDocument> manifests,
        MobilePrivacyDeclarationsMetadata author)
    {
        var contributions =
            new List<(MobilePrivacyApiCategory, string)>();
        foreach (var manifest in manifests)
        {
            // The plist root element must contain a dict child; a missing one reaches Dictionary
            // as null and throws.
            var root = Dictionary(manifest.Root?.Element("dict"));
            if (root.Keys.Any(key =>
                    key is not ("NSPrivacyTracking"
                        or "NSPrivacyTrackingDomains"
                        or "NSPrivacyCollectedDataTypes"
                        or "NSPrivacyAccessedAPITypes")))
            {
                throw new InvalidDataException(
                    "A dependency privacy manifest contains an unknown declaration.");
            }
            // A dependency tracking flag of false, or no flag at all, is accepted whatever the
            // author declared.
            if (root.TryGetValue("NSPrivacyTracking", out var tracking)
                && Boolean(tracking) && !author.Tracking)
            {
                throw new InvalidDataException(
                    "A dependency declares tracking that the app author has not declared.");
            }
            foreach (var domain in Array(
                         root.GetValueOrDefault(
                             "NSPrivacyTrackingDomains")))
            {
                // Domains are matched with ordinal comparison, so a difference in letter case
                // counts as a mismatch.
                if (domain.Name.LocalName != "string"
                    || !author.TrackingDomains.Contains(domain.Value,
                        StringComparer.Ordinal))
                {
                    throw new InvalidDataException(
                        "A dependency tracking domain is missing from the app author's declarations.");
                }
            }
            foreach (var entry in Array(
                         root.GetValueOrDefault(
                             "NSPrivacyAccessedAPITypes")))
            {
                var value = Dictionary(entry);
                var categoryName = String(
                    value.GetValueOrDefault(
                        "NSPrivacyAccessedAPIType"));
                // The Apple category name is mapped back to the enum by scanning every value;
                // requiring exactly one match rejects unknown names and also names that more than
                // one enum value maps to.
                var category = Enum.GetValues<MobilePrivacyApiCategory>()
                    .Where(candidate =>
                        MobilePrivacyManifestCatalogue
                                .AppleCategoryOf(candidate)
                            == categoryName)
                    .ToArray();
                if (category.Length != 1)
                {
                    throw new InvalidDataException(
                        "A dependency declares an unknown required-reason API category.");
                }
                var reasons = Array(
                    value.GetValueOrDefault(
                        "NSPrivacyAccessedAPITypeReasons"));
                if (reasons.Count == 0)
                {
                    throw new InvalidDataException(
                        "A dependency required-reason API declaration has no reason codes.");
                }
                foreach (var reason in reasons)
                {
                    var code = String(reason);
                    if (!MobilePrivacyManifestCatalogue.IsReasonCodeOf(
                            category[0], code))
                    {
                        throw new InvalidDataException(
                            "A dependency declares an unapproved required-reason API code.");
                    }
                    contributions.Add((category[0], code));
                }
                // The type and reasons keys have already been read successfully, so a count of two
                // means the entry holds nothing else. Pairs added above for a malformed entry
                // never leak out, because the throw aborts the whole call.
                if (value.Count != 2)
                {
                    throw new InvalidDataException(
                        "A dependency required-reason declaration is malformed.");
                }
            }
            foreach (var element in Array(
                         root.GetValueOrDefault(
                             "NSPrivacyCollectedDataTypes")))
            {
                var item = Dictionary(element);
                var type = String(
                    item.GetValueOrDefault(
                        "NSPrivacyCollectedDataType"));
                // The author's entry is found by its Apple data-type string; if several entries
                // match, only the first is compared.
                var authored = author.CollectedData.FirstOrDefault(
                    entry =>
                        MobilePrivacyManifestCatalogue
                            .AppleDataTypeOf(entry.DataType) == type);
                var linked = Boolean(
                    item.GetValueOrDefault(
                        "NSPrivacyCollectedDataTypeLinked"));
                var collectedTracking = Boolean(
                    item.GetValueOrDefault(
                        "NSPrivacyCollectedDataTypeTracking"));
                var purposes = Array(
                    item.GetValueOrDefault(
                        "NSPrivacyCollectedDataTypePurposes"));
                // Type, linked, tracking and a non-empty purposes array must all be present, so
                // any extra key makes the count differ from four. Every dependency purpose must
                // appear among the author's purposes for that type, though the author may list
                // more.
                if (item.Count != 4 || purposes.Count == 0
                    || authored is null
                    || linked != authored.Linked
                    || collectedTracking != authored.Tracking
                    || purposes.Any(purpose =>
                        !authored.Purposes.Any(value =>
                            MobilePrivacyManifestCatalogue
                                    .ApplePurposeOf(value)
                                == String(purpose))))
                {
                    throw new InvalidDataException(
                        "A dependency's collected-data declarations are malformed or conflict with the app author's declarations.");
                }
            }
        }
        // Duplicates are removed, so two dependencies declaring the same category and code yield
        // one pair.
        return contributions.Distinct().ToArray();
    }

    private static Dictionary<string, XElement> Dictionary(XElement? element)
    {
        if (element?.Name.LocalName != "dict")
        {
            throw new InvalidDataException(
                "A dependency privacy manifest is not an Apple dictionary.");
        }
        var children = element.Elements().ToArray();
        // Children alternate key and value, so [key A, string x, key B, true] maps A to the string
        // element and B to the true element; an odd count means a key has no value.
        if (children.Length % 2 != 0)
        {
            throw new InvalidDataException(
                "A dependency privacy dictionary is incomplete.");
        }
        var values = new Dictionary<string, XElement>(StringComparer.Ordinal);
        for (var index = 0; index < children.Length; index += 2)
        {
            // TryAdd fails on a repeated key, so a duplicate is rejected instead of overwriting
            // the earlier value.
            if (children[index].Name.LocalName != "key"
                || !values.TryAdd(children[index].Value, children[index + 1]))
            {
                throw new InvalidDataException(
                    "A dependency privacy dictionary contains missing or duplicate keys.");
            }
        }
        return values;
    }

    private static IReadOnlyList<XElement> Array(XElement? element)
    {
        // An absent key is treated as an empty array, which is why a missing reasons list shows up
        // as the zero-count error in Contributions.
        if (element is null)
            return System.Array.Empty<XElement>();
        if (element.Name.LocalName != "array")
        {
            throw new InvalidDataException(
                "A dependency privacy array is malformed.");
        }
        return element.Elements().ToArray();
    }

    private static string String(XElement? element)
    {
        if (element?.Name.LocalName != "string"
            || element.Value.Length == 0)
        {
            throw new InvalidDataException(
                "A dependency privacy string is malformed.");
        }
        return element.Value;
    }

    /// <summary>
    /// Property-list Booleans are empty true or false elements; a null element also falls to the
    /// default arm, so a missing Boolean key throws.
    /// </summary>
    private static bool Boolean(XElement? element)
        => element?.Name.LocalName switch
        {
            "true" => true,
            "false" => false,
            _ => throw new InvalidDataException(
                "A dependency privacy Boolean is malformed."),
        };
}
