/*
 * Reads licensing settings from the key/value AssemblyMetadataAttribute entries on an assembly;
 * Default is built once from this type's own assembly. Missing or unparsable values fall back to
 * 0, an empty string or an empty set instead of throwing, so IsConfigured is true only when both
 * store and product ids arrived as positive numbers.
 */
using System.Reflection;

namespace Telsaren.Studio.Services.Licensing;

public sealed class LicenseConfiguration
{
    public static LicenseConfiguration Default { get; } = FromAssembly(typeof(LicenseConfiguration).Assembly);

    public int StoreId { get; init; }

    public int ProductId { get; init; }

    public IReadOnlySet<int> VariantIds { get; init; } = new HashSet<int>();

    public string CheckoutUrl { get; init; } = "";

    public string LicenseManagementUrl { get; init; } = "";

    public DateOnly StudioReleaseDate { get; init; }

    public bool IsConfigured => StoreId > 0 && ProductId > 0;

    internal static LicenseConfiguration FromAssembly(Assembly assembly)
    {
        // Keys are matched case-insensitively; two attributes whose keys differ only in case make
        // ToDictionary throw, which for Default surfaces when the type is first used.
        Dictionary<string, string> metadata = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(attr => attr.Key, attr => attr.Value ?? "", StringComparer.OrdinalIgnoreCase);

        return new LicenseConfiguration
        {
            StoreId = ParseInt(metadata, "LemonSqueezyStoreId"),
            ProductId = ParseInt(metadata, "LemonSqueezyProductId"),
            VariantIds = ParseVariantIds(metadata.GetValueOrDefault("LemonSqueezyVariantIds")),
            CheckoutUrl = metadata.GetValueOrDefault("LemonSqueezyCheckoutUrl") ?? "",
            LicenseManagementUrl = metadata.GetValueOrDefault("LicenseManagementUrl") ?? "",
            StudioReleaseDate = ParseReleaseDate(metadata.GetValueOrDefault("TelsarenStudioReleaseDate"))
        };
    }

    /// <summary>
    /// An empty set accepts every variant, including null; once ids are configured, null is
    /// rejected and, say, 42 passes only if it is listed.
    /// </summary>
    internal bool AcceptsVariant(int? variantId)
    {
        return VariantIds.Count == 0 ||
               variantId is int value && VariantIds.Contains(value);
    }

    private static int ParseInt(IReadOnlyDictionary<string, string> metadata, string key)
    {
        return int.TryParse(metadata.GetValueOrDefault(key), out int value) ? value : 0;
    }

    private static IReadOnlySet<int> ParseVariantIds(string? value)
    {
        HashSet<int> variantIds = new();
        if (string.IsNullOrWhiteSpace(value))
        {
            return variantIds;
        }

        // Entries that are blank, non-numeric or not positive are dropped, so "12, x, -3,,45"
        // yields {12, 45}.
        foreach (string item in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(item, out int variantId) && variantId > 0)
            {
                variantIds.Add(variantId);
            }
        }

        return variantIds;
    }

    private static DateOnly ParseReleaseDate(string? value)
    {
        // A missing or unparsable date falls back to today's UTC date, and parsing follows the
        // current culture's date format.
        return DateOnly.TryParse(value, out DateOnly date) ? date : DateOnly.FromDateTime(DateTime.UtcNow);
    }
}
