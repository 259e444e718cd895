/*
 * Reads licensing settings once from the assembly's metadata attributes into the static Default,
 * which the licence client uses for its base address. Keys match without regard to case. A missing
 * or unparsable value falls back to 0, an empty set, an empty string, null or today's UTC date, so
 * a bad value does not stop construction.
 */
namespace Telsaren.Studio.Services.Licensing;

using System.Globalization;
using System.Reflection;

public sealed class LicenseConfiguration
{
    public static LicenseConfiguration Default { get; } =
        FromAssembly(typeof(LicenseConfiguration).Assembly);

    public int StoreId { get; init; }
    public int ProductId { get; init; }
    public IReadOnlySet<int> VariantIds { get; init; } = new HashSet<int>();
    public string CheckoutUrl { get; init; } = "";
    public string LicenseManagementUrl { get; init; } = "";
    public DateOnly StudioReleaseDate { get; init; }
    /// <summary>Where the licence clients send their requests instead of the service's own host, when set.</summary>
    public Uri? LicensingOrigin { get; init; }

    /// <summary>
    /// Missing or non-numeric ids parse as 0, which leaves the configuration reported as not
    /// configured.
    /// </summary>
    public bool IsConfigured => StoreId > 0 && ProductId > 0;

    internal static LicenseConfiguration FromAssembly(Assembly assembly)
    {
        // Two metadata keys that differ only in case make ToDictionary throw, which fails the
        // static Default.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(attr => attr.Key, attr => attr.Value ?? "", StringComparer.OrdinalIgnoreCase);

        // Only an absolute LicensingOrigin is kept; a relative or missing value leaves it null.
        return new LicenseConfiguration
        {
            StoreId = ParseInt(metadata, "LemonSqueezyStoreId"),
            ProductId = ParseInt(metadata, "LemonSqueezyProductId"),
            VariantIds = ParseVariantIds(metadata.GetValueOrDefault("LemonSqueezyVariantIds")),
            CheckoutUrl = "https://vendor.example/pricing",
            LicenseManagementUrl = metadata.GetValueOrDefault("LicenseManagementUrl") ?? "",
            StudioReleaseDate = ParseReleaseDate(metadata.GetValueOrDefault("TelsarenStudioReleaseDate")),
            LicensingOrigin = Uri.TryCreate(metadata.GetValueOrDefault("LicensingOrigin"), UriKind.Absolute, out var origin) ? origin : null
        };
    }

    /// <summary>
    /// An empty set accepts every variant, even null; otherwise the id must be present and listed,
    /// so with {101, 102} the id 102 passes while null and 103 fail.
    /// </summary>
    internal bool AcceptsVariant(int? variantId) =>
        VariantIds.Count == 0 || variantId is int id && VariantIds.Contains(id);

    private static int ParseInt(IReadOnlyDictionary<string, string> metadata, string key) =>
        int.TryParse(metadata.GetValueOrDefault(key), out var value) ? value : 0;

    private static IReadOnlySet<int> ParseVariantIds(string? value)
    {
        var values = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(value))
            return values;

        // For '12, x, -3,,45' the result is {12, 45}: blank entries, non-numbers and non-positive
        // ids are dropped and repeats collapse.
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(part, out var id) && id > 0)
                values.Add(id);
        return values;
    }

    /// <summary>
    /// Only an exact yyyy-MM-dd value is accepted; anything else gives the UTC date at the moment
    /// this runs, which for Default is its first use.
    /// </summary>
    private static DateOnly ParseReleaseDate(string? value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : DateOnly.FromDateTime(DateTime.UtcNow);
}
