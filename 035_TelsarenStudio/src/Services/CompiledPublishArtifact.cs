/*
 * Holds a compiled payload assembly together with the library requirements, runtime ABI string and
 * image schema number it was built with. The bytes are copied into an immutable array when the
 * object is built. GetAssembly hands out a new array on each call, so changing the input or the
 * returned array never changes what is stored.
 */
namespace Telsaren.Studio.Services;

using System.Collections.Immutable;
using System.Linq;
using Telsaren.Compiler;

internal sealed class CompiledPublishArtifact
{
    internal const string AssemblyName = "Telsaren.ApplicationPayload";
    internal const string AssemblyFileName = "Telsaren.ApplicationPayload.dll";
    internal const string HostTemplateName = "Telsaren.Host.CLI.bundlehost";

    private readonly ImmutableArray<byte> _assembly;

    public CompiledPublishArtifact(
        byte[] payloadAssembly, CompiledLibraryRequirements requirements,
        string runtimeAbi, int imageSchema)
    {
        _assembly = ImmutableArray.CreateRange(payloadAssembly);
        Requirements = requirements;
        RuntimeAbi = runtimeAbi;
        ImageSchema = imageSchema;
    }

    internal CompiledLibraryRequirements Requirements { get; }
    internal string RuntimeAbi { get; }
    internal int ImageSchema { get; }

    internal byte[] GetAssembly() => _assembly.ToArray();
}
