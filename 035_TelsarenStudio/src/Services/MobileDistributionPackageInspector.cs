using System.Xml.Linq;

namespace Telsaren.Studio.Services;

/// <summary>
/// Inspects an exported .app bundle before it is handed on: the bundle and its Info.plist exist,
/// the manifest names the expected bundle identifier, and the executable it names is in the bundle.
/// A binary Info.plist cannot be read here, so only its presence is checked.
/// </summary>
internal static class MobileDistributionPackageInspector
{
    internal sealed record InspectionResult(IReadOnlyList<string> Problems)
    {
        internal bool Passed => Problems.Count == 0;
    }

    internal static InspectionResult Inspect(string app, string identifier)
    {
        var problems = new List<string>();
        var plistPath = Path.Combine(app, "Info.plist");
        if (!Directory.Exists(app))
            problems.Add("The exported app bundle is missing.");
        else if (!File.Exists(plistPath))
            problems.Add("The exported app has no Info.plist.");
        else if (!IsBinaryPlist(plistPath))
        {
            XElement? dict;
            try
            {
                dict = XDocument.Load(plistPath, LoadOptions.None).Root?.Element("dict");
            }
            catch (System.Xml.XmlException)
            {
                dict = null;
            }
            if (dict is null)
                problems.Add("The exported app's Info.plist cannot be read.");
            else
            {
                string? Value(string key) => dict.Elements("key").FirstOrDefault(x => x.Value == key)?.ElementsAfterSelf().FirstOrDefault()?.Value;
                if (Value("CFBundleIdentifier") != identifier)
                    problems.Add($"The exported app's bundle identifier is not {identifier}.");
                if (Value("CFBundleExecutable") is not { Length: > 0 } executable || !File.Exists(Path.Combine(app, executable)))
                    problems.Add("The exported app's executable is missing.");
            }
        }
        return new InspectionResult(problems);
    }

    private static bool IsBinaryPlist(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[6];
        return stream.Read(header) == 6 && header.SequenceEqual("bplist"u8);
    }
}
