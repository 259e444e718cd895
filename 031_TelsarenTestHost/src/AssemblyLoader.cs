namespace Telsaren.TestHost;

using Telsaren.VM;
using Telsaren.VM.Serialisation;

/// <summary>Loads the test snapshot's bytecode image (written by BytecodeSerializer).</summary>
internal static class AssemblyLoader
{
    public static TelsarenFunction LoadAssembly(string path)
    {
        using BinaryReader reader = new(File.OpenRead(path));
        return BytecodeSerializer.Deserialize(reader).Function;
    }
}
