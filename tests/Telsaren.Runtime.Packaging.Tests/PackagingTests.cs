/*
 * Packs a small package from one data file with PackagePacker and reads it back with
 * PackageArchiveReader, checking its identity, hash, payload content and that identical input
 * packs to identical bytes. Other tests damage the archive bytes in different ways and expect
 * TryRead to fail with a single diagnostic of a given code, or expect Pack or a staging Resolve to
 * throw PluginContractException. The staging test follows an extracted package through a lease and
 * a cache sweep. Each test instance gets its own temporary directory, which Dispose removes.
 */
using System.IO.Compression;
using System.Text;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;

namespace Telsaren.Runtime.Packaging.Tests;

public sealed class PackagingTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-pack-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Builds a pack input whose manifest, API and runtime descriptor share one id and version. The
    /// runtime descriptor's hash is computed from the API's canonical JSON so the two match. The
    /// source file is rewritten with the same text on each call, so repeated calls give equal
    /// inputs.
    /// </summary>
    private PackagePackInput Input(string payloadPath = "data/notes.txt", string role = PayloadRoles.Data)
    {
        var source = Path.Combine(_directory, "notes.txt");
        File.WriteAllText(source, "chart notes");
        var id = PackageId.Parse("com.example.charts");
        var version = SemanticVersion.Parse("1.0.0");
        var api = new ApiMetadata { PackageId = id, Version = version, Namespace = "Example.Charts" };
        return new PackagePackInput
        {
            Manifest = new PackageManifest { PackageId = id, Version = version, Name = "Charts", Namespace = "Example.Charts" },
            Api = api,
            Runtime = new RuntimeDescriptor { PackageId = id, Version = version, ApiSha256 = Hashing.Sha256Hex(api.ToCanonicalJson()) },
            Payload = [new PackagePayloadSource(payloadPath, role, source)],
        };
    }

    [Fact]
    public void PackedPackageIsReadBackWithItsIdentityAndPayload()
    {
        var packed = PackagePacker.Pack(Input());

        var archive = PackageArchiveReader.Read(packed.Bytes);

        Assert.Equal("com.example.charts@1.0.0", archive.Identity);
        Assert.Equal(packed.ArchiveSha256, archive.ArchiveSha256);
        Assert.Equal("chart notes", Encoding.UTF8.GetString(archive.ReadPayloadBytes("data/notes.txt")));
        // Packing the same input a second time must give byte-identical output.
        Assert.Equal(packed.Bytes, PackagePacker.Pack(Input()).Bytes);
    }

    [Fact]
    public void TamperedPayloadIsRefusedWithOBP6008()
    {
        var bytes = PackagePacker.Pack(Input()).Bytes;
        var stream = new MemoryStream();
        stream.Write(bytes);
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, leaveOpen: true))
        {
            // The replacement text has the same length and differs only in letter case, so the
            // reader must notice changed content, not just a changed size.
            var entry = zip.GetEntry("data/notes.txt")!;
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("data/notes.txt").Open());
            writer.Write("chart NOTES");
        }

        Assert.False(PackageArchiveReader.TryRead(stream.ToArray(), out var archive, out var diagnostics));
        Assert.Null(archive);
        Assert.Equal("OBP6008", Assert.Single(diagnostics).Code);
    }

    [Fact]
    public void PayloadWhoseCompressedDataIsCorruptIsRefusedWithOBP6001()
    {
        var bytes = PackagePacker.Pack(Input()).Bytes;
        var name = Encoding.UTF8.GetBytes("data/notes.txt");
        int header = 0;
        // Scans for the payload entry's ZIP local file header: the signature bytes 50 4B 03 04,
        // followed by the entry's file name, which starts at offset 30 of that header.
        while (!(bytes[header] == 0x50 && bytes[header + 1] == 0x4B && bytes[header + 2] == 3 && bytes[header + 3] == 4
                 && bytes.AsSpan(header + 30, name.Length).SequenceEqual(name)))
            header++;
        // Offset 28 of the header holds the extra field's length, so header + 30 + name length +
        // extra length is the first byte of the entry's compressed data. Overwriting it breaks the
        // compressed stream while the rest of the archive, including its central directory, is
        // left as it was.
        bytes[header + 30 + name.Length + BitConverter.ToUInt16(bytes, header + 28)] = 0xFF;

        Assert.False(PackageArchiveReader.TryRead(bytes, out var archive, out var diagnostics));
        Assert.Null(archive);
        Assert.Equal("OBP6001", Assert.Single(diagnostics).Code);
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 1, 2, 3, 4 })]
    public void EmptyOrNonZipArchiveIsRefusedWithOBP6001(byte[] bytes)
    {
        // An empty array and four bytes without a ZIP signature are both refused with the same
        // code as a corrupt entry.
        Assert.False(PackageArchiveReader.TryRead(bytes, out _, out var diagnostics));
        Assert.Equal("OBP6001", Assert.Single(diagnostics).Code);
    }

    [Fact]
    public void PackRefusesManagedPayloadOutsideItsRuntimeDirectory()
    {
        var exception = Assert.Throws<PluginContractException>(() =>
            PackagePacker.Pack(Input("lib/Charts.dll", PayloadRoles.Managed)));

        Assert.Equal("OBP6013", Assert.Single(exception.Diagnostics).Code);
    }

    [Fact]
    public void StagedPackageIsExtractedOnceAndSweptWhenNoLongerLeased()
    {
        var packed = PackagePacker.Pack(Input());
        var cache = new PackageExtractionCache(Path.Combine(_directory, "cache"));
        string stagedFile;
        using (var transaction = PackageStaging.Begin(cache))
        {
            transaction.AddArchive(packed.Bytes);
            using var import = transaction.Resolve(PackageId.Parse("com.example.charts"), SemanticVersion.Parse("1.0.0"));

            var lease = import.LeaseFor("com.example.charts");
            Assert.NotNull(lease);
            stagedFile = Path.Combine(lease.DirectoryPath, "data", "notes.txt");
            Assert.Equal("chart notes", File.ReadAllText(stagedFile));
            // While the import still holds its lease, a sweep removes nothing.
            Assert.Empty(cache.SweepUnleased());
        }

        // Both using scopes have ended here, the import's before the transaction's, so the
        // extraction is unleased and the sweep deletes it along with its files.
        Assert.NotEmpty(cache.SweepUnleased());
        Assert.False(File.Exists(stagedFile));
    }

    [Fact]
    public void ResolvingARootThatWasNotStagedIsRefused()
    {
        var cache = new PackageExtractionCache(Path.Combine(_directory, "cache"));
        using var transaction = PackageStaging.Begin(cache);
        transaction.AddArchive(PackagePacker.Pack(Input()).Bytes);

        var exception = Assert.Throws<PluginContractException>(() =>
            transaction.Resolve(PackageId.Parse("com.example.other"), SemanticVersion.Parse("1.0.0")));

        Assert.StartsWith("OBP7", Assert.Single(exception.Diagnostics).Code);
    }
}
