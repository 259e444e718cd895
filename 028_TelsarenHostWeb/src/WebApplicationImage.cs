using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.Host.Web;

/// <summary>
/// The compiled application, read once from its bytecode file. Every VM the host makes (a browser
/// session or a request-service isolate) gets its own copy of the code and the app's metadata.
/// </summary>
public sealed class WebApplicationImage
{
    private readonly byte[] _bytecode;

    private WebApplicationImage(byte[] bytecode)
    {
        _bytecode = bytecode;
        // Reading once here rejects a broken file before the host starts listening.
        var image = Read();
        AppName = image.AppName;
        Major = image.Major;
        Minor = image.Minor;
        Patch = image.Patch;
        BundleIdentifier = image.BundleIdentifier;
        SupportedLocales = image.SupportedLocales;
    }

    public string AppName { get; }
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string BundleIdentifier { get; }
    public string[] SupportedLocales { get; }

    public static WebApplicationImage Load(string bytecodePath) => new(File.ReadAllBytes(bytecodePath));

    /// <summary>Sets the app's name, version, bundle identifier and locales on a new VM.</summary>
    public void ApplyMetadata(VM.VM vm)
    {
        vm.AppName = AppName;
        vm.AppMajorVersion = Major;
        vm.AppMinorVersion = Minor;
        vm.AppPatchVersion = Patch;
        vm.AppBundleIdentifier = BundleIdentifier;
        vm.AppSupportedLocaleIdentifiers = SupportedLocales;
    }

    /// <summary>A fresh copy of the top-level function for one VM, so no two VMs share code objects.</summary>
    public TelsarenFunction CreateIsolateFunction() => Read().Function;

    private (TelsarenFunction Function, string AppName, int Major, int Minor, int Patch, string BundleIdentifier, string[] SupportedLocales) Read()
    {
        using var reader = new BinaryReader(new MemoryStream(_bytecode, writable: false));
        return BytecodeSerializer.Deserialize(reader);
    }
}
