using System.Xml;
using System.Xml.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>What a copy from the toolbar editor put on the clipboard, and which source file it came from.</summary>
internal sealed record MenuToolbarClipboardContent(
    MenuToolbarClipboardKind Kind,
    string SourceFileId,
    ToolbarNode? ToolbarItem);

/// <summary>
/// The clipboard text of a copied toolbar item: the item in the toolbar layout's own XML, inside an
/// element that names the kind and the source file it was copied from.
/// </summary>
internal static class MenuToolbarClipboardTransfer
{
    private const string RootName = "TelsarenMenuToolbarClipboard";

    internal static string WriteToolbarItem(SourceFile source, ToolbarNode item) =>
        new XElement(RootName,
            new XAttribute("kind", nameof(MenuToolbarClipboardKind.ToolbarItem)),
            new XAttribute("source", source.Id),
            ToolbarSerializer.SerialiseItem(item)).ToString();

    /// <summary>False for any text that is not a copied toolbar item; the pasted item gets a new id.</summary>
    internal static bool TryRead(string? text, out MenuToolbarClipboardContent? content)
    {
        content = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        XElement root;
        try
        {
            root = XElement.Parse(text);
        }
        catch (XmlException)
        {
            return false;
        }
        if (root.Name.LocalName != RootName ||
            !Enum.TryParse<MenuToolbarClipboardKind>((string?)root.Attribute("kind"), out var kind) ||
            root.Elements().FirstOrDefault() is not { } element ||
            ToolbarSerializer.ParseItem(element) is not { } item)
        {
            return false;
        }
        content = new MenuToolbarClipboardContent(kind, (string?)root.Attribute("source") ?? "", item);
        return true;
    }
}
