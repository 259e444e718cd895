/*
 * Packs a staged Web Host directory into one executable in two steps with the .NET HostModel
 * library. First an apphost is written from the staged template to executablePath, bound to the
 * Web Host assembly, and the template is removed; then every remaining staged file is bundled into
 * a fresh temporary directory. Once the output passes a bundle check, the staging directory is
 * emptied and the bundle is moved to executablePath. The runtime identifier selects the OS, the
 * architecture and whether content is compressed.
 */
using Microsoft.NET.HostModel.AppHost;
using Microsoft.NET.HostModel.Bundle;
using System.Runtime.InteropServices;

namespace Telsaren.Studio.Services;

/// <summary>
/// Turns a staged Web Host directory into a single-file .NET bundle executable
/// for the target runtime identifier.
/// </summary>
internal static class WebSingleFileBundler
{
    /// <summary>
    /// The base name is passed to the Bundler and the file name to the host writer.
    /// </summary>
    private const string AppAssemblyBaseName = "Telsaren.Host.Web";
    private const string AppAssemblyName = "Telsaren.Host.Web.dll";

    public static void Bundle(
        string stagingDirectory,
        string executablePath,
        string rid)
    {
        // All three arguments are checked before anything touches the disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(rid);

        var template = Path.Combine(stagingDirectory, "Telsaren.Host.Web.bundlehost");
        var appAssembly = Path.Combine(stagingDirectory, AppAssemblyName);
        // Both inputs are verified before any output is written, so a failure here leaves the
        // staging directory unchanged.
        if (!File.Exists(template))
            throw new InvalidOperationException(
                $"The bundled Web Host for '{rid}' is missing its single-file template.");
        if (!File.Exists(appAssembly))
            throw new InvalidOperationException(
                "The Web Host application assembly is missing.");

        var (osPlatform, architecture) = ResolveTarget(rid);

        // The Mac code-signing flag is set only for OSX targets.
        HostWriter.CreateAppHost(
            template,
            executablePath,
            AppAssemblyName,
            false,
            appAssembly,
            osPlatform == OSPlatform.OSX,
            false,
            null);
        // Deleting the template before enumeration keeps it out of the bundle.
        File.Delete(template);

        // A GUID-named directory keeps concurrent builds from sharing output.
        var outputDirectory = Path.Combine(
            Path.GetTempPath(),
            $"telsaren_web_bundle_{Guid.NewGuid():N}");
        Directory.CreateDirectory(outputDirectory);
        try
        {
            // Sorting by relative path with ordinal comparison keeps the file order identical for
            // identical inputs.
            var files = Directory
                .GetFiles(stagingDirectory, "*", SearchOption.AllDirectories)
                .OrderBy(path => Path.GetRelativePath(stagingDirectory, path),
                         StringComparer.Ordinal)
                .Select(path => new FileSpec(
                    path,
                    Path.GetRelativePath(stagingDirectory, path)))
                .ToArray();

            // The flags bundle all content, compress unless ShouldCompressBundle says otherwise,
            // and target framework version 10.0.
            var generatedBundle = new Bundler(
                Path.GetFileName(executablePath),
                outputDirectory,
                BundleOptions.BundleAllContent
                    | (ShouldCompressBundle(rid)
                        ? BundleOptions.EnableCompression
                        : BundleOptions.None),
                osPlatform,
                architecture,
                new Version(10, 0),
                false,
                AppAssemblyBaseName,
                osPlatform == OSPlatform.OSX).GenerateBundle(files);

            // The header is checked before the staged files are discarded, so a bad result leaves
            // the staging directory intact.
            if (!Bundler.IsBundle(generatedBundle, out _))
                throw new InvalidDataException(
                    "The generated Web executable is not a valid .NET bundle.");

            // The staging directory is emptied but kept.
            ResetDirectory(stagingDirectory);
            File.Move(generatedBundle, executablePath);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception from the try block
            // or fail a finished build.
            try { Directory.Delete(outputDirectory, recursive: true); }
            catch { }
        }
    }

    /// <summary>
    /// Only "osx-arm64" is left uncompressed; "osx-x64" is compressed.
    /// </summary>
    internal static bool ShouldCompressBundle(string rid) =>
        rid is not "osx-arm64";

    internal static (OSPlatform Operating, Architecture Architecture) ResolveTarget(string rid)
    {
        // The prefix decides the OS and the suffix the architecture: "linux-arm64" gives Linux and
        // Arm64, while "win-x86" passes the first switch and throws in the second.
        var operating = rid switch
        {
            var value when value.StartsWith("win-", StringComparison.Ordinal) => OSPlatform.Windows,
            var value when value.StartsWith("osx-", StringComparison.Ordinal) => OSPlatform.OSX,
            var value when value.StartsWith("linux-", StringComparison.Ordinal) => OSPlatform.Linux,
            _ => throw new ArgumentException($"Unsupported Web runtime identifier '{rid}'.", nameof(rid))
        };

        var architecture = rid switch
        {
            _ when rid.EndsWith("-x64", StringComparison.Ordinal) => Architecture.X64,
            _ when rid.EndsWith("-arm64", StringComparison.Ordinal) => Architecture.Arm64,
            _ => throw new ArgumentException($"Unsupported Web runtime identifier '{rid}'.", nameof(rid))
        };

        return (operating, architecture);
    }

    private static void ResetDirectory(string path)
    {
        // Removes the contents but leaves the directory itself in place.
        foreach (var file in Directory.GetFiles(path))
            File.Delete(file);
        foreach (var directory in Directory.GetDirectories(path))
            Directory.Delete(directory, recursive: true);
    }
}
