/*
 * Checks a mobile project's export settings and returns every problem found as a list of coded
 * diagnostics, rather than stopping at the first one. Validate resolves the project's effective
 * settings once and adds distribution-only checks when asked. It then checks the bundle
 * identifier's format and its uniqueness across the solution's Mobile projects. Finally it appends
 * the iOS results from ValidatePlatformSettings and, when an icon is present, the single message
 * from ValidateIconPng. ValidatePlatformSettings reads only the iOS metadata, so it can also be
 * called on its own. ValidateIconPng walks the PNG chunk layout by hand before asking SkiaSharp to
 * decode the whole image.
 */
using System.Buffers.Binary;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Finds mobile export decisions that can be made, or recognized as unsafe, before a project is packaged.
/// </summary>
internal static class MobileExportSettingsValidator
{
    internal const bool DistributionRequiresAuthorIdentifier = true;

    /// <summary>
    /// Collects independent export blockers and returns them all so the user can resolve them together.
    /// </summary>
    internal static IReadOnlyList<MobileExportDiagnostic> Validate(
        TelsarenSolution solution,
        TelsarenProject project,
        bool forDistribution = false)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(project);

        var diagnostics = new List<MobileExportDiagnostic>();
        // Resolved once and reused by every check below. Other projects are resolved separately in
        // the duplicate search, so both sides are compared on effective values.
        var resolved = MobileExportSettings.Resolve(project);

        // The four checks gated on forDistribution run only for distribution exports. The format,
        // duplicate, platform and icon checks below run for every export, so a local build can
        // still be blocked by an invalid identifier or a damaged icon.
        if (forDistribution && resolved.HasAuthoredBundleIdentifier is false)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.bundle.unset",
                "Set a bundle identifier in Project Settings > General, such as com.yourname.appname. This will identify your app at Apple."));
        }

        if (forDistribution && resolved.AppIconData is null)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.icon.unset",
                "Add a 1024 by 1024 PNG app icon in Project Settings > General > Edit Icons before publishing to TestFlight or the App Store."));
        }

        if (forDistribution && string.IsNullOrWhiteSpace(resolved.DisplayName))
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.name.invalid",
                "Set an app display name in Project Settings > General."));
        }

        // Zero is accepted for each component, so 0.0.0 passes. Only a negative value in any of
        // the three components adds the diagnostic.
        if (forDistribution &&
            (project.BuildSettings.MajorVersion < 0 ||
             project.BuildSettings.MinorVersion < 0 ||
             project.BuildSettings.PatchVersion < 0))
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.version.invalid",
                "Set a valid app version in Build & Launch. Version numbers must not be negative."));
        }

        if (MobileExportSettings.IsValidBundleIdentifier(resolved.BundleIdentifier) is false)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.bundle.invalid",
                $"The bundle identifier '{resolved.BundleIdentifier}' is not a valid reverse-DNS identifier such as com.example.myapp."));
        }

        // Only Mobile projects other than this one are compared, and case is ignored, so
        // com.Example.App and com.example.app collide. FirstOrDefault means at most one duplicate
        // is reported, even if several projects share the identifier.
        Telsaren.Studio.Models.TelsarenProject? duplicate = solution.Projects.FirstOrDefault(other =>
            other != project && other.Type == ProjectType.Mobile &&
            MobileExportSettings.Resolve(other).BundleIdentifier.Equals(
                resolved.BundleIdentifier, StringComparison.OrdinalIgnoreCase));

        if (duplicate is not null)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.bundle.duplicate",
                $"The bundle identifier '{resolved.BundleIdentifier}' is already used by the Mobile project '{duplicate.Name}'. Each installable app needs its own identifier."));
        }

        var ios = project.Metadata.MobilePlatform.Ios;
        diagnostics.AddRange(ValidatePlatformSettings(ios));

        // An icon is checked whenever one is present, even outside distribution. A missing icon is
        // only a problem for distribution, which is handled above.
        if (resolved.AppIconData is { } icon)
        {
            string? iconError = ValidateIconPng(icon);
            if (iconError is not null)
            {
                diagnostics.Add(new MobileExportDiagnostic("mob.export.icon.invalid", iconError));
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Checks iOS/iPadOS presentation, privacy, operating-system and build-version values using the same
    /// project-only rules as export validation.
    /// </summary>
    internal static IReadOnlyList<MobileExportDiagnostic> ValidatePlatformSettings(
        MobileIosPlatformMetadata ios)
    {
        var diagnostics = new List<MobileExportDiagnostic>();

        // Set equality ignores order and repeats, so any list that reduces to exactly the default
        // families passes. A missing family or an extra family fails.
        if (ios.DeviceFamilies.ToHashSet().SetEquals(
                MobileIosPlatformMetadata.DefaultDeviceFamilies) is false)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.families.invalid",
                "Mobile apps export for iPhone and iPad together. Add both device families before building."));
        }

        if (ios.IPhoneOrientations.Count == 0)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.orientations.invalid",
                "The iPhone orientation set is empty. Choose at least one orientation."));
        }

        // Both orientation checks share one code, so a project with both sets empty gets two
        // diagnostics with the same code.
        if (ios.IPadOrientations.Count == 0)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.orientations.invalid",
                "The iPad orientation set is empty. Choose at least one orientation."));
        }

        // The range is inclusive: 1 and 9999 pass, while 0 and 10000 fail.
        if (ios.BuildNumber is < 1 or > 9999)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.version.invalid",
                "The build number must be between 1 and 9999."));
        }

        // NumberStyles.None rejects signs, spaces and separators, and exactly two parts are
        // required. So 17.0 and 18.4 pass, and 16.4 fails on the major check. 17, 17.0.1 and 17.x
        // fail on shape.
        var operatingSystemParts = ios.MinimumOSVersion.Split('.');
        if (operatingSystemParts.Length is not 2 ||
            !uint.TryParse(operatingSystemParts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out uint majorOperatingSystem) ||
            !uint.TryParse(operatingSystemParts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out _) ||
            majorOperatingSystem < 17)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.os.invalid",
                "The minimum iOS / iPadOS version must be 17.0 or later, written as major.minor (for example, 18.0)."));
        }

        try
        {
            // Only InvalidOperationException becomes a diagnostic, carrying the thrown message.
            // Any other exception type propagates out of this method.
            ios.Privacy.EnsureValid();
        }
        catch (InvalidOperationException e)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.privacy.invalid",
                e.Message));
        }

        // One diagnostic is added per occurrence, so a reason code listed under two APIs is
        // reported twice.
        foreach (string code in ios.Privacy.RequiredReasonApis
            .SelectMany(api => api.ReasonCodes)
            .Where(MobilePrivacyManifestCatalogue.IsSdkOnlyReason))
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.privacy.invalid",
                $"Privacy reason {code} is reserved for third-party SDKs. Remove it from the app's own declarations."));
        }

        // The two tracking checks cover opposite mismatches. The first is declared tracking with
        // no tracking data entry; the second is a tracking data entry without declared tracking.
        if (ios.Privacy.Tracking &&
            ios.Privacy.CollectedData.Any(data => data.Tracking) is false)
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.privacy.invalid",
                "Tracking is declared but no collected data entry is marked as tracking. Review the privacy declarations."));
        }

        foreach (var data in ios.Privacy.CollectedData.Where(data => data.Tracking && !ios.Privacy.Tracking))
        {
            diagnostics.Add(new MobileExportDiagnostic(
                "mob.export.privacy.invalid",
                $"The collected data entry '{data.DataType}' is marked as tracking, but tracking is not declared."));
            // Only the first offending entry is reported. Fixing it and validating again reveals
            // any others.
            break;
        }

        return diagnostics;
    }

    /// <summary>Performs the bounded PNG inspection required by the export rules.</summary>
    internal static string? ValidateIconPng(byte[] icon)
    {
        ArgumentNullException.ThrowIfNull(icon);
        // 33 bytes is the minimum for the eight-byte signature plus a full IHDR chunk (4 length +
        // 4 type + 13 data + 4 CRC = 25), so every fixed offset read below stays in bounds.
        // Returns the first failure message, or null when all checks pass.
        if (icon.Length < 33 ||
            !icon.AsSpan(0, 8).SequenceEqual<byte>([137, 80, 78, 71, 13, 10, 26, 10]))
        {
            return "The app icon must be a PNG image.";
        }
        // The first chunk must be IHDR with a 13-byte payload. Width and height are the first two
        // big-endian words of that payload, at offsets 16 and 20.
        if (BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(8, 4)) != 13 ||
            !icon.AsSpan(12, 4).SequenceEqual<byte>("IHDR"u8))
        {
            return "The app icon PNG is malformed.";
        }
        uint width = BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(16, 4));
        uint height = BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(20, 4));
        if (width is not 1024 || height is not 1024)
        {
            return $"The app icon must be 1024 by 1024 pixels, not {width} by {height}.";
        }

        bool complete = false;
        // The walk starts right after the signature, so IHDR is the first chunk it visits and is
        // bounds-checked like the rest.
        int offset = 8;
        // Each chunk needs 12 bytes for its length, type and CRC. If fewer remain before IEND is
        // reached, complete stays false.
        while (offset <= icon.Length - 12)
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(icon.AsSpan(offset, 4));
            // Rejects a declared length whose data plus 12 framing bytes would run past the array.
            // For example, in a 100-byte file a chunk at offset 80 allows at most 8 data bytes.
            if (length > (uint)(icon.Length - offset - 12))
            {
                return "The app icon PNG is incomplete or malformed.";
            }
            ReadOnlySpan<byte> type = icon.AsSpan(offset + 4, 4);
            // An acTL chunk anywhere before IEND rejects the icon as animated.
            if (type.SequenceEqual("acTL"u8))
            {
                return "The app icon must not be an animated PNG.";
            }
            // Moves to the next chunk header, past the data and the 12 framing bytes.
            offset += checked((int)length + 12);
            if (type.SequenceEqual("IEND"u8))
            {
                // Valid only if IEND carries no data and ends exactly at the last byte, so any
                // trailing bytes after IEND also fail.
                complete = length is 0 && offset == icon.Length;
                break;
            }
        }
        if (!complete)
        {
            return "The app icon PNG is incomplete or malformed.";
        }

        // The chunk walk does not decode pixel data, so SkiaSharp decodes the whole image. A
        // missing codec, a non-PNG format or other dimensions return a message.
        using var data = SkiaSharp.SKData.CreateCopy(icon);
        using var codec = SkiaSharp.SKCodec.Create(data);
        if (codec is null ||
            codec.EncodedFormat is not SkiaSharp.SKEncodedImageFormat.Png ||
            codec.Info.Width is not 1024 || codec.Info.Height is not 1024)
        {
            return "The app icon must be a readable 1024 by 1024 PNG.";
        }
        using var bitmap = new SkiaSharp.SKBitmap(codec.Info);
        // Any result other than Success, including a partial decode, rejects the icon.
        return codec.GetPixels(bitmap.Info, bitmap.GetPixels()) is SkiaSharp.SKCodecResult.Success
            ? null
            : "The app icon PNG could not be read completely. Choose an undamaged PNG image.";
    }
}
