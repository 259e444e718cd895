/*
 * Resolves the Apple export settings of a mobile project from its metadata and build settings, and
 * checks them before packaging. Resolve takes the bundle identifier from the iOS entry, then from
 * the shared identity, and otherwise builds one from the project id, recording whether an
 * identifier was authored. Validate resolves the settings for the project and again for every
 * other Mobile project in the solution to find clashing identifiers. It then adds the platform and
 * privacy checks and the icon byte checks. Problems come back as a list of coded diagnostics, so
 * the caller sees every issue at once.
 */
using System.Buffers.Binary;
using Telsaren.Studio.Models;
using SkiaSharp;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Effective Apple application settings resolved from a project. The iOS
/// bundle identifier takes precedence over the shared project identity.
/// </summary>
internal sealed record MobileExportSettings(
    string BundleIdentifier,
    string DisplayName,
    string MarketingVersion,
    int BuildNumber,
    IReadOnlyList<MobileDeviceFamily> DeviceFamilies,
    IReadOnlyList<MobileOrientation> IPhoneOrientations,
    IReadOnlyList<MobileOrientation> IPadOrientations,
    string MinimumOSVersion,
    MobilePrivacyDeclarationsMetadata Privacy,
    byte[]? AppIconData)
{
    /// <summary>
    /// Defaults to true for records built directly. Resolve sets it to false when the identifier
    /// came from DeriveBundleIdentifier, and Validate reports that case for distribution.
    /// </summary>
    internal bool HasAuthoredBundleIdentifier { get; init; } = true;
    internal bool UsesNonExemptEncryption { get; init; }
    /// <summary>
    /// Resolve stores the trimmed purpose, or an empty string when the iOS entry has none.
    /// </summary>
    internal string MicrophonePurpose { get; init; } = "";
    internal bool AllowsBackgroundDuplexAudio { get; init; }

    /// <summary>
    /// Replaces the three lists and the icon array with new copies, and the privacy metadata with
    /// the result of its DeepClone. The scalar values are kept as they are.
    /// </summary>
    internal MobileExportSettings Freeze() => this with
    {
        DeviceFamilies = [.. DeviceFamilies],
        IPhoneOrientations = [.. IPhoneOrientations],
        IPadOrientations = [.. IPadOrientations],
        Privacy = Privacy.DeepClone(),
        AppIconData = AppIconData?.ToArray()
    };

    internal static MobileExportSettings Resolve(TelsarenProject project)
    {
        // The lists are assigned by reference, so the result shares them with the project's
        // metadata until Freeze is called.
        ArgumentNullException.ThrowIfNull(project);
        var ios = project.Metadata.MobilePlatform.Ios;
        var authoredBundle = ResolveAuthoredBundleIdentifier(project.Metadata);
        // For example, with both identifiers blank and a project id of 'ab-12', the identifier
        // becomes 'app.ab12' and HasAuthoredBundleIdentifier is false.
        return new MobileExportSettings(
            authoredBundle.Length > 0 ? authoredBundle : DeriveBundleIdentifier(project),
            ProjectIdentityMetadata.ResolveDisplayName(project.BuildSettings, project.Metadata, project.Name),
            ProjectIdentityMetadata.ResolveVersion(project.BuildSettings),
            ios.BuildNumber,
            ios.DeviceFamilies,
            ios.IPhoneOrientations,
            ios.IPadOrientations,
            ios.MinimumOSVersion,
            ios.Privacy,
            project.AppIconData)
        {
            HasAuthoredBundleIdentifier = authoredBundle.Length > 0,
            UsesNonExemptEncryption = ios.UsesNonExemptEncryption,
            MicrophonePurpose = ios.MicrophonePurpose?.Trim() ?? "",
            AllowsBackgroundDuplexAudio = ios.AllowsBackgroundDuplexAudio
        };
    }

    internal static string ResolveAuthoredBundleIdentifier(ProjectMetadata metadata)
    {
        // The iOS-specific identifier wins whenever it has any non-whitespace text; otherwise the
        // shared identity value is used. The result is empty only when neither holds text.
        return string.IsNullOrWhiteSpace(metadata.MobilePlatform.Ios.BundleIdentifier)
            ? metadata.Identity.BundleIdentifier.Trim()
            : metadata.MobilePlatform.Ios.BundleIdentifier.Trim();
    }

    internal static string DeriveBundleIdentifier(TelsarenProject project)
    {
        // Every hyphen is removed and every other character is kept, so 'ab-12-cd' becomes
        // 'app.ab12cd'. The result is not checked here; Validate applies IsValidBundleIdentifier
        // to it like any other identifier.
        var compactId = project.Id.Replace("-", "", StringComparison.Ordinal);
        return "app." + compactId;
    }

    internal static bool IsValidBundleIdentifier(string identifier)
    {
        // Requires 3 to 255 characters, at least two dot-separated segments, and non-empty
        // segments made only of ASCII letters, digits or hyphens. 'com.example.app' passes,
        // 'com..app' fails on its empty middle segment, and 'app' fails with a single segment.
        return identifier.Length is >= 3 and <= 255
               && identifier.Split('.').Length >= 2
               && identifier[0] != '.'
               && identifier[^1] != '.'
               && identifier.Split('.').All(segment =>
                   segment.Length > 0
                   && segment.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'));
    }
}

/// <summary>Validates export settings and the exact PNG icon bytes to package.</summary>
internal static class MobileExportSettingsValidator
{
    internal const bool DistributionRequiresAuthorIdentifier = true;

    /// <summary>
    /// The forDistribution checks cover an authored identifier, a present icon, a display name and
    /// non-negative version parts. The identifier format, duplicate identifiers, platform settings
    /// and icon content are checked in both modes.
    /// </summary>
    internal static IReadOnlyList<MobileExportDiagnostic> Validate(
        TelsarenSolution solution,
        TelsarenProject project,
        bool forDistribution = false)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(project);
        var diagnostics = new List<MobileExportDiagnostic>();
        var settings = MobileExportSettings.Resolve(project);
        if (forDistribution && !settings.HasAuthoredBundleIdentifier)
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.bundle.unset",
                "Set a bundle identifier in Project Settings > General, such as com.yourname.appname. This will identify your app at Apple."));
        if (forDistribution && settings.AppIconData is null)
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.icon.unset",
                "Add a 1024 by 1024 PNG app icon in Project Settings > General > Edit Icons before publishing to TestFlight or the App Store."));
        if (forDistribution && string.IsNullOrWhiteSpace(settings.DisplayName))
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.name.invalid",
                "Set an app display name in Project Settings > General."));
        if (forDistribution)
        {
            var version = project.BuildSettings;
            if (version.MajorVersion < 0 || version.MinorVersion < 0 || version.PatchVersion < 0)
                diagnostics.Add(new MobileExportDiagnostic(
                    "mob.export.version.invalid",
                    "Set a valid app version in Build & Launch. Version numbers must not be negative."));
        }
        // Runs on the resolved identifier, so an id-derived 'app.' identifier is checked as well.
        if (!MobileExportSettings.IsValidBundleIdentifier(settings.BundleIdentifier))
            diagnostics.Add(new MobileExportDiagnostic("mob.export.bundle.invalid",
                $"The bundle identifier '{settings.BundleIdentifier}' is not a valid reverse-DNS identifier such as com.example.myapp."));

        // The project is skipped by reference identity, and only projects of type Mobile are
        // compared. Because the comparison ignores case, 'com.a.App' and 'COM.A.APP' clash. The
        // loop stops at the first clash, so at most one duplicate diagnostic is added.
        foreach (var other in solution.Projects.Where(other => !ReferenceEquals(other, project) && other.Type == ProjectType.Mobile))
        {
            if (!MobileExportSettings.Resolve(other).BundleIdentifier
                    .Equals(settings.BundleIdentifier, StringComparison.OrdinalIgnoreCase))
                continue;
            diagnostics.Add(new MobileExportDiagnostic("mob.export.bundle.duplicate",
                $"The bundle identifier '{settings.BundleIdentifier}' is already used by the Mobile project '{other.Name}'. Each installable app needs its own identifier."));
            break;
        }

        diagnostics.AddRange(ValidatePlatformSettings(project.Metadata.MobilePlatform.Ios));
        // Icon bytes are checked whenever they exist, even outside distribution. A missing icon is
        // reported only for distribution.
        if (settings.AppIconData is { } icon)
        {
            var iconProblem = ValidateIconPng(icon);
            if (iconProblem is not null)
                diagnostics.Add(new MobileExportDiagnostic("mob.export.icon.invalid", iconProblem));
        }
        return diagnostics;
    }

    internal static IReadOnlyList<MobileExportDiagnostic> ValidatePlatformSettings(MobileIosPlatformMetadata ios)
    {
        var diagnostics = new List<MobileExportDiagnostic>();
        // The families are compared as sets, so order and repeats are ignored, but a missing
        // family and an extra family both fail.
        if (!ios.DeviceFamilies.ToHashSet().SetEquals(MobileIosPlatformMetadata.DefaultDeviceFamilies))
            diagnostics.Add(new MobileExportDiagnostic("mob.export.families.invalid",
                "Mobile apps export for iPhone and iPad together. Add both device families before building."));
        if (ios.IPhoneOrientations.Count == 0)
            diagnostics.Add(new MobileExportDiagnostic("mob.export.orientations.invalid",
                "The iPhone orientation set is empty. Choose at least one orientation."));
        if (ios.IPadOrientations.Count == 0)
            diagnostics.Add(new MobileExportDiagnostic("mob.export.orientations.invalid",
                "The iPad orientation set is empty. Choose at least one orientation."));
        if (ios.BuildNumber is < 1 or > 9999)
            diagnostics.Add(new MobileExportDiagnostic("mob.export.version.invalid",
                "The build number must be between 1 and 9999."));
        // NumberStyles.None rejects signs, spaces and separators, so each part must be plain
        // digits. '17.0' and '18.4' pass. '17' and '17.0.1' fail on the part count, '16.4' fails
        // on the major, and '+17.0' fails to parse.
        var minimumOS = ios.MinimumOSVersion.Split('.');
        if (minimumOS.Length != 2
            || !uint.TryParse(minimumOS[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var minimumMajor)
            || !uint.TryParse(minimumOS[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out _)
            || minimumMajor < 17)
            diagnostics.Add(new MobileExportDiagnostic("mob.export.os.invalid",
                "The minimum iOS / iPadOS version must be 17.0 or later, written as major.minor (for example, 18.0)."));

        // EnsureValid signals a problem by throwing InvalidOperationException; its message becomes
        // one diagnostic and the later privacy checks still run. Other exception types propagate
        // to the caller.
        try
        {
            ios.Privacy.EnsureValid();
        }
        catch (InvalidOperationException exception)
        {
            diagnostics.Add(new MobileExportDiagnostic("mob.export.privacy.invalid", exception.Message));
        }
        // Adds one diagnostic per SDK-only code across all required-reason API entries, so a code
        // listed twice is reported twice.
        foreach (var reason in ios.Privacy.RequiredReasonApis.SelectMany(api => api.ReasonCodes)
                     .Where(MobilePrivacyManifestCatalogue.IsSdkOnlyReason))
            diagnostics.Add(new MobileExportDiagnostic("mob.export.privacy.invalid",
                $"Privacy reason {reason} is reserved for third-party SDKs. Remove it from the app's own declarations."));
        // Two mirrored consistency checks follow. Declared tracking needs at least one tracking
        // data entry, and a tracking data entry needs declared tracking; the second check reports
        // only the first such entry.
        if (ios.Privacy.Tracking && !ios.Privacy.CollectedData.Any(data => data.Tracking))
            diagnostics.Add(new MobileExportDiagnostic("mob.export.privacy.invalid",
                "Tracking is declared but no collected data entry is marked as tracking. Review the privacy declarations."));
        foreach (var data in ios.Privacy.CollectedData.Where(data => data.Tracking && !ios.Privacy.Tracking))
        {
            diagnostics.Add(new MobileExportDiagnostic("mob.export.privacy.invalid",
                $"The collected data entry '{data.DataType}' is marked as tracking, but tracking is not declared."));
            break;
        }
        return diagnostics;
    }

    /// <summary>
    /// Telsaren's app icon field accepts only a 1024 by 1024 PNG image.
    /// </summary>
    internal static string? ValidateIconPng(byte[] icon)
    {
        ArgumentNullException.ThrowIfNull(icon);
        // Before any fixed offset is read, the array must hold the 8-byte signature plus a whole
        // IHDR chunk: 4 length, 4 type, 13 data and 4 CRC bytes, 25 in all. The first eight bytes
        // must also match the expected signature.
        if (icon.Length < 8 + 25 || !icon.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            return "The app icon must be a PNG image.";
        // IHDR must be the first chunk with 13 data bytes. Width and height are its first two
        // big-endian fields, at offsets 16 and 20.
        if (BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(8, 4)) != 13
            || !icon.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return "The app icon PNG is malformed.";
        var width = BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(20, 4));
        if (width != 1024 || height != 1024)
            return $"The app icon must be 1024 by 1024 pixels, not {width} by {height}.";

        var foundEnd = false;
        // Each chunk takes length plus 12 bytes, and the walk stops when fewer than 12 bytes
        // remain. The length check keeps each jump inside the array and the int cast in range. For
        // example, signature, IHDR and an empty IEND make 45 bytes: the offsets are 8, 33 and then
        // 45, which equals the array length, so foundEnd becomes true.
        for (var offset = 8; offset <= icon.Length - 12;)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(offset, 4));
            if (length > icon.Length - offset - 12)
                return "The app icon PNG is incomplete or malformed.";
            var chunkType = icon.AsSpan(offset + 4, 4);
            // An acTL chunk anywhere before IEND marks an animated PNG, which is rejected even if
            // the rest is well formed.
            if (chunkType.SequenceEqual("acTL"u8))
                return "The app icon must not be an animated PNG.";
            offset += (int)length + 12;
            if (!chunkType.SequenceEqual("IEND"u8)) continue;
            // IEND must be empty and must end exactly at the last byte, so trailing data after it
            // counts as malformed.
            foundEnd = length == 0 && offset == icon.Length;
            break;
        }
        if (!foundEnd)
            return "The app icon PNG is incomplete or malformed.";

        // The chunk walk decodes no pixels, so SkiaSharp then confirms the format and size from
        // the decoder's own reading.
        using var data = SKData.CreateCopy(icon);
        using var codec = SKCodec.Create(data);
        if (codec is null
            || codec.EncodedFormat != SKEncodedImageFormat.Png
            || codec.Info.Width != 1024 || codec.Info.Height != 1024)
            return "The app icon must be a readable 1024 by 1024 PNG.";

        // Decoding every pixel into a bitmap built from the codec's own info catches damaged image
        // data that passes the header checks. A null result means the icon is accepted.
        using var pixels = new SKBitmap(codec.Info);
        return codec.GetPixels(pixels.Info, pixels.GetPixels()) != SKCodecResult.Success
            ? "The app icon PNG could not be read completely. Choose an undamaged PNG image."
            : null;
    }
}
