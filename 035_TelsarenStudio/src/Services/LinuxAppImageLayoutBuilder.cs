/*
 * Turns a published desktop build into an AppImage-ready AppDir folder in the handoff directory,
 * packs it as a tar.gz, and writes a text file of Linux packaging commands. StageReleaseArtifacts
 * drives the whole run. It clears earlier output, copies the staging output into usr/bin, and has
 * LinuxDesktopEntryBuilder write the desktop metadata under usr. It then copies the desktop entry
 * and an icon to the AppDir root, writes an AppRun launcher, writes the instructions and, last of
 * all, archives the folder. The helpers share no state; they only read the context and the paths
 * passed to them.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class LinuxAppImageLayoutBuilder
{
    private const string InstructionsFileName = "PackagingInstructions.txt";

    /// <summary>
    /// Returns the archive, the AppDir, every metadata artifact, and the instructions file, in that
    /// order. Each call deletes and rebuilds the AppDir and the archive. The instructions file is
    /// overwritten.
    /// </summary>
    internal static IReadOnlyList<PublishArtifact> StageReleaseArtifacts(
        PublishTargetContext context,
        IProgress<string>? progress = null)
    {
        // Non-desktop hosts get an empty list, and nothing on disk is created or removed.
        if (!IsDesktopHost(context.Request.HostProjectPath))
        {
            return Array.Empty<PublishArtifact>();
        }

        Directory.CreateDirectory(context.HandoffDirectory);

        var appDirName = ResolveAppDirName(context);
        var appDirPath = Path.Combine(context.HandoffDirectory, appDirName);
        var archivePath = Path.Combine(context.HandoffDirectory, $"{appDirName}.tar.gz");
        var instructionsPath = Path.Combine(context.HandoffDirectory, InstructionsFileName);
        // Removing the earlier AppDir and archive keeps files from a previous run out of the new
        // layout and out of the archive.
        if (Directory.Exists(appDirPath))
        {
            Directory.Delete(appDirPath, recursive: true);
        }

        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        progress?.Report("Staging Linux AppDir layout...");
        Directory.CreateDirectory(appDirPath);
        // Published output goes under usr/bin, which is the path the AppRun script executes from.
        CopyPublishedOutput(context.StagingDirectory, Path.Combine(appDirPath, "usr", "bin"));

        var metadataArtifacts = LinuxDesktopEntryBuilder.WriteMetadata(
            context,
            Path.Combine(appDirPath, "usr"),
            "AppRun");

        // Single throws unless the metadata holds exactly one desktop-entry artifact. The root
        // copy keeps that artifact's display name as its file name.
        var desktopEntry = metadataArtifacts.Single(static artifact => artifact.Kind == "desktop-entry");
        var rootDesktopPath = Path.Combine(appDirPath, desktopEntry.DisplayName);
        File.Copy(desktopEntry.Path, rootDesktopPath, overwrite: true);

        var iconName = ProjectIdentityMetadata.ResolveLinuxIconName(
            context.Request.BuildSettings,
            context.Request.Metadata,
            context.AssemblyName);
        var rootIconPath = Path.Combine(appDirPath, $"{iconName}.png");
        // Slashes are normalized first, so a Windows path such as icons\hicolor\512x512\apps also
        // matches the 512x512 segment.
        var iconArtifact = metadataArtifacts.FirstOrDefault(static artifact =>
            artifact.Kind == "desktop-icon" &&
            artifact.Path.Replace('\\', '/').Contains("/512x512/", StringComparison.Ordinal));
        if (iconArtifact is not null)
        {
            File.Copy(iconArtifact.Path, rootIconPath, overwrite: true);
        }
        else
        {
            // With no 512x512 icon, the same fixed bytes are written both into the hicolor tree
            // and to the root, so both icon locations exist.
            var fallbackIconPath = Path.Combine(
                appDirPath,
                "usr",
                "share",
                "icons",
                "hicolor",
                "512x512",
                "apps",
                $"{iconName}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(fallbackIconPath)!);
            File.WriteAllBytes(fallbackIconPath, CreateFallbackPng());
            File.WriteAllBytes(rootIconPath, CreateFallbackPng());
        }

        var appRunPath = Path.Combine(appDirPath, "AppRun");
        // Only the executable's file name is used, because AppRun resolves it relative to its own
        // usr/bin.
        File.WriteAllText(appRunPath, BuildAppRunScript(Path.GetFileName(context.ExecutablePath)));
        TrySetExecutable(appRunPath);
        // The AppDir is complete before archiving, so the tar.gz holds AppRun and the root icon
        // and desktop files.
        File.WriteAllText(instructionsPath, BuildPackagingInstructions(context, appDirName));

        progress?.Report("Creating Linux AppDir archive...");
        CreateCompressedTarArchive(appDirPath, archivePath);

        var nextSteps = "Studio prepared an AppImage-ready AppDir handoff. On Linux hosts, Publish can turn this into the final `.AppImage` with `appimagetool`; on other hosts, move the handoff to Linux and package it there.";
        var archiveArtifact = new PublishArtifact(
            "appdir-layout-archive",
            archivePath,
            context.Request.Rid,
            Path.GetFileName(archivePath),
            false,
            false,
            false,
            null,
            null,
            new[] { nextSteps },
            false);
        var appDirArtifact = new PublishArtifact(
            "appdir-layout",
            appDirPath,
            context.Request.Rid,
            Path.GetFileName(appDirPath),
            false,
            false,
            false,
            null,
            null,
            new[] { nextSteps },
            false);
        // The instructions artifact uses the shorter constructor and carries no next-steps text,
        // unlike the two layout artifacts.
        return new[]
        {
            archiveArtifact,
            appDirArtifact,
        }
        .Concat(metadataArtifacts)
        .Concat(new[]
        {
            new PublishArtifact("packaging-instructions", instructionsPath, context.Request.Rid, InstructionsFileName, false, false, false, null),
        })
        .ToArray();
    }

    /// <summary>
    /// Copies only the top level of the source selectively, and whole subdirectories below it.
    /// Files and folders that are earlier packaging output are skipped.
    /// </summary>
    private static void CopyPublishedOutput(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        var destinationFullPath = Path.GetFullPath(destinationDirectory);

        foreach (var filePath in Directory.GetFiles(sourceDirectory))
        {
            var fileName = Path.GetFileName(filePath);
            // The manifest, tar.gz archives and .AppDir entries from the staging folder are left
            // out, so earlier handoffs are not nested inside the new one.
            if (string.Equals(fileName, "release-manifest.json", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".AppDir", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            File.Copy(filePath, Path.Combine(destinationDirectory, fileName), overwrite: true);
        }

        foreach (var directoryPath in Directory.GetDirectories(sourceDirectory))
        {
            var directoryName = Path.GetFileName(directoryPath);
            // The share folder is skipped because the metadata step writes usr itself. The
            // destination folder is skipped when it sits inside the source, which stops the copy
            // from recursing into its own output. The comparison ignores case.
            if (string.Equals(directoryName, "share", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFullPath(directoryPath), destinationFullPath, StringComparison.OrdinalIgnoreCase)
                || directoryName.EndsWith(".AppDir", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            CopyDirectory(directoryPath, Path.Combine(destinationDirectory, directoryName));
        }
    }

    /// <summary>
    /// Creates every subdirectory first, so empty folders survive, then copies each file to the
    /// same relative path and overwrites any existing copy.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var directoryPath in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, directoryPath);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relativePath));
        }

        foreach (var filePath in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, filePath);
            var destinationPath = Path.Combine(destinationDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(filePath, destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Builds an uncompressed tar in the temp folder, then gzips it into the archive. The
    /// GUID-based temp name keeps concurrent runs from sharing a file.
    /// </summary>
    private static void CreateCompressedTarArchive(string appDirPath, string archivePath)
    {
        var tarPath = Path.Combine(Path.GetTempPath(), $"telsaren_linux_appdir_{Guid.NewGuid():N}.tar");
        try
        {
            // includeBaseDirectory puts every entry under the AppDir folder name, so extracting
            // the archive recreates that folder.
            TarFile.CreateFromDirectory(appDirPath, tarPath, includeBaseDirectory: true);

            using var sourceStream = File.OpenRead(tarPath);
            using var destinationStream = File.Create(archivePath);
            // Using declarations dispose in reverse order, so the gzip stream flushes its final
            // block before the destination file is closed.
            using var gzipStream = new GZipStream(destinationStream, CompressionLevel.SmallestSize);
            sourceStream.CopyTo(gzipStream);
        }
        finally
        {
            // A failed temp-file delete is swallowed, so it cannot replace the archive result or
            // an exception from the try block.
            try
            {
                File.Delete(tarPath);
            }
            catch
            {
                // ignore cleanup failures
            }
        }
    }

    /// <summary>
    /// Builds a shell launcher. HERE becomes the absolute directory of the script, and clearing
    /// CDPATH stops cd from searching elsewhere or echoing a path. exec replaces the shell, and
    /// "$@" forwards every argument. For "Viewer" the last line is exec "${HERE}/usr/bin/Viewer"
    /// "$@", with no trailing newline.
    /// </summary>
    private static string BuildAppRunScript(string executableFileName)
    {
        return
            "#!/bin/sh\n" +
            "HERE=\"$(CDPATH= cd -- \"$(dirname -- \"$0\")\" && pwd)\"\n" +
            $"exec \"${{HERE}}/usr/bin/{executableFileName}\" \"$@\"";
    }

    /// <summary>
    /// Builds the text of the instructions file. It contains shell commands in which every name is
    /// single-quoted through QuoteForShell.
    /// </summary>
    private static string BuildPackagingInstructions(PublishTargetContext context, string appDirName)
    {
        _ = ProjectIdentityMetadata.ResolveDisplayName(context.Request.BuildSettings, context.Request.Metadata, context.AssemblyName);
        var archiveName = $"{appDirName}.tar.gz";
        var suggestedAppImageName = ResolveSuggestedAppImageFileName(context);
        var linuxMetadata = context.Request.Metadata.Signing.Linux;
        // A null signing identity becomes an empty string, so the trimmed value is never null.
        var signingIdentity = linuxMetadata.SigningIdentity?.Trim() ?? "";
        var shellAppDirName = QuoteForShell(appDirName);
        var shellAppImageName = QuoteForShell(suggestedAppImageName);
        var linuxArch = LinuxAppImagePackagingService.GetAppImageArchitecture(context.Request.Rid);
        // When the RID maps to an AppImage architecture, ARCH is set inline for that one
        // appimagetool run; otherwise appimagetool is called without it.
        var appImageToolCommand = linuxArch is null
            ? "appimagetool"
            : $"ARCH={linuxArch} appimagetool";

        var builder = new StringBuilder();
        builder.AppendLine("Telsaren Studio Linux AppImage Packaging Handoff");
        builder.AppendLine("===========================================");
        builder.AppendLine();
        builder.AppendLine("Studio prepared this AppDir layout on the current host.");
        builder.AppendLine("The final `.AppImage` should be produced on Linux using `appimagetool`.");
        builder.AppendLine();
        builder.AppendLine("Prepared files");
        builder.AppendLine("--------------");
        builder.AppendLine($"AppDir: {appDirName}");
        builder.AppendLine($"Archive: {archiveName}");
        builder.AppendLine($"Suggested AppImage file: {suggestedAppImageName}");
        builder.AppendLine();
        builder.AppendLine("Linux packaging step");
        builder.AppendLine("--------------------");
        builder.AppendLine("On a Linux machine with appimagetool on PATH, extract the archive if needed and open a terminal in the directory containing the AppDir.");
        builder.AppendLine();
        // Detached signing builds the AppImage and then writes a separate armored .asc file. The
        // && chaining makes signing and verifying run only after the previous step succeeds.
        if (linuxMetadata.UseDetachedSignature)
        {
            var shellSignatureName = QuoteForShell(suggestedAppImageName + ".asc");
            // Without a configured identity, a quoted placeholder is emitted, and a line telling
            // the reader to replace it is added.
            var gpgKeyArgument = linuxMetadata.HasConfiguredSigningIdentity()
                ? QuoteForShell(signingIdentity)
                : "'REPLACE_WITH_GPG_KEY_FINGERPRINT'";

            if (!linuxMetadata.HasConfiguredSigningIdentity())
            {
                builder.AppendLine("Replace REPLACE_WITH_GPG_KEY_FINGERPRINT with the fingerprint of your local secret key.");
            }

            builder.AppendLine("Create the AppImage, sign the completed file, and verify the signature:");
            builder.AppendLine();
            builder.AppendLine($"{appImageToolCommand} {shellAppDirName} {shellAppImageName} &&");
            builder.AppendLine($"gpg --armor --no-textmode --local-user {gpgKeyArgument} --output {shellSignatureName} --detach-sign -- {shellAppImageName} &&");
            builder.AppendLine($"gpg --verify -- {shellSignatureName} {shellAppImageName}");
            builder.AppendLine();
            builder.AppendLine("On hosts that provide gpg2, use that name for the GnuPG commands.");
            builder.AppendLine("Distribute the AppImage and its .asc file together. Verification requires a trusted copy of the publisher's GPG public key.");
        }
        else
        {
            // Without detached signing, a configured identity is passed to appimagetool's own
            // --sign option. Otherwise the command builds the AppImage unsigned.
            builder.AppendLine(linuxMetadata.HasConfiguredSigningIdentity()
                ? $"{appImageToolCommand} --sign --sign-key {QuoteForShell(signingIdentity)} {shellAppDirName} {shellAppImageName}"
                : $"{appImageToolCommand} {shellAppDirName} {shellAppImageName}");
        }
        builder.AppendLine();
        builder.AppendLine("Notes");
        builder.AppendLine("-----");
        builder.AppendLine("- `appimagetool` is typically distributed as an AppImage and is intended to run on Linux.");
        builder.AppendLine("- This archive contains the AppDir handoff, not the final `.AppImage`.");
        builder.AppendLine("- Distribute the final AppImage directly, with its companion signature file when using detached signing.");
        builder.AppendLine();
        builder.AppendLine("Official references");
        builder.AppendLine("-------------------");
        builder.AppendLine("- https://docs.appimage.org/packaging-guide/manual.html");
        builder.AppendLine("- https://appimage.github.io/appimagetool/");
        builder.AppendLine("- https://docs.appimage.org/packaging-guide/optional/signatures.html");
        return builder.ToString();
    }

    /// <summary>
    /// Example: identifier "org.sample.Viewer" and RID "linux-x64" give
    /// "org.sample.Viewer-linux-x64.AppDir".
    /// </summary>
    private static string ResolveAppDirName(PublishTargetContext context)
    {
        var applicationIdentifier = ProjectIdentityMetadata.ResolveApplicationIdentifier(
            context.Request.Metadata,
            context.AssemblyName);
        var safeLayoutName = SanitizeLayoutName(applicationIdentifier);
        return $"{safeLayoutName}-{context.Request.Rid}.AppDir";
    }

    /// <summary>
    /// Example: display name "My Viewer" and RID "linux-arm64" give "My
    /// Viewer-linux-arm64.AppImage". Inner spaces are kept.
    /// </summary>
    internal static string ResolveSuggestedAppImageFileName(PublishTargetContext context)
    {
        var displayName = ProjectIdentityMetadata.ResolveDisplayName(
            context.Request.BuildSettings,
            context.Request.Metadata,
            context.AssemblyName);
        return $"{SanitizeAppImageFileName(displayName)}-{context.Request.Rid}.AppImage";
    }

    /// <summary>
    /// Every character other than a letter, digit, dot, dash or underscore becomes a dash, and then
    /// the edge punctuation is trimmed. "My App!" becomes "My-App-" and then "My-App". An empty or
    /// whitespace result falls back to "telsaren-app".
    /// </summary>
    private static string SanitizeLayoutName(string value)
    {
        var chars = value.ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            if (!char.IsLetterOrDigit(chars[index]) && chars[index] != '.' && chars[index] != '-' && chars[index] != '_')
            {
                chars[index] = '-';
            }
        }

        var sanitized = new string(chars).Trim('.', '-', '_');
        return string.IsNullOrWhiteSpace(sanitized) ? "telsaren-app" : sanitized;
    }

    /// <summary>
    /// Replaces the characters the current OS forbids in file names, plus '/', with dashes. It then
    /// trims dots, dashes and spaces from both ends and falls back to "TelsarenApp" when nothing is
    /// left.
    /// </summary>
    private static string SanitizeAppImageFileName(string value)
    {
        var chars = value.ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            if (Path.GetInvalidFileNameChars().Contains(chars[index]) || chars[index] == '/')
            {
                chars[index] = '-';
            }
        }

        var sanitized = new string(chars).Trim('.', '-', ' ');
        return string.IsNullOrWhiteSpace(sanitized) ? "TelsarenApp" : sanitized;
    }

    /// <summary>
    /// Wraps the value in single quotes. Each embedded quote closes the quoting, adds a
    /// double-quoted quote, and reopens it, so it's becomes 'it'"'"'s'.
    /// </summary>
    private static string QuoteForShell(string value)
    {
        return $"'{value.Replace("'", "'\"'\"'", StringComparison.Ordinal)}'";
    }

    /// <summary>
    /// Sets mode 755 (rwxr-xr-x) so AppRun can be executed from the AppDir. On Windows it does
    /// nothing, and a failure elsewhere is ignored so staging continues.
    /// </summary>
    private static void TrySetExecutable(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path,
                UnixFileMode.OtherExecute | UnixFileMode.OtherRead |
                UnixFileMode.GroupExecute | UnixFileMode.GroupRead |
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch
        {
            // ignore chmod failures in staging
        }
    }

    private static bool IsDesktopHost(string hostProjectPath)
    {
        return BundledHostLocator.IsDesktopHostPath(hostProjectPath);
    }

    /// <summary>
    /// Returns a new array on each call from a fixed byte table. That table is the icon content
    /// used when no 512x512 icon artifact exists.
    /// </summary>
    private static byte[] CreateFallbackPng()
    {
        return new byte[]
        {
            137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82,
            0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0, 144, 119, 83, 222, 0, 0,
            0, 12, 73, 68, 65, 84, 8, 215, 99, 248, 207, 192, 0, 0, 0, 2,
            0, 1, 226, 33, 188, 51, 0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96,
            130
        };
    }
}
