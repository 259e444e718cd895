/*
 * Stores one JSON connection record per project under the profile directory, in a folder per
 * solution and a file per project. Save and LockForSigning both hold an exclusive handle on a
 * sibling ".lock" file. Under that handle, Save compares the file's SHA-256 revision with the
 * caller's expected value, writes a temporary file and moves it over the record. It returns the
 * replaced record's credential reference so the caller can delete that key. Load validates every
 * field and turns any malformed or mismatched record into one MobilePublishingException.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed class MobilePublishingConnectionStore(string profileDirectory)
{
    private readonly string _directory = Path.Combine(profileDirectory, "Mobile Publishing");

    /// <summary>
    /// The path depends only on the solution and project GUIDs, written as 32 hex digits without
    /// dashes; a changed Bundle Identifier is caught by Load's validation, not by the path.
    /// </summary>
    private string FileName(MobilePublishingProject project)
        => Path.Combine(_directory, project.SolutionId.ToString("N"), project.ProjectId.ToString("N") + ".json");

    internal MobilePublishingConnection? Load(MobilePublishingProject project)
    {
        var path = FileName(project);
        if (!File.Exists(path)) return null;

        try
        {
            var connection = JsonSerializer.Deserialize<MobilePublishingConnection>(File.ReadAllText(path));
            // Every failed check throws a JsonException so it reaches the single catch below.
            // NullReferenceException covers a record with a missing App, and ArgumentException
            // covers a null string passed to the regex or GUID checks.
            if (connection is null || connection.SchemaVersion != 1 || connection.Project != project ||
                connection.App.BundleIdentifier != project.BundleIdentifier ||
                !Regex.IsMatch(connection.App.Id, "^[0-9]+$") ||
                !Guid.TryParseExact(connection.CredentialReference, "N", out _) ||
                !Guid.TryParseExact(connection.IssuerId, "D", out _) ||
                !Regex.IsMatch(connection.KeyId, "^[A-Z0-9]{10}$") ||
                !Regex.IsMatch(connection.TeamIdentifier, "^[A-Z0-9]{10}$")) throw new JsonException();
            return connection;
        }
        catch (Exception ex) when (ex is JsonException or NullReferenceException or ArgumentException)
        {
            // The Keychain is not touched here, so the key named by the rejected record stays in
            // place.
            throw new MobilePublishingException("The saved connection does not match this project or its Bundle Identifier. Reconnect explicitly; the previous key has been preserved.");
        }
    }

    /// <summary>
    /// The revision is the uppercase hex SHA-256 of the file's bytes, or null when there is no
    /// file, so a first save must expect null. Any byte change, even whitespace, changes it.
    /// </summary>
    internal string? Revision(MobilePublishingProject project)
        => File.Exists(FileName(project)) ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(FileName(project)))) : null;

    internal IDisposable LockForSigning(MobilePublishingProject project)
    {
        var path = FileName(project);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes a second opener, in this or another process, fail with an
        // IOException, reported as a busy connection; the lock lasts until the caller disposes the
        // returned stream, and the lock file itself is never deleted.
        try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new MobilePublishingException("This project's connection is changing in another window. Wait, then recheck signing setup."); }
    }

    internal string? Save(MobilePublishingConnection connection, string? expectedRevision)
    {
        var path = FileName(connection.Project);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var _ = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); // cross-process save gate
        // The revision is compared only after the lock is held, so no other save can slip in
        // between the check and the move.
        if (Revision(connection.Project) != expectedRevision)
            throw new MobilePublishingException("This project's connection changed in another window. Close and reopen this window before saving.");
        string? previousReference = null;
        if (File.Exists(path))
            try { previousReference = JsonSerializer.Deserialize<MobilePublishingConnection>(File.ReadAllText(path))?.CredentialReference; }
            catch (JsonException) { /* overwriting a corrupt connection never deletes an unknown key */ }

        // The GUID makes each temporary name unique, and CreateNew fails rather than reusing an
        // existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // On Unix-like systems the file is made owner-only before any content is written
                // to it.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                JsonSerializer.Serialize(stream, connection);
                // The data is flushed to disk before the move, so the renamed record already holds
                // the complete content.
                stream.Flush(flushToDisk: true);
            }
            // Readers see either the old record or the new one, because the move replaces the file
            // in a single step.
            File.Move(temp, path, overwrite: true);
            // Only a well-formed "N" GUID is handed back for deletion; anything else returns null,
            // so the caller deletes nothing.
            return Guid.TryParseExact(previousReference, "N", out var _) ? previousReference : null;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
