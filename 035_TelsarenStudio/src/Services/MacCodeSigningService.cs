using System.Xml.Linq;

namespace Telsaren.Studio.Services;

/// <summary>The macOS app bundle facts the signing and personalising steps share.</summary>
internal static class MacCodeSigningService
{
    /// <summary>
    /// Contents/MacOS/{CFBundleExecutable} of an .app bundle, from its XML Info.plist; null when
    /// the plist, the key or the file is missing.
    /// </summary>
    internal static string? ResolveMainExecutablePath(string bundlePath)
    {
        var plistPath = Path.Combine(bundlePath, "Contents", "Info.plist");
        if (!File.Exists(plistPath)) return null;
        XElement? dict;
        try
        {
            dict = XDocument.Load(plistPath).Root?.Element("dict");
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
        var key = dict?.Elements("key").FirstOrDefault(element => element.Value == "CFBundleExecutable");
        var name = (key?.ElementsAfterSelf().FirstOrDefault() is { Name.LocalName: "string" } value) ? value.Value.Trim() : null;
        if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('\\')) return null;
        var executable = Path.Combine(bundlePath, "Contents", "MacOS", name);
        return File.Exists(executable) ? executable : null;
    }
}
