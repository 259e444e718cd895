/*
 * Picks one platform bridge at construction and hands it the absolute path of each existing file.
 * Tracking that is switched off, or a platform without a bridge, leaves the bridge null, and every
 * registration then returns false. On Linux the bridge edits the XBEL bookmark file directly; on
 * Windows it calls the shell function.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Telsaren.Host.Desktop;

/// <summary>
/// Adds the documents the app opens to the platform's recent-documents list: the freedesktop
/// recently-used.xbel on Linux, the shell's list on Windows. Nothing is added when tracking is off
/// or the platform has no list here.
/// </summary>
internal sealed class DesktopRecentDocumentService
{
    /// <summary>
    /// Stays null when tracking is off or on any platform other than Linux and Windows.
    /// </summary>
    private readonly IRecentDocumentPlatformBridge? _bridge;

    internal DesktopRecentDocumentService(bool trackRecentDocuments)
    {
        if (!trackRecentDocuments) return;
        if (OperatingSystem.IsLinux()) _bridge = new LinuxRecentDocumentBridge();
        else if (OperatingSystem.IsWindows()) _bridge = new WindowsRecentDocumentBridge();
    }

    internal void RegisterDocuments(IEnumerable<string> paths)
    {
        // Results are ignored, so a path that fails does not stop the remaining paths.
        foreach (var path in paths) TryRegisterDocument(path);
    }

    /// <summary>False when tracking is off, the file does not exist or the platform refused it.</summary>
    internal bool TryRegisterDocument(string path)
    {
        if (_bridge is null || string.IsNullOrWhiteSpace(path)) return false;
        // GetFullPath resolves a relative path against the current directory. The bridges
        // therefore always get an absolute path, which the Linux bridge needs to build a file URI.
        var fullPath = Path.GetFullPath(path);
        return File.Exists(fullPath) && _bridge.TryRegisterDocument(fullPath);
    }

    private sealed class LinuxRecentDocumentBridge : IRecentDocumentPlatformBridge
    {
        private static readonly XNamespace Bookmark = "http://www.freedesktop.org/standards/desktop-bookmarks";

        public bool TryRegisterDocument(string filePath)
        {
            // XDG_DATA_HOME takes precedence; when it is unset or empty, the list lives under
            // ~/.local/share as the XDG base-directory rules give.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            var listPath = Path.Combine(dataHome, "recently-used.xbel");
            try
            {
                // A fresh list gets an xbel root declaring the bookmark namespace prefix. The
                // bookmark elements themselves are unqualified.
                var document = File.Exists(listPath)
                    ? XDocument.Load(listPath)
                    : new XDocument(new XElement("xbel", new XAttribute("version", "1.0"),
                        new XAttribute(XNamespace.Xmlns + "bookmark", Bookmark)));
                var href = new Uri(filePath).AbsoluteUri;
                // ISO 8601 UTC with a trailing Z, e.g. 2000-01-31T08:05:00Z.
                var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                var entry = document.Root!.Elements("bookmark").FirstOrDefault(e => (string?)e.Attribute("href") == href);
                if (entry is null)
                {
                    document.Root.Add(new XElement("bookmark",
                        new XAttribute("href", href), new XAttribute("added", now),
                        new XAttribute("modified", now), new XAttribute("visited", now)));
                }
                else
                {
                    // An existing entry keeps its original "added" time; only "modified" and
                    // "visited" move forward.
                    entry.SetAttributeValue("modified", now);
                    entry.SetAttributeValue("visited", now);
                }
                // On a fresh profile the data folder may not exist yet, so it is created before
                // saving.
                Directory.CreateDirectory(dataHome);
                document.Save(listPath);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                // A malformed list or an unwritable folder reports false instead of throwing into
                // the caller.
                return false;
            }
        }
    }

    private sealed class WindowsRecentDocumentBridge : IRecentDocumentPlatformBridge
    {
        /// <summary>
        /// SHARD_PATHW tells SHAddToRecentDocs that the argument is a null-terminated
        /// wide-character path, which matches the Unicode marshalling below.
        /// </summary>
        private const uint ShardPathW = 0x00000003;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHAddToRecentDocs(uint flags, string path);

        public bool TryRegisterDocument(string filePath)
        {
            SHAddToRecentDocs(ShardPathW, filePath);
            // SHAddToRecentDocs returns nothing, so success is reported unconditionally.
            return true;
        }
    }
}
