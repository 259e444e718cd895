using Telsaren.Studio.Models;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.Studio.Services;

/// <summary>
/// The app's bytecode (app.objoc) for a mobile bundle, serialised in memory, as the desktop publish
/// writes it to a file: the app's name and version from its build settings, and the bundle
/// identifier and locales it ships with.
/// </summary>
internal static class MobileBytecodeImage
{
    internal static byte[] Snapshot(TelsarenFunction function, BuildSettings? settings, ProjectMetadata? metadata, string bundleIdentifier)
    {
        settings ??= new BuildSettings();
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            BytecodeSerializer.Serialize(writer, function, settings.AppName, settings.MajorVersion, settings.MinorVersion,
                settings.PatchVersion, false, bundleIdentifier, metadata?.SupportedLocales);
        }
        return stream.ToArray();
    }
}
