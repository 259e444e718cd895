using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Models;

/// <summary>
/// Makes deserialisation fail on any property this class does not declare; each nested listing
/// class carries the same attribute.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MobileAppStoreMetadata
{
    /// <summary>
    /// EnsureValid accepts only version 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string Copyright { get; set; } = "";
    public string PrimaryCategory { get; set; } = "";
    /// <summary>Explicit rights declaration; only an empty value means omitted.</summary>
    public string ContentRightsDeclaration { get; set; } = "";
    /// <summary>
    /// Keys must exactly match names in MobileStoreAgeRatings.Fields, and there can be no more keys
    /// than there are fields.
    /// </summary>
    public Dictionary<string, string> AgeRatingAnswers { get; set; } = new(System.StringComparer.Ordinal);
    public List<MobileStoreLocalisation> Localisations { get; set; } = new();
    public MobileStoreReviewDetails Review { get; set; } = new();
    /// <summary>
    /// Must be a defined enum member. The JSON options write it by name and refuse numeric values
    /// when reading.
    /// </summary>
    public MobileStoreReleasePolicy ReleasePolicy { get; set; }
    /// <summary>
    /// Optional, and EnsureValid does not check it.
    /// </summary>
    public System.DateTimeOffset? EarliestReleaseDate { get; set; }
    /// <summary>
    /// Explicit app-level confirmation that the privacy/data-collection
    /// questionnaire has been reviewed.
    /// </summary>
    public bool PrivacyQuestionnaireReviewed { get; set; }

    /// <summary>
    /// Copies by serialising and reparsing, so the instance is validated on the way out and the
    /// copy on the way in. Screenshot bytes go through JSON too, so the copy owns its own arrays.
    /// </summary>
    public MobileAppStoreMetadata DeepClone()
    {
        return MobileAppStoreJson.Parse(MobileAppStoreJson.Serialize(this));
    }

    /// <summary>
    /// Compares the serialised JSON trees, so every property counts, including screenshot bytes.
    /// Null gives false, and an invalid instance on either side throws.
    /// </summary>
    public bool ContentEquals(MobileAppStoreMetadata? other)
    {
        if (other is null)
            return false;
        using JsonDocument left = JsonDocument.Parse(MobileAppStoreJson.Serialize(this));
        using JsonDocument right = JsonDocument.Parse(MobileAppStoreJson.Serialize(other));
        return JsonElement.DeepEquals(left.RootElement, right.RootElement);
    }

    public void EnsureValid()
    {
        // Limits listings to 40 localisations and catches null collections before the loops below
        // read them.
        if (SchemaVersion != 1 || !System.Enum.IsDefined(ReleasePolicy) || Localisations == null || Localisations.Count > 40
            || Review == null || AgeRatingAnswers == null || AgeRatingAnswers.Count > MobileStoreAgeRatings.Fields.Count)
            throw new System.IO.InvalidDataException("Invalid or unsupported App Store listing settings.");
        // Null matches none of the constants, so it is rejected here as well.
        if (ContentRightsDeclaration is not ("" or "DOES_NOT_USE_THIRD_PARTY_CONTENT" or "USES_THIRD_PARTY_CONTENT"))
            throw new System.IO.InvalidDataException("Invalid or unsupported App Store listing settings.");
        Text(Copyright, 4_000); Text(PrimaryCategory, 200);
        // Only upper-case letters, digits and underscores: "UTILITIES" passes and "Utilities"
        // fails; empty means no category.
        if (PrimaryCategory.Length > 0 && !Regex.IsMatch(PrimaryCategory, "^[A-Z0-9_]+$"))
            throw new System.IO.InvalidDataException("Invalid App Store category.");
        // Each answer must name a known field exactly (case-sensitive) and satisfy that field's
        // Valid check.
        foreach (var (key, value) in AgeRatingAnswers)
            if (!MobileStoreAgeRatings.Fields.Any(field => field.Name == key && field.Valid(value)))
                throw new System.IO.InvalidDataException("An App Store age-rating answer is unsupported or invalid.");
        // Locale tags are compared ignoring case, so "en-GB" and "en-gb" count as duplicates.
        HashSet<string> locales = new(System.StringComparer.OrdinalIgnoreCase); long totalScreenshotLength = 0; int screenshotCount = 0;
        foreach (MobileStoreLocalisation? localisation in Localisations)
        {
            // The locale pattern takes 2-3 lower-case letters and at most two 2-8 character
            // subtags: "en-GB" and "zh-Hans-CN" pass, "EN" fails. Each localisation holds at most
            // 100 screenshots.
            if (localisation?.Locale is null || !Regex.IsMatch(localisation.Locale, "^[a-z]{2,3}(?:-[A-Za-z0-9]{2,8}){0,2}$") || !locales.Add(localisation.Locale) || localisation.Screenshots == null || localisation.Screenshots.Count > 100)
                throw new System.IO.InvalidDataException("Invalid or duplicate App Store localisation.");
            Text(localisation.Name, 30); Text(localisation.Subtitle, 30); Text(localisation.Description, 4_000); Text(localisation.Keywords, 100);
            Text(localisation.PromotionalText, 170); Text(localisation.WhatsNew, 4_000); Url(localisation.SupportUrl); Url(localisation.MarketingUrl); Url(localisation.PrivacyPolicyUrl);
            foreach (MobileStoreScreenshot screenshot in localisation.Screenshots)
            {
                // Each screenshot needs 1 byte to 32 MiB of content and a file name of 1-200
                // characters before a .png, .jpg or .jpeg extension (any case). The name may
                // contain no slash, backslash or control character.
                if (screenshot == null || screenshot.Content == null || screenshot.Content.Length is 0 or > MobileStoreScreenshot.MaximumBytes || string.IsNullOrWhiteSpace(screenshot.SpecId)
                    || screenshot.SpecId.Length > 200 || string.IsNullOrWhiteSpace(screenshot.PlacementGroup) || screenshot.PlacementGroup.Length > 200 || !Regex.IsMatch(screenshot.FileName ?? "", @"^[^/\\\0-\x1F]{1,200}\.(?:png|jpg|jpeg)$", RegexOptions.IgnoreCase))
                    throw new System.IO.InvalidDataException("App Store screenshots must be named PNG/JPEG files no larger than 32 MiB each.");
                // The total is held as a long; it is checked against the project limit after the
                // loop.
                totalScreenshotLength += screenshot.Content.Length; screenshotCount++;
            }
        }
        // 134,217,728 bytes is 128 MiB, so at most four full-size 32 MiB screenshots fit in one
        // project.
        if (totalScreenshotLength > 134_217_728L)
            throw new System.IO.InvalidDataException("App Store screenshots exceed Studio's 128 MiB project limit.");
        // Forty localisations of 100 screenshots could reach 4,000, so this caps the listing as a
        // whole.
        if (screenshotCount > 1_000)
            throw new System.IO.InvalidDataException("An App Store listing can retain at most 1,000 screenshots across its localisations.");
        // This answer has already passed the free-text check; it must also be a valid link.
        if (AgeRatingAnswers.TryGetValue("developerAgeRatingInfoUrl", out string? developerInformation))
            Url(developerInformation);
        Text(Review.FirstName, 200); Text(Review.LastName, 200); Text(Review.Phone, 100); Text(Review.Email, 320); Text(Review.Notes, 4_000);
    }
    /// <summary>
    /// Empty text is allowed. Null, text over the limit, or an embedded NUL character throws.
    /// </summary>
    private static void Text(string? value, int maximum)
    {
        if (value == null || value.Length > maximum || value.Contains('\0'))
            throw new System.IO.InvalidDataException("An App Store listing field is missing, too long or contains invalid text.");
    }
    private static void Url(string? value)
    {
        Text(value, 2_000);
        // Text has already thrown on null, so value is non-null here.
        if (value!.Length > 0 && (!System.Uri.TryCreate(value, System.UriKind.Absolute, out System.Uri? uri) || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length != 0))
            throw new System.IO.InvalidDataException("App Store links must be absolute HTTP or HTTPS URLs without credentials.");
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MobileStoreLocalisation
{
    public string Locale { get; set; } = "en-GB";
    public string Name { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Description { get; set; } = "";
    public string Keywords { get; set; } = "";
    public string PromotionalText { get; set; } = "";
    public string WhatsNew { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public string MarketingUrl { get; set; } = "";
    public string PrivacyPolicyUrl { get; set; } = "";
    public List<MobileStoreScreenshot> Screenshots { get; set; } = new();

    public override string ToString() => Locale;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MobileStoreScreenshot
{
    /// <summary>
    /// 33,554,432 bytes.
    /// </summary>
    public const int MaximumBytes = 32 * 1_048_576;
    public string SpecId { get; set; } = "";
    public string PlacementGroup { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// System.Text.Json writes byte arrays as base64 strings and reads them back the same way.
    /// </summary>
    public byte[] Content { get; set; } = System.Array.Empty<byte>();
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MobileStoreReviewDetails
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// EnsureValid does not check this flag.
    /// </summary>
    public bool DemoAccountRequired { get; set; }
}

/// <summary>Ordered known App Store Connect age-rating fields and their allowed values.</summary>
public sealed record MobileStoreAgeRatingField(string Name, string Label, IReadOnlyList<string> Values)
{
    /// <summary>Empty values is the explicit UI choice for optional fields.</summary>
    public bool Valid(string value) => value is null ? false : Values.Count == 0 ? value.Length <= 2_000 && !value.Contains('\0') : Values.Contains(value, StringComparer.Ordinal);
}

/// <summary>
/// Field order is the order of the list; Valid accepts only listed values, and a field with no
/// listed values takes free text up to 2,000 characters.
/// </summary>
public static class MobileStoreAgeRatings
{
    /// <summary>
    /// Boolean answers are stored as the lower-case strings, not as JSON booleans.
    /// </summary>
    private static readonly string[] Boolean = { "false", "true" };
    private static readonly string[] Frequency = { "NONE", "INFREQUENT_OR_MILD", "FREQUENT_OR_INTENSE", "INFREQUENT", "FREQUENT" };
    // Represents the stable age-rating answer keys accepted by App Store Connect.
    public static readonly IReadOnlyList<MobileStoreAgeRatingField> Fields =
    [
        new("advertising", "Advertising", Boolean), new("gambling", "Gambling", Boolean), new("healthOrWellnessTopics", "Health or wellness topics", Boolean),
        new("lootBox", "Loot boxes", Boolean), new("messagingAndChat", "Messaging and chat", Boolean), new("parentalControls", "Parental controls", Boolean),
        new("ageAssurance", "Age assurance", Boolean), new("socialMedia", "Social media", Boolean), new("socialMediaAgeRestricted", "Age-restricted social media", Boolean),
        new("unrestrictedWebAccess", "Unrestricted web access", Boolean), new("userGeneratedContent", "User-generated content", Boolean),
        new("alcoholTobaccoOrDrugUseOrReferences", "Alcohol, tobacco or drug references", Frequency), new("contests", "Contests", Frequency),
        new("gamblingSimulated", "Simulated gambling", Frequency), new("gunsOrOtherWeapons", "Guns or other weapons", Frequency),
        new("medicalOrTreatmentInformation", "Medical or treatment information", Frequency), new("profanityOrCrudeHumor", "Profanity or crude humour", Frequency),
        new("sexualContentGraphicAndNudity", "Graphic sexual content and nudity", Frequency), new("sexualContentOrNudity", "Sexual content or nudity", Frequency),
        new("horrorOrFearThemes", "Horror or fear themes", Frequency), new("matureOrSuggestiveThemes", "Mature or suggestive themes", Frequency),
        new("violenceCartoonOrFantasy", "Cartoon or fantasy violence", Frequency), new("violenceRealistic", "Realistic violence", Frequency),
        new("violenceRealisticProlongedGraphicOrSadistic", "Prolonged graphic or sadistic violence", Frequency), new("kidsAgeBand", "Made for Kids age band", ["FIVE_AND_UNDER", "SIX_TO_EIGHT", "NINE_TO_ELEVEN"]),
        new("ageRatingOverrideV2", "Age-rating override", ["NONE", "NINE_PLUS", "THIRTEEN_PLUS", "SIXTEEN_PLUS", "EIGHTEEN_PLUS", "UNRATED"]),
        new("koreaAgeRatingOverride", "Korean age-rating override", ["NONE", "ALL", "TWELVE_PLUS", "FIFTEEN_PLUS", "NINETEEN_PLUS"]), new("gracRatingClassificationNumber", "GRAC classification number", System.Array.Empty<string>()), new("developerAgeRatingInfoUrl", "Age-rating information URL", System.Array.Empty<string>())
    ];
}

public static class MobileAppStoreJson
{
    /// <summary>
    /// Property names match ignoring case when reading, which is why the duplicate check also
    /// ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(null, allowIntegerValues: false) }
    };

    /// <summary>
    /// Validation runs first, so an invalid instance throws and never becomes JSON.
    /// </summary>
    public static string Serialize(MobileAppStoreMetadata value)
    {
        value.EnsureValid();
        return JsonSerializer.Serialize(value, Options);
    }

    /// <summary>
    /// Malformed JSON throws JsonException from JsonDocument.Parse before any checks run.
    /// </summary>
    public static MobileAppStoreMetadata Parse(string value)
    {
        using JsonDocument document = JsonDocument.Parse(value);
        // Checked before deserialising, because that step would otherwise receive both copies of a
        // repeated name.
        Duplicates(document.RootElement);
        MobileAppStoreMetadata parsed = JsonSerializer.Deserialize<MobileAppStoreMetadata>(document.RootElement, Options)
            ?? throw new JsonException("Missing App Store listing.");
        // Deserialising only checks shape; this applies the value limits.
        parsed.EnsureValid();
        return parsed;
    }

    /// <summary>
    /// Recurses through nested objects and arrays, so repeated age-rating keys such as "gambling"
    /// and "Gambling" are also rejected.
    /// </summary>
    private static void Duplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Names are scoped to one object, so the same name can appear in sibling or nested
            // objects.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new JsonException("Duplicate App Store listing field.");
                Duplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (JsonElement element in value.EnumerateArray())
                Duplicates(element);
    }
}
