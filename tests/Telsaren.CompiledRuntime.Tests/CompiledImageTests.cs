/*
 * Tests that a compiled image survives serialization and that CompiledImage.Read refuses a
 * tampered or mismatched one. Build wraps the bytes of the runtime's own assembly with one source
 * mapping, so no compiler run is needed. Rewrite copies the serialized zip archive entry by entry
 * and alters one named entry to produce the bad inputs.
 */
using System.IO.Compression;
using Telsaren.CompiledRuntime;
using Telsaren.Compiler;

namespace Telsaren.CompiledRuntime.Tests;

public sealed class CompiledImageTests
{
    private static CompiledImage Build(CompiledInstrumentation instrumentation = CompiledInstrumentation.None) =>
        CompiledImage.Create("test-compiler", "test-references", "input", "entry",
            File.ReadAllBytes(typeof(CompiledImage).Assembly.Location),
            [new CompiledImageSource("n1", "main.tls", 3, 5, "generated.cs")],
            CompiledLibraryRequirements.Empty, instrumentation);

    [Fact]
    public void SerializedImageReadsBackWithItsManifestAndSources()
    {
        var image = Build(CompiledInstrumentation.Debug);

        var read = CompiledImage.Read(image.Serialize());

        Assert.Equal(CompiledImage.RuntimeAbi, read.Manifest.RuntimeAbi);
        Assert.Equal(CompiledImage.SchemaVersion, read.Manifest.Schema);
        Assert.Equal("entry", read.Manifest.EntryId);
        Assert.Equal("Telsaren.CompiledRuntime", read.Manifest.AssemblyName);
        Assert.Equal(CompiledInstrumentation.Debug, read.Manifest.Instrumentation);
        Assert.Equal(image.Manifest.Components, read.Manifest.Components);
        Assert.Equal(image.Sources, read.Sources);
    }

    [Fact]
    public void ChangedAssemblyBytesAreRefused()
    {
        // Flipping every bit of the assembly's last byte leaves the zip readable but no longer
        // matches the recorded digest.
        byte[] bytes = Rewrite(Build().Serialize(), CompiledImage.AssemblyComponent, data => data[^1] ^= 0xFF);

        var error = Assert.Throws<InvalidDataException>(() => CompiledImage.Read(bytes));
        Assert.Contains("digest", error.Message);
    }

    [Fact]
    public void ImageOfAnotherRuntimeAbiIsRefused()
    {
        // The manifest is edited as text, so only its runtime ABI string changes.
        byte[] bytes = Rewrite(Build().Serialize(), CompiledImage.ManifestEntry,
            data => System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(data).Replace(CompiledImage.RuntimeAbi, "telsaren-compiled-other")));

        var error = Assert.Throws<InvalidDataException>(() => CompiledImage.Read(bytes));
        Assert.Contains("runtime ABI", error.Message);
    }

    [Fact]
    public void OnlyAnUninstrumentedImageCanBePackaged()
    {
        // An image without instrumentation passes packaging validation, and a Profile one throws.
        Build().ValidateForPackaging();

        Assert.Throws<InvalidDataException>(() => Build(CompiledInstrumentation.Profile).ValidateForPackaging());
    }

    /// <summary>
    /// Adapts an in-place change to the Func overload by returning the same array.
    /// </summary>
    private static byte[] Rewrite(byte[] image, string entryName, Action<byte[]> change) =>
        Rewrite(image, entryName, data => { change(data); return data; });

    private static byte[] Rewrite(byte[] image, string entryName, Func<byte[], byte[]> change)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after target is disposed; disposing target writes the
        // archive's central directory, so ToArray has to come after the using block.
        using (var source = new ZipArchive(new MemoryStream(image), ZipArchiveMode.Read))
        using (var target = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in source.Entries)
            {
                using var data = new MemoryStream();
                using (var stream = entry.Open()) stream.CopyTo(data);
                byte[] bytes = entry.FullName == entryName ? change(data.ToArray()) : data.ToArray();
                using var written = target.CreateEntry(entry.FullName).Open();
                written.Write(bytes);
            }
        }
        return output.ToArray();
    }
}
