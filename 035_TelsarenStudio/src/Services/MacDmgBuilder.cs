/*
 * Packages a macOS .app bundle folder into a compressed .dmg placed next to it. CreateDiskImage
 * copies the bundle into a temporary staging folder, adds an Applications entry and, when the
 * project configures a background, a .background image. With no background it builds a plain
 * compressed image in one hdiutil call. With a background it builds a writable image, mounts it,
 * styles the Finder window through a generated AppleScript, detaches it and converts it, and any
 * failure there falls back to the plain image with a note. External commands go through a
 * ProcessRunner, which defaults to RunProcess, and EnsureSuccess turns nonzero exit codes into
 * exceptions.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class MacDmgBuilder
{
    /// <summary>
    /// Minimum background size. Smaller or unreadable images are laid out as if they were 640 by
    /// 320.
    /// </summary>
    private const int DefaultBackgroundWidth = 640;
    private const int DefaultBackgroundHeight = 320;
    /// <summary>
    /// Extra pixels added only to the window height, not to icon positions; a 320-high background
    /// gives a 432-high window.
    /// </summary>
    private const int FinderChromeHeightAllowance = 112;

    internal sealed record DiskImageBuildResult(
        string DiskImagePath,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// Runs one external command and returns its exit code and captured output. CreateDiskImage
    /// uses RunProcess when no runner is given.
    /// </summary>
    internal delegate ProcessInvocationResult ProcessRunner(
        string fileName,
        string arguments,
        string workingDirectory);

    internal sealed record ProcessInvocationResult(
        int ExitCode,
        string StandardOutput,
        string StandardError);

    /// <summary>
    /// Finder window size and icon coordinates, passed to the layout script as arguments 4 to 8.
    /// WindowHeight already includes the chrome allowance, while IconY is measured against the
    /// background height.
    /// </summary>
    private sealed record FinderLayout(
        int WindowWidth,
        int WindowHeight,
        int AppIconX,
        int IconY,
        int ApplicationsIconX);

    /// <summary>
    /// Stages the bundle, builds the image and returns its path with any fallback notes. Throws
    /// when the bundle folder is missing, when it has no parent folder, or when a configured
    /// background has no embedded bytes.
    /// </summary>
    internal static DiskImageBuildResult CreateDiskImage(
        string bundlePath,
        BuildSettings buildSettings,
        ProjectMetadata metadata,
        byte[]? macDmgBackgroundData = null,
        IProgress<string>? progress = null,
        ProcessRunner? processRunner = null)
    {
        if (!Directory.Exists(bundlePath))
        {
            throw new InvalidOperationException($"Cannot create a macOS disk image because `{bundlePath}` does not exist.");
        }

        processRunner ??= RunProcess;

        // The .dmg is written beside the bundle, and this folder is also the working directory for
        // every command.
        var outputDirectory = Path.GetDirectoryName(bundlePath);
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new InvalidOperationException("Cannot resolve the macOS publish output directory.");
        }

        var displayName = ProjectIdentityMetadata.ResolveDisplayName(
            buildSettings,
            metadata,
            Path.GetFileNameWithoutExtension(bundlePath));
        // Example: the display name "My/App" gives "My-App.dmg".
        var diskImageName = SanitizeDiskImageName(displayName) + ".dmg";
        var diskImagePath = Path.Combine(outputDirectory, diskImageName);
        // A fresh GUID-named root keeps separate builds from sharing a staging folder. The inner
        // folder, not this root, is what hdiutil receives as its source folder.
        var stagingRoot = Path.Combine(Path.GetTempPath(), $"telsaren_dmg_stage_{Guid.NewGuid():N}");
        var stagingDirectory = Path.Combine(stagingRoot, SanitizeDiskImageName(displayName));
        var notes = new List<string>();

        try
        {
            Directory.CreateDirectory(stagingDirectory);

            var stagedBundlePath = Path.Combine(stagingDirectory, Path.GetFileName(bundlePath));
            // The bundle is copied so the Applications entry and .background folder can sit beside
            // it without touching the original publish output.
            CopyDirectory(bundlePath, stagedBundlePath);

            var applicationsLinkPath = Path.Combine(stagingDirectory, "Applications");
            CreateApplicationsLink(applicationsLinkPath);

            // StageBackgroundImage runs outside the fallback try, so a configured background
            // without embedded bytes fails the whole build instead of falling back to the plain
            // layout.
            var configuredBackground = metadata.Installer.MacDmgBackground?.Trim();
            if (!string.IsNullOrWhiteSpace(configuredBackground))
            {
                StageBackgroundImage(
                    configuredBackground,
                    macDmgBackgroundData,
                    stagingDirectory,
                    progress);
            }

            if (!string.IsNullOrWhiteSpace(configuredBackground))
            {
                try
                {
                    var finderLayout = CreateFinderLayout(macDmgBackgroundData);
                    progress?.Report("Applying custom macOS DMG layout...");
                    CreateCustomizedDiskImage(
                        displayName,
                        stagingDirectory,
                        diskImagePath,
                        Path.GetFileName(bundlePath),
                        configuredBackground,
                        finderLayout,
                        outputDirectory,
                        processRunner,
                        progress);
                }
                catch (Exception ex)
                {
                    // Any failure on the styled route lands here, including a bad layout
                    // calculation or a failed osascript. The plain image is then built from the
                    // same staging folder, which still holds the .background image. Failures in
                    // this fallback are not caught.
                    const string fallbackFinderAutomationNote =
                        "Studio could not apply the custom Finder DMG layout, so Publish fell back to the standard drag-install image. macOS may require Finder automation permission before Studio can style the mounted disk image.";
                    notes.Add(fallbackFinderAutomationNote);
                    progress?.Report(fallbackFinderAutomationNote);
                    progress?.Report($"Continuing with standard macOS disk image layout. ({ex.Message})");
                    CreateStandardDiskImage(displayName, stagingDirectory, diskImagePath, outputDirectory, processRunner, progress);
                }
            }
            else
            {
                CreateStandardDiskImage(displayName, stagingDirectory, diskImagePath, outputDirectory, processRunner, progress);
            }

            // A command that exits with zero without writing the file still ends in an exception,
            // even after a fallback.
            if (!File.Exists(diskImagePath))
            {
                throw new InvalidOperationException("The macOS disk image command completed successfully but no `.dmg` file was produced.");
            }

            return new DiskImageBuildResult(diskImagePath, notes);
        }
        finally
        {
            try
            {
                // Removes the staged bundle copy and background. Errors are ignored so cleanup
                // never replaces the build result or the exception already thrown.
                Directory.Delete(stagingRoot, true);
            }
            catch
            {
                // Best effort cleanup only.
            }
        }
    }

    /// <summary>
    /// Builds the plain image in one hdiutil create call, as HFS+ UDZO at zlib level 9, straight
    /// from the staging folder. An earlier file at the target path is deleted first so a rerun
    /// replaces it.
    /// </summary>
    private static void CreateStandardDiskImage(
        string displayName,
        string stagingDirectory,
        string dmgPath,
        string bundleDirectory,
        ProcessRunner processRunner,
        IProgress<string>? progress)
    {
        if (File.Exists(dmgPath))
        {
            File.Delete(dmgPath);
        }

        progress?.Report("Creating macOS disk image...");
        EnsureSuccess(
            processRunner(
                "hdiutil",
                $"create -volname {Quote(displayName)} -srcfolder {Quote(stagingDirectory)} -fs HFS+ -format UDZO -imagekey zlib-level=9 {Quote(dmgPath)}",
                bundleDirectory),
            "Failed to create the macOS disk image.");
    }

    /// <summary>
    /// On macOS a failed symlink propagates to the caller. On other systems the exception filter
    /// falls back to an empty folder so staging can continue.
    /// </summary>
    private static void CreateApplicationsLink(string applicationsLinkPath)
    {
        try
        {
            Directory.CreateSymbolicLink(applicationsLinkPath, "/Applications");
        }
        catch when (!OperatingSystem.IsMacOS())
        {
            Directory.CreateDirectory(applicationsLinkPath);
        }
    }

    /// <summary>
    /// Runs in this order: delete stale images, create a writable UDRW image, attach it and read
    /// the mount point, hide .background, run the layout script, detach, then convert to UDZO.
    /// mountPoint is non-null only while the volume may still be mounted, which tells the finally
    /// block whether a detach is still owed.
    /// </summary>
    private static void CreateCustomizedDiskImage(
        string displayName,
        string stagingDirectory,
        string finalDmgPath,
        string appBundleName,
        string configuredBackground,
        FinderLayout finderLayout,
        string bundleDirectory,
        ProcessRunner processRunner,
        IProgress<string>? progress)
    {
        // Writable intermediate image beside the final one, e.g. "My-App-layout.dmg". The finally
        // block deletes it in every case.
        var writableDmgPath = Path.Combine(bundleDirectory, SanitizeDiskImageName(displayName) + "-layout.dmg");
        string? mountPoint = null;
        Exception? primaryFailure = null;

        try
        {
            try
            {
                if (File.Exists(writableDmgPath))
                {
                    File.Delete(writableDmgPath);
                }

                if (File.Exists(finalDmgPath))
                {
                    File.Delete(finalDmgPath);
                }

                EnsureSuccess(
                    processRunner(
                        "hdiutil",
                        $"create -volname {Quote(displayName)} -srcfolder {Quote(stagingDirectory)} -fs HFS+ -format UDRW {Quote(writableDmgPath)}",
                        bundleDirectory),
                    "Failed to create the temporary writable macOS disk image.");

                progress?.Report("Mounting temporary macOS disk image...");
                var attachResult = processRunner(
                    "hdiutil",
                    $"attach -readwrite -noverify -noautoopen -plist {Quote(writableDmgPath)}",
                    bundleDirectory);
                EnsureSuccess(attachResult, "Failed to mount the temporary macOS disk image.");

                // Attach uses -plist so the mount point comes from parsed XML. A successful attach
                // with no mount-point entry still counts as a failure.
                mountPoint = ParseMountPoint(attachResult.StandardOutput)
                    ?? throw new InvalidOperationException("The temporary macOS disk image mounted successfully, but Studio could not determine its mount point.");

                // Uses the same GetBackgroundFileName result as staging, so the script points at
                // the file that was copied into the volume.
                var mountedBackgroundPath = Path.Combine(mountPoint, ".background", GetBackgroundFileName(configuredBackground));
                if (Directory.Exists(Path.Combine(mountPoint, ".background")))
                {
                    // The exit code of chflags is not checked, so a failure here does not stop the
                    // layout.
                    processRunner("/usr/bin/chflags", $"hidden {Quote(Path.Combine(mountPoint, ".background"))}", bundleDirectory);
                }

                var scriptPath = WriteFinderLayoutScript();
                try
                {
                    progress?.Report("Applying Finder layout to macOS disk image...");
                    // Argument order must match the argv items the script reads: volume path, app
                    // bundle name, background path, then the five layout numbers.
                    EnsureSuccess(
                        processRunner(
                            "/usr/bin/osascript",
                            $"{Quote(scriptPath)} {Quote(mountPoint)} {Quote(appBundleName)} {Quote(mountedBackgroundPath)} {finderLayout.WindowWidth} {finderLayout.WindowHeight} {finderLayout.AppIconX} {finderLayout.IconY} {finderLayout.ApplicationsIconX}",
                            bundleDirectory),
                        "Failed to apply the custom Finder layout to the macOS disk image.");
                }
                finally
                {
                    // The script file is removed whether osascript succeeded or not. Delete errors
                    // are ignored.
                    try { File.Delete(scriptPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Recorded so the finally block's detach knows an exception is already propagating
                // and only reports detach problems instead of throwing over it.
                primaryFailure = ex;
                throw;
            }

            // On the success path a failed detach throws. Clearing mountPoint afterwards stops the
            // finally block from detaching a second time.
            DetachMountedDiskImage(mountPoint, bundleDirectory, processRunner, progress, null);
            mountPoint = null;

            progress?.Report("Compressing customized macOS disk image...");
            // Writes the compressed final image. If this fails nothing is left mounted, and the
            // writable image is still removed below.
            EnsureSuccess(
                processRunner(
                    "hdiutil",
                    $"convert {Quote(writableDmgPath)} -format UDZO -imagekey zlib-level=9 -o {Quote(finalDmgPath)}",
                    bundleDirectory),
                "Failed to compress the customized macOS disk image.");
        }
        finally
        {
            // A mount point is still set here only when something after the attach threw, so this
            // detach runs in cleanup mode.
            if (!string.IsNullOrWhiteSpace(mountPoint))
            {
                DetachMountedDiskImage(mountPoint, bundleDirectory, processRunner, progress, primaryFailure);
            }

            try { File.Delete(writableDmgPath); } catch { }
        }
    }

    /// <summary>
    /// Returns quietly when the detach succeeds. Otherwise it throws only when no earlier exception
    /// is in flight. During cleanup after a failure it just reports stderr and stdout through
    /// progress, so the caller still sees the original exception.
    /// </summary>
    private static void DetachMountedDiskImage(
        string mountPoint,
        string bundleDirectory,
        ProcessRunner processRunner,
        IProgress<string>? progress,
        Exception? primaryFailure)
    {
        progress?.Report("Detaching temporary macOS disk image...");
        var detachResult = processRunner(
            "hdiutil",
            $"detach {Quote(mountPoint)}",
            bundleDirectory);

        if (detachResult.ExitCode == 0)
        {
            return;
        }

        if (primaryFailure is null)
        {
            EnsureSuccess(detachResult, "Failed to detach the temporary macOS disk image after applying Finder layout.");
            return;
        }

        var detail = string.Join(
            Environment.NewLine,
            new[] { detachResult.StandardError, detachResult.StandardOutput }.Where(s => !string.IsNullOrWhiteSpace(s)));
        progress?.Report(string.IsNullOrWhiteSpace(detail)
            ? "Studio could not cleanly detach the temporary macOS disk image during fallback cleanup."
            : "Studio could not cleanly detach the temporary macOS disk image during fallback cleanup." + Environment.NewLine + detail);
    }

    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        MacBundleCopyService.CopyDirectory(sourceDirectory, destinationDirectory);
    }

    private static void StageBackgroundImage(
        string configuredBackground,
        byte[]? backgroundData,
        string stagingDirectory,
        IProgress<string>? progress)
    {
        if (backgroundData is not { Length: > 0 })
        {
            throw new InvalidOperationException($"The configured macOS DMG background `{configuredBackground}` is not embedded in the project.");
        }

        progress?.Report("Staging DMG background image...");

        var backgroundDirectory = Path.Combine(stagingDirectory, ".background");
        Directory.CreateDirectory(backgroundDirectory);

        var backgroundFileName = GetBackgroundFileName(configuredBackground);
        var backgroundTargetPath = Path.Combine(backgroundDirectory, backgroundFileName);
        File.WriteAllBytes(backgroundTargetPath, backgroundData);
    }

    /// <summary>
    /// Keeps only the last path segment, e.g. "Assets/bg.png" gives "bg.png". A value ending in a
    /// separator gives an empty name, so "DmgBackground.png" is used.
    /// </summary>
    private static string GetBackgroundFileName(string configuredBackground)
    {
        var backgroundFileName = Path.GetFileName(configuredBackground);
        return string.IsNullOrWhiteSpace(backgroundFileName)
            ? "DmgBackground.png"
            : backgroundFileName;
    }

    /// <summary>
    /// Icon positions are fixed fractions of the background, clamped to margins: 27% and 73%
    /// across, 56% down. For 640x320: app x = round(172.8) = 173 within [140, 320], Applications x
    /// = round(467.2) = 467 within [393, 500], y = round(179.2) = 179 within [150, 240], and the
    /// window is 640x432.
    /// </summary>
    private static FinderLayout CreateFinderLayout(byte[]? backgroundData)
    {
        var (width, height) = TryReadPngDimensions(backgroundData)
            ?? (DefaultBackgroundWidth, DefaultBackgroundHeight);

        // If either side is below the minimum, both sides reset rather than scale. A 1000x200
        // image is therefore laid out as 640x320.
        if (width < DefaultBackgroundWidth || height < DefaultBackgroundHeight)
        {
            width = DefaultBackgroundWidth;
            height = DefaultBackgroundHeight;
        }

        var appIconX = Math.Clamp((int)Math.Round(width * 0.27d), 140, width - DefaultBackgroundHeight);
        var applicationsIconX = Math.Clamp((int)Math.Round(width * 0.73d), appIconX + 220, width - 140);
        var iconY = Math.Clamp((int)Math.Round(height * 0.56d), 150, height - 80);

        return new FinderLayout(width, height + FinderChromeHeightAllowance, appIconX, iconY, applicationsIconX);
    }

    /// <summary>
    /// Reads the size from the PNG header without decoding the image: width and height are the
    /// big-endian fields of the IHDR chunk, at offsets 16 and 20. Data shorter than 24 bytes,
    /// non-PNG data and non-positive sizes return null, and CreateFinderLayout then uses the
    /// defaults.
    /// </summary>
    private static (int Width, int Height)? TryReadPngDimensions(byte[]? data)
    {
        if (data is null || data.Length < 24)
        {
            return null;
        }

        ReadOnlySpan<byte> pngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!data.AsSpan(0, pngSignature.Length).SequenceEqual(pngSignature))
        {
            return null;
        }

        var width = ReadBigEndianInt32(data.AsSpan(16, 4));
        var height = ReadBigEndianInt32(data.AsSpan(20, 4));
        return width > 0 && height > 0 ? (width, height) : null;
    }

    /// <summary>
    /// Most significant byte first: bytes 00 00 02 80 give 640. A first byte of 128 or more yields
    /// a negative int, which the caller rejects.
    /// </summary>
    private static int ReadBigEndianInt32(ReadOnlySpan<byte> bytes)
        => (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];

    /// <summary>
    /// Scans every dict in the hdiutil plist for a key element whose text is "mount-point" and that
    /// is directly followed by a string element. Returns the first such value in document order.
    /// Empty input, malformed XML or no match return null.
    /// </summary>
    private static string? ParseMountPoint(string plistContent)
    {
        if (string.IsNullOrWhiteSpace(plistContent))
        {
            return null;
        }

        try
        {
            var document = XDocument.Parse(plistContent);

            foreach (var dict in document.Descendants("dict"))
            {
                var children = dict.Elements().ToList();
                // Stops one element short of the end because a match needs the next sibling as its
                // value.
                for (var i = 0; i < children.Count - 1; i++)
                {
                    if (children[i].Name.LocalName != "key")
                    {
                        continue;
                    }

                    if (!string.Equals(children[i].Value, "mount-point", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (children[i + 1].Name.LocalName == "string")
                    {
                        return children[i + 1].Value;
                    }
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Writes the AppleScript to a uniquely named temp file and returns the path; the caller
    /// deletes it. The .applescript extension is also what DetermineTimeout looks for.
    /// </summary>
    private static string WriteFinderLayoutScript()
    {
        var scriptPath = Path.Combine(Path.GetTempPath(), $"telsaren_dmg_layout_{Guid.NewGuid():N}.applescript");
        // The window's top-left corner goes to 120,140 and its size comes from the passed width
        // and height. Icons are set to 128 points with no arrangement, then the background and
        // both icon positions are set. The window is closed, reopened and given the same view
        // settings again before Finder is told to update.
        const string script = """
            on run argv
                set volumePath to item 1 of argv
                set appName to item 2 of argv
                set backgroundPath to item 3 of argv
                set windowWidth to (item 4 of argv) as integer
                set windowHeight to (item 5 of argv) as integer
                set appIconX to (item 6 of argv) as integer
                set iconY to (item 7 of argv) as integer
                set applicationsIconX to (item 8 of argv) as integer
                set windowLeft to 120
                set windowTop to 140
                set windowRight to windowLeft + windowWidth
                set windowBottom to windowTop + windowHeight
                set volumeAlias to POSIX file volumePath as alias

                tell application "Finder"
                    tell folder volumeAlias
                        open
                        delay 1
                        tell container window
                            set current view to icon view
                            set toolbar visible to false
                            set statusbar visible to false
                            set bounds to {windowLeft, windowTop, windowRight, windowBottom}
                        end tell

                        set viewOptions to the icon view options of container window
                        set arrangement of viewOptions to not arranged
                        set icon size of viewOptions to 128
                        set text size of viewOptions to 14

                        if backgroundPath is not "" then
                            set background picture of viewOptions to POSIX file backgroundPath as alias
                        end if

                        set position of item appName of container window to {appIconX, iconY}
                        set position of item "Applications" of container window to {applicationsIconX, iconY}
                        close
                        open
                        delay 1
                        tell container window
                            set current view to icon view
                            set toolbar visible to false
                            set statusbar visible to false
                            set bounds to {windowLeft, windowTop, windowRight, windowBottom}
                        end tell
                        update without registering applications
                        delay 1
                    end tell
                end tell
            end run
            """;
        File.WriteAllText(scriptPath, script);
        return scriptPath;
    }

    /// <summary>
    /// Starts the command without a shell and captures both streams. It waits with a timeout chosen
    /// from the arguments. A failure to start or a timeout is returned as exit code -1 with the
    /// reason in StandardError, not thrown.
    /// </summary>
    private static ProcessInvocationResult RunProcess(
        string fileName,
        string arguments,
        string workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory;
        }

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return new ProcessInvocationResult(-1, string.Empty, $"Failed to start process `{fileName}`.");
        }

        // Both streams are drained asynchronously before the wait, so a child that fills a pipe
        // buffer cannot stall while this thread waits for it to exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        var timeout = DetermineTimeout(arguments);

        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try
            {
                // Kills the whole tree so children of the command end too. Errors are ignored
                // because the process may already have exited.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best effort cleanup only.
            }

            return new ProcessInvocationResult(
                -1,
                string.Empty,
                $"Process `{fileName}` timed out after {timeout.TotalSeconds:0} seconds.");
        }

        // A helper the tool left behind can hold the pipes open after it exits.
        if (!Task.WhenAll(stdoutTask, stderrTask).Wait(timeout))
        {
            // This second wait uses the same timeout again, so a command can run for up to twice
            // the limit before it is reported.
            return new ProcessInvocationResult(-1, string.Empty, $"Process `{fileName}` timed out after {timeout.TotalSeconds:0} seconds.");
        }

        // Both reads have finished at this point, so GetResult does not block.
        var stdout = stdoutTask.GetAwaiter().GetResult();
        var stderr = stderrTask.GetAwaiter().GetResult();
        return new ProcessInvocationResult(
            process.ExitCode,
            stdout,
            stderr);
    }

    /// <summary>
    /// Chosen from the argument text. hdiutil attach and detach get 20 seconds, and so does the
    /// osascript call, whose arguments contain the script's .applescript path. Create, convert,
    /// chflags and everything else get 5 minutes.
    /// </summary>
    private static TimeSpan DetermineTimeout(string arguments)
    {
        if (arguments.StartsWith("attach ", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSpan.FromSeconds(20);
        }

        if (arguments.StartsWith("detach ", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSpan.FromSeconds(20);
        }

        if (arguments.Contains(".applescript", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSpan.FromSeconds(20);
        }

        return TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// A nonzero exit throws with the message followed by stderr and then stdout, skipping blank
    /// ones. Example: exit 1 with only stderr "busy" gives the message, a newline, then "busy".
    /// </summary>
    private static void EnsureSuccess(ProcessInvocationResult result, string message)
    {
        if (result.ExitCode == 0)
        {
            return;
        }

        var detail = string.Join(
            Environment.NewLine,
            new[] { result.StandardError, result.StandardOutput }.Where(s => !string.IsNullOrWhiteSpace(s)));

        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(detail)
                ? message
                : message + Environment.NewLine + detail);
    }

    /// <summary>
    /// Wraps the value in double quotes for the Windows-style argument splitting that
    /// ProcessStartInfo.Arguments uses. Backslashes stay literal unless they come before a quote or
    /// the closing quote, where they are doubled. Example: a\"b becomes "a\\\"b", dir\ becomes
    /// "dir\\", and null gives "".
    /// </summary>
    private static string Quote(string value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in value ?? string.Empty)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            // A quote gets 2n+1 backslashes, so its n preceding backslashes stay literal and the
            // quote itself is escaped. Any other character keeps its n backslashes unchanged.
            builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(ch);
            backslashes = 0;
        }

        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Replaces each character the platform rejects in file names, plus '/', with '-', then trims.
    /// An empty or all-blank result becomes "TelsarenApp".
    /// </summary>
    private static string SanitizeDiskImageName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/')
            {
                chars[i] = '-';
            }
        }

        var sanitized = new string(chars).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "TelsarenApp" : sanitized;
    }
}
