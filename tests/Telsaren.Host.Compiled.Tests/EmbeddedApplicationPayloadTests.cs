/*
 * Checks EmbeddedApplicationPayload.Open against zip payloads built in memory, each holding its
 * files plus a JSON manifest that maps every path to a SHA-256 digest. Open is expected to extract
 * everything under a root that Dispose deletes. It must throw InvalidDataException for a changed
 * file, a path leaving the root, or an entry the manifest lacks.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.Host.Compiled;

namespace Telsaren.Host.Compiled.Tests;

public sealed class EmbeddedApplicationPayloadTests
{
    [Fact]
    public void PayloadFilesAreExtractedUnderAPrivateRootThatDisposeRemoves()
    {
        string root;
        using (var payload = EmbeddedApplicationPayload.Open(Payload(("Resources/Strings/en.json", "{}"), ("app.runtime.json", "{ }"))))
        {
            root = payload.Root;
            Assert.Equal("{}", File.ReadAllText(Path.Combine(root, "Resources", "Strings", "en.json")));
            Assert.Equal("{ }", File.ReadAllText(Path.Combine(root, "app.runtime.json")));
        }

        // Root was captured inside the using block because the directory must be gone once Dispose
        // has run.
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void AFileThatDiffersFromItsDigestIsRefused()
    {
        var payload = Payload(("data.txt", "original"));
        // Replace copies the manifest unchanged, so its digest for data.txt still describes
        // "original".
        var tampered = Replace(payload, "data.txt", "tampered");

        var error = Assert.Throws<InvalidDataException>(() => EmbeddedApplicationPayload.Open(tampered));
        Assert.Contains("digest", error.Message);
    }

    [Fact]
    public void APathLeavingThePayloadRootIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => EmbeddedApplicationPayload.Open(Payload(("../escape.txt", "x"))));
    }

    [Fact]
    public void AFileMissingFromTheInventoryIsRefused()
    {
        var payload = Payload(("listed.txt", "a"));
        // The manifest is left untouched, so unlisted.txt has no inventory line at all.
        var extended = Replace(payload, "unlisted.txt", "b");

        Assert.Throws<InvalidDataException>(() => EmbeddedApplicationPayload.Open(extended));
    }

    private static MemoryStream Payload(params (string Path, string Text)[] files)
    {
        var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            var inventory = new Dictionary<string, string>();
            foreach (var (path, text) in files)
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                // Lowercase hex SHA-256 of the exact UTF-8 bytes written, so any change to the
                // text changes the digest.
                inventory[path] = Convert.ToHexStringLower(SHA256.HashData(data));
                using var stream = archive.CreateEntry(path).Open();
                stream.Write(data);
            }
            using var manifest = archive.CreateEntry(EmbeddedApplicationPayload.ManifestName).Open();
            JsonSerializer.Serialize(manifest, inventory);
        }
        // leaveOpen keeps output usable after the archive writes its central directory on dispose;
        // rewinding lets Open read from the start.
        output.Position = 0;
        return output;
    }

    /// <summary>Writes the entry's text, adding the entry when the payload lacks it.</summary>
    private static MemoryStream Replace(MemoryStream payload, string path, string text)
    {
        var output = new MemoryStream();
        // Opened without leaveOpen, so disposing the source archive also closes the payload stream
        // passed in.
        using (var source = new ZipArchive(payload, ZipArchiveMode.Read))
        using (var target = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in source.Entries.Where(entry => entry.FullName != path))
            {
                using var from = entry.Open();
                using var to = target.CreateEntry(entry.FullName).Open();
                from.CopyTo(to);
            }
            using var written = target.CreateEntry(path).Open();
            written.Write(Encoding.UTF8.GetBytes(text));
        }
        output.Position = 0;
        return output;
    }
}
