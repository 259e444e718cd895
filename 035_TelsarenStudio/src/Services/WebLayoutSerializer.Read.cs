/*
 * Parses web page and web container layout XML into a WebPageLayoutDocument, rejecting anything
 * the format does not allow. The root element name, its attributes and the version are checked
 * first, and then the root's navigation, width and extra-wide settings are read. A single
 * ReadContext is carried through the Controls, Timers and AudioPlayers readers so that IDs and
 * names are checked for duplicates across the whole document. After the sections are read, the
 * page-wide validators run, and any ArgumentException they throw becomes a
 * WebLayoutFormatException naming the page.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Services;

/// <summary>
/// The reading half of the web layout format: the page or container element Serialize writes,
/// its Controls, Timers and AudioPlayers sections, checked as the writer checks them. Every fault
/// is a <see cref="WebLayoutFormatException"/> naming the page.
/// </summary>
public static partial class WebLayoutSerializer
{
    private const string AudioPlayerElement = "AudioPlayer";
    /// <summary>
    /// These are the only attributes an AudioPlayer element may carry; any other attribute name is
    /// rejected.
    /// </summary>
    private static readonly string[] AudioPlayerAttributes = ["id", "name", "volume", "loop", "resourceName"];

    public static WebPageLayoutDocument Deserialize(string xml, string? pageName = null)
    {
        string page = pageName ?? "";
        XElement root;
        try
        {
            // A null string is parsed as empty text, which fails as invalid XML like any other
            // malformed input.
            root = XElement.Parse(xml ?? "");
        }
        catch (XmlException exception)
        {
            throw new WebLayoutFormatException(Fail("the layout is not valid XML: " + exception.Message, page));
        }

        var document = new WebPageLayoutDocument();
        // The root element name is compared without regard to case, and a WebContainer root marks
        // the document as a container.
        if (root.Name.LocalName.Equals("WebContainer", StringComparison.OrdinalIgnoreCase))
            document.IsContainer = true;
        else if (!root.Name.LocalName.Equals(WebPageLayoutDocument.CanonicalRootElementName, StringComparison.OrdinalIgnoreCase))
            throw new WebLayoutFormatException(Fail($"root element <{root.Name.LocalName}> must be <{WebPageLayoutDocument.CanonicalRootElementName}> or <WebContainer>", page));
        RejectUnknownAttributes(root, RootAttributes, page);

        string version = root.Attribute("version")?.Value ?? "";
        // The newest accepted version comes from the document model's constants, and containers
        // and pages use different constants.
        int newest = int.Parse(document.IsContainer ? WebPageLayoutDocument.ContainerNavigationItemPlacementVersion : WebPageLayoutDocument.NavigationItemPlacementVersion, CultureInfo.InvariantCulture);
        int oldest = document.IsContainer ? 2 : 1;
        // NumberStyles.None rejects signs and spaces, so " 2" and "+2" fail. A container must be
        // at least version 2, so a container declaring version "1" is rejected.
        if (!int.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out int versionNumber) || versionNumber < oldest || versionNumber > newest)
            throw new WebLayoutFormatException(Fail($"unsupported layout version '{version}'", page));
        document.Version = version;
        var context = new ReadContext(pageName, version);

        // A title attribute is an error on a container, even when its value is empty.
        if (document.IsContainer && root.Attribute("title") is not null)
            throw new WebLayoutFormatException(Fail("<WebContainer> cannot have a title", page));
        document.Title = root.Attribute("title")?.Value ?? "";
        document.NavigationBarSourceId = root.Attribute("navigationBar")?.Value ?? "";
        // A present currentNavigationItem must parse as a GUID other than the all-zero one; an
        // absent attribute leaves the default.
        if (root.Attribute("currentNavigationItem")?.Value is { } current)
            document.CurrentNavigationItemId = Guid.TryParse(current, out Guid currentId) && currentId != Guid.Empty
                ? currentId
                : throw new WebLayoutFormatException(Fail($"invalid currentNavigationItem '{current}'", page));
        if (root.Attribute("navigationPlacement")?.Value is { } placement)
            document.NavigationPlacement = Enum.TryParse(placement, false, out WebNavigationPlacement parsedPlacement) && Enum.IsDefined(parsedPlacement)
                ? parsedPlacement
                : throw new WebLayoutFormatException(Fail($"invalid navigationPlacement '{placement}'", page));
        // The sidebar width defaults to 240 when absent. NumberStyles.Integer allows a sign, so
        // negative values are read as they are.
        document.NavigationSidebarWidth = ReadRootInteger(root, "navigationSidebarWidth", 240, page);
        document.PageWidth = WebPageWidth.FullWidth;
        if (root.Attribute("pageWidth")?.Value is { } width)
            document.PageWidth = Enum.TryParse(width, false, out WebPageWidth parsedWidth) && Enum.IsDefined(parsedWidth)
                ? parsedWidth
                : throw new WebLayoutFormatException(Fail($"invalid pageWidth '{width}'", page));
        document.ExtraWideEnabled = ReadRootBoolean(root, "extraWideEnabled", page);
        document.ExtraWideCustomised = ReadRootBoolean(root, "extraWideCustomised", page);
        // The extra-wide threshold defaults to 1440 when absent.
        document.ExtraWideThreshold = ReadRootInteger(root, "extraWideThreshold", 1440, page);

        // Each section may appear once, in any order. Unknown elements and repeats fall through to
        // the error below.
        bool sawControls = false, sawTimers = false, sawAudioPlayers = false;
        foreach (XElement section in root.Elements())
        {
            string name = section.Name.LocalName;
            if (name.Equals(ControlsElement, StringComparison.OrdinalIgnoreCase) && !sawControls)
            {
                sawControls = true;
                // The section elements take no attributes of their own.
                RejectUnknownAttributes(section, [], page);
                foreach (XElement child in section.Elements())
                {
                    RequireElementName(child, ControlElement, page);
                    document.Controls.Add(ReadControl(child, 1, context));
                }
            }
            else if (name.Equals(TimersElement, StringComparison.OrdinalIgnoreCase) && !sawTimers)
            {
                sawTimers = true;
                RejectUnknownAttributes(section, [], page);
                foreach (XElement child in section.Elements())
                {
                    RequireElementName(child, TimerElement, page);
                    document.Components.Add(ReadTimer(child, context));
                }
            }
            else if (name.Equals(AudioPlayersElement, StringComparison.OrdinalIgnoreCase) && !sawAudioPlayers)
            {
                sawAudioPlayers = true;
                RejectUnknownAttributes(section, [], page);
                foreach (XElement child in section.Elements())
                {
                    RequireElementName(child, AudioPlayerElement, page);
                    document.Components.Add(ReadAudioPlayer(child, context));
                }
            }
            else
            {
                throw new WebLayoutFormatException(Fail($"unexpected or repeated element <{name}> inside <{root.Name.LocalName}>", page));
            }
        }
        // Only Controls is required; Timers and AudioPlayers may be absent.
        if (!sawControls)
            throw new WebLayoutFormatException(Fail("<" + ControlsElement + "> section is missing", page));

        // The page-wide rules the writer enforces hold for what is read, reported as format faults.
        try
        {
            // These checks run only after every section has been read, because they examine the
            // completed document.
            ValidateNavigationAssignment(document);
            ValidateControlReferences(document, page);
            ValidateNavigationPage(document);
            ValidateExtraWide(document);
        }
        catch (ArgumentException exception)
        {
            throw new WebLayoutFormatException(Fail(exception.Message, page));
        }
        return document;
    }

    /// <summary>
    /// Reads one audio player, registering its ID and name in the sets the context carries for the
    /// whole document.
    /// </summary>
    private static WebComponentModel ReadAudioPlayer(XElement element, ReadContext context)
    {
        string page = context.PageName ?? "";
        RejectUnknownAttributes(element, AudioPlayerAttributes, page);
        string? idText = element.Attribute("id")?.Value;
        // The ID must be a GUID other than the all-zero one; whitespace, bad text and Guid.Empty
        // all fail with the same message.
        if (string.IsNullOrWhiteSpace(idText) || !Guid.TryParse(idText, out Guid id) || id == Guid.Empty)
            throw new WebLayoutFormatException(Fail("<AudioPlayer> requires a non-empty GUID 'id' attribute", page));
        if (!context.ControlIds.Add(id))
            throw new WebLayoutFormatException(Fail($"duplicate control ID '{id:D}'", page));
        string name = element.Attribute("name")?.Value ?? "";
        if (!TelsarenIdentifierNameRules.IsValid(name))
            throw new WebLayoutFormatException(Fail($"audio player name '{name}' is not a valid Telsaren identifier", page));
        if (!context.ControlNames.Add(name))
            throw new WebLayoutFormatException(Fail($"duplicate control name '{name}' (names are case-insensitive)", page));

        var player = new WebComponentModel { Id = id, Name = name, Type = "AudioPlayer", ResourceName = element.Attribute("resourceName")?.Value ?? "" };
        if (element.Attribute("volume")?.Value is { } volumeText)
            player.Volume = double.TryParse(volumeText, NumberStyles.Float, CultureInfo.InvariantCulture, out double volume) && volume is >= 0 and <= 1
                ? volume
                : throw new WebLayoutFormatException(Fail($"invalid volume '{volumeText}' on AudioPlayer '{name}'", page));
        // Despite its name, this helper reads any element. An absent loop attribute means false.
        player.Loop = ReadRootBoolean(element, "loop", page);
        return player;
    }

    private static int ReadRootInteger(XElement element, string attributeName, int defaultValue, string page)
    {
        string? text = element.Attribute(attributeName)?.Value;
        if (text is null) return defaultValue;
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : throw new WebLayoutFormatException(Fail($"invalid {attributeName} '{text}'", page));
    }

    private static bool ReadRootBoolean(XElement element, string attributeName, string page)
    {
        string? text = element.Attribute(attributeName)?.Value;
        if (text is null) return false;
        // bool.TryParse accepts "true" and "false" in any case; "1" and "yes" are rejected.
        return bool.TryParse(text, out bool value)
            ? value
            : throw new WebLayoutFormatException(Fail($"invalid {attributeName} '{text}'", page));
    }
}
