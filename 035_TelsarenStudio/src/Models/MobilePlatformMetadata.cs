using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json.Serialization;
using Telsaren.Studio.IO;

namespace Telsaren.Studio.Models;

/// <summary>Platform-specific Mobile export and signing settings.</summary>
[JsonConverter(typeof(MobilePlatformMetadataConverter))]
public sealed class MobilePlatformMetadata
{
    /// <summary>
    /// Not copied by DeepClone and not compared by ContentEquals.
    /// </summary>
    internal bool UsesPlatformEnvelope { get; set; }

    internal bool UsesExportSettings { get; set; }

    /// <summary>
    /// Empty when all the iOS settings are at their defaults.
    /// </summary>
    public bool IsEmpty() => Ios.IsEmpty();

    public MobilePlatformMetadata DeepClone() => new()
    {
        Ios = Ios.DeepClone()
    };

    public bool ContentEquals(MobilePlatformMetadata? other)
    {
        return other is not null && Ios.ContentEquals(other.Ios);
    }

    public MobileIosPlatformMetadata Ios { get; set; } = new();
}

/// <summary>iOS platform metadata in a project's iOS platform folder.</summary>
public class MobileIosPlatformMetadata
{
    /// <summary>
    /// The defaults are read-only. The properties below take copies, so editing a project's list
    /// never changes these.
    /// </summary>
    public static readonly IReadOnlyList<MobileDeviceFamily>
        DefaultDeviceFamilies =
        [
            MobileDeviceFamily.IPhone,
            MobileDeviceFamily.IPad
        ];
    public const string DefaultMinimumOSVersion = "17.0";
    public const int DefaultBuildNumber = 1;

    public static readonly IReadOnlyList<MobileOrientation>
        DefaultIPhoneOrientations =
        [
            MobileOrientation.Portrait,
            MobileOrientation.LandscapeLeft,
            MobileOrientation.LandscapeRight
        ];

    public static readonly IReadOnlyList<MobileOrientation>
        DefaultIPadOrientations =
        [
            MobileOrientation.Portrait,
            MobileOrientation.LandscapeLeft,
            MobileOrientation.LandscapeRight,
            MobileOrientation.PortraitUpsideDown
        ];

    public string BundleIdentifier { get; set; } = "";
    public int BuildNumber { get; set; } = DefaultBuildNumber;

    /// <summary>
    /// Whether an exported app uses non-exempt encryption. This is a release
    /// compliance declaration, not a signing setting.
    /// </summary>
    public bool UsesNonExemptEncryption { get; set; }
    public MobilePrivacyDeclarationsMetadata Privacy { get; set; }
        = new();
    public List<MobileDeviceFamily> DeviceFamilies { get; set; }
        = [.. DefaultDeviceFamilies];
    public List<MobileOrientation> IPhoneOrientations { get; set; }
        = [.. DefaultIPhoneOrientations];
    public List<MobileOrientation> IPadOrientations { get; set; }
        = [.. DefaultIPadOrientations];
    public string MinimumOSVersion { get; set; } = DefaultMinimumOSVersion;

    /// <summary>
    /// A user-facing microphone purpose-string fragment, written into the Info.plist of any
    /// exported build that records audio. Null means no purpose string is written; an
    /// exported app does not touch the microphone by default. This is a second record
    /// alongside the program's own <c>AbstractMicrophone.Available</c> declaration, which
    /// remains what generates the entitlement. See
    /// <c>telsaren-mobile-studio-design.md</c>, "Microphone entitlement and user
    /// consent".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MicrophonePurpose { get; set; }

    /// <summary>
    /// Whether an exported app keeps recording and playing with its screen off. The default does
    /// not, and a default build is identical to one that never set this. Turning it on adds the
    /// "audio" entry to UIBackgroundModes, which is an App Store Connect review item rather than a
    /// build warning: the project declares why with
    /// <c>MobileApplication.UsesBackgroundAudio</c>. See
    /// <c>telsaren-mobile-studio-design.md</c>, "Microphone entitlement and
    /// user consent".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AllowsBackgroundDuplexAudio { get; set; }

    /// <summary>
    /// Throws InvalidOperationException at the first failing rule. The lists are checked first,
    /// then the version, the build number and the privacy data.
    /// </summary>
    public void EnsureValid()
    {
        ValidateDistinct(DeviceFamilies, nameof(DeviceFamilies));
        ValidateDistinct(IPhoneOrientations, nameof(IPhoneOrientations));
        ValidateDistinct(IPadOrientations, nameof(IPadOrientations));

        // A null MinimumOSVersion fails here. The version needs exactly two dot-separated digit
        // groups: "17.0" passes, but "17", "17.0.1", "+17.0", " 17.0" and "17." fail.
        // NumberStyles.None rejects signs and whitespace, and digit groups that overflow uint also
        // fail.
        var parts = MinimumOSVersion?.Split('.');
        if (parts is not { Length: 2 }
            || parts.Any(part =>
                part.Length == 0
                || !uint.TryParse(
                    part,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _)))
        {
            throw new InvalidOperationException(
                "Invalid MobilePlatform.Ios MinimumOSVersion; expected " +
                "major.minor.");
        }
        // The range is inclusive: 1 and 9999 are both accepted.
        if (BuildNumber is < 1 or > 9999)
        {
            throw new InvalidOperationException(
                "Invalid MobilePlatform.Ios BuildNumber; expected 1 to " +
                "9999.");
        }
        Privacy.EnsureValid();
    }

    /// <summary>
    /// Lists are compared in order, so the default values in a different order do not count as
    /// empty.
    /// </summary>
    public bool IsEmpty()
    {
        return !HasExportSettings()
            && DeviceFamilies.SequenceEqual(DefaultDeviceFamilies)
            && IPhoneOrientations.SequenceEqual(DefaultIPhoneOrientations)
            && IPadOrientations.SequenceEqual(DefaultIPadOrientations)
            && string.Equals(
                MinimumOSVersion,
                DefaultMinimumOSVersion,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// True when any export or release field is set. A bundle identifier or microphone purpose that
    /// is only whitespace counts as unset.
    /// </summary>
    public bool HasExportSettings()
    {
        return !string.IsNullOrWhiteSpace(BundleIdentifier)
            || BuildNumber != DefaultBuildNumber
            || UsesNonExemptEncryption
            || !string.IsNullOrWhiteSpace(MicrophonePurpose)
            || AllowsBackgroundDuplexAudio
            || !Privacy.IsEmpty();
    }

    /// <summary>
    /// The lists are copied so the clone and the original can be edited independently.
    /// </summary>
    public MobileIosPlatformMetadata DeepClone() => new()
    {
        BundleIdentifier = BundleIdentifier,
        BuildNumber = BuildNumber,
        UsesNonExemptEncryption = UsesNonExemptEncryption,
        MicrophonePurpose = MicrophonePurpose,
        AllowsBackgroundDuplexAudio = AllowsBackgroundDuplexAudio,
        Privacy = Privacy.DeepClone(),
        DeviceFamilies = [.. DeviceFamilies],
        IPhoneOrientations = [.. IPhoneOrientations],
        IPadOrientations = [.. IPadOrientations],
        MinimumOSVersion = MinimumOSVersion
    };

    public bool ContentEquals(MobileIosPlatformMetadata? other)
    {
        if (other is null)
        {
            return false;
        }

        return string.Equals(
                BundleIdentifier,
                other.BundleIdentifier,
                StringComparison.Ordinal)
            && BuildNumber == other.BuildNumber
            && UsesNonExemptEncryption == other.UsesNonExemptEncryption
            && string.Equals(
                MicrophonePurpose,
                other.MicrophonePurpose,
                StringComparison.Ordinal)
            && AllowsBackgroundDuplexAudio == other.AllowsBackgroundDuplexAudio
            && Privacy.ContentEquals(other.Privacy)
            && DeviceFamilies.SequenceEqual(other.DeviceFamilies)
            && IPhoneOrientations.SequenceEqual(other.IPhoneOrientations)
            && IPadOrientations.SequenceEqual(other.IPadOrientations)
            && string.Equals(
                MinimumOSVersion,
                other.MinimumOSVersion,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Rejects a null or empty list, integers cast to the enum that name no member, and duplicates.
    /// For example, [IPhone, IPhone] fails.
    /// </summary>
    internal static void ValidateDistinct<T>(
        List<T>? values,
        string name)
        where T : struct, Enum
    {
        if (values is null
            || values.Count == 0
            || values.Any(value => !Enum.IsDefined(value))
            || values.Distinct().Count() != values.Count)
        {
            throw new InvalidOperationException(
                $"Invalid MobilePlatform.Ios {name}; expected distinct " +
                "supported values.");
        }
    }
}
