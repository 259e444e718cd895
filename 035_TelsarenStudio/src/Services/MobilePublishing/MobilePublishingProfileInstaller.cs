/*
 * Checks a downloaded App Store provisioning profile and installs it into the user's provisioning
 * profile folder. InspectAsync writes the bytes to a scratch file and decodes them with `security
 * cms -D`. It parses that output into evidence and deletes the scratch file. InstallAsync
 * re-inspects the profile's bytes and requires them to match the connection and certificate. It
 * then writes a temporary file beside the destination and renames it to the profile's UUID without
 * ever overwriting an existing file.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>Decodes and copies verified App Store profiles into Xcode's user profile directory.</summary>
internal sealed class MobilePublishingProfileInstaller : IMobilePublishingProfileInstaller
{
    readonly string profileDirectory;
    readonly string temporaryDirectory;
    readonly Telsaren.Studio.Services.MobileHost.IMobileProbeProcessRunner runner;

    /// <summary>Creates a profile installer using controlled local directories and the host process runner.</summary>
    public MobilePublishingProfileInstaller(string profileDirectory, string temporaryDirectory, Telsaren.Studio.Services.MobileHost.IMobileProbeProcessRunner runner)
    {
        this.profileDirectory = profileDirectory;
        this.temporaryDirectory = temporaryDirectory;
        this.runner = runner;
    }

    /// <summary>Creates an installer for Xcode's default profile directory with app-private scratch storage.</summary>
    internal static MobilePublishingProfileInstaller Create() => new(
        Path.Combine([
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Developer", "Xcode", "UserData", "Provisioning Profiles"]),
        Path.Combine(StudioPaths.AppDataDirectory, "Mobile Publishing", "Scratch"),
        new Telsaren.Studio.Services.MobileHost.RealMobileProbeProcessRunner());

    /// <summary>Locally decodes a downloaded profile without changing the account's Xcode profiles.</summary>
    public async Task<Telsaren.Studio.Services.MobileHost.MobileProvisioningProfileEvidence> InspectAsync(
        byte[] content, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS())
            throw new MobilePublishingException(
                "Profile installation requires macOS.", false);
        // Accepts from 1 byte up to 1,048,576 bytes (1 MiB). An empty array or a 1,048,577-byte
        // one is rejected before anything touches disk.
        if (content.Length is <= 0 or > 1_048_576)
            throw new MobilePublishingException(
                "The downloaded profile is empty or too large.", false);
        Directory.CreateDirectory(temporaryDirectory);
        // A random GUID name keeps concurrent inspections from sharing a scratch file.
        string temporaryPath = Path.Combine(temporaryDirectory,
            Guid.NewGuid().ToString("N") + ".mobileprovision");
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, content, ct);
            File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            var result = await runner.RunAsync(new(
                "/usr/bin/security", ["cms", "-D", "-i", temporaryPath],
                new Dictionary<string, string>(StringComparer.Ordinal),
                Telsaren.Studio.Services.MobileHost.MobileProbeCategory.SigningInventory), ct);
            // Cancellation requested while the process ran stops here, before its output is
            // trusted or parsed.
            ct.ThrowIfCancellationRequested();
            // A nonzero exit, a timeout or a failure to start are all reported the same way, as an
            // undecodable profile.
            if (result.ExitCode != 0 || result.TimedOut || result.FailedToStart)
                throw new MobilePublishingException(
                    "macOS could not decode the downloaded signing profile. Recheck Apple profiles "
                    + "before installing.", false);
            var evidence = Telsaren.Studio.Services.MobileHost.MobileTargetParsers
                .ParseProvisioningProfile(result.StandardOutput, "downloaded profile");
            if (!evidence.IsEvidence)
                throw new MobilePublishingException(
                    "The downloaded signing profile has incomplete identity, certificate or expiry "
                    + "information.", false);
            return evidence.Value;
        }
        finally
        {
            // Removes the scratch copy on every exit path, including decode failures and
            // cancellation.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>Verifies equality and atomically installs an unambiguous matching profile.</summary>
    public async Task InstallAsync(MobileAppleProfile profile,
        MobilePublishingConnection connection, string certificateSha1,
        CancellationToken ct, Func<bool> isCurrent)
    {
        if (!OperatingSystem.IsMacOS())
            throw new MobilePublishingException("Profile installation requires macOS.", false);
        // Decodes the profile's own bytes locally, so the match check rests on decoder evidence
        // and not only on the downloaded metadata.
        var evidence = await InspectAsync(profile.Content, ct);
        if (!MobilePublishingSetupService.Matches(profile, evidence, connection, certificateSha1))
            throw new MobilePublishingException(
                "This profile does not match the selected app, team, distribution certificate "
                + "and App Store purpose. Existing profiles were preserved.", false);
        ct.ThrowIfCancellationRequested();
        // isCurrent lets the caller abandon an install that has gone stale, and this is reported
        // as cancellation.
        if (!isCurrent()) throw new OperationCanceledException(ct);
        Directory.CreateDirectory(profileDirectory);
        // Guid.Parse normalises the UUID to lowercase hyphenated form for the file name. A
        // malformed Uuid throws FormatException before anything is written.
        string destination = Path.Combine(profileDirectory,
            Guid.Parse(profile.Uuid).ToString("D") + ".mobileprovision");
        // Byte-identical content makes the install a no-op. Different content under the same UUID
        // is refused rather than replaced.
        if (File.Exists(destination))
        {
            var existing = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(destination));
            var incoming = System.Security.Cryptography.SHA256.HashData(profile.Content);
            if (existing.AsSpan().SequenceEqual(incoming))
                return;
            throw new MobilePublishingException(
                "A different profile with this UUID is already installed. Existing signing was "
                + "preserved. Inspect it in Xcode before replacing anything.", false);
        }
        // The temporary file sits in the destination directory, so the final Move is a rename
        // within one directory. The leading dot hides it from normal listings.
        string temporary = Path.Combine(profileDirectory,
            ".telsaren-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails if the name somehow exists, and FileShare.None keeps other handles
            // out while it is written.
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                stream.Write(profile.Content);
                // Flushes through to disk before the rename, so the destination never points at
                // partially written data.
                stream.Flush(true);
            }
            ct.ThrowIfCancellationRequested();
            // Rechecked after the write because the caller may have moved on while the bytes were
            // written.
            if (!isCurrent()) throw new OperationCanceledException(ct);
            // If another process created the destination after the Exists check, Move throws
            // IOException instead of replacing it.
            File.Move(temporary, destination, overwrite: false);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After any failure it is
            // removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
