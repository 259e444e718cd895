/*
 * Validates navigation-bar sources and merges a referenced bar into web-page layouts. Read parses
 * a bar source and rejects anything other than a single bar with no page-level settings, selection
 * or components. CreateLayout writes starting XML in that single-bar shape.
 * ResolvePageDestinations links each navigation item to the class of its target page. Resolve
 * clones a page, reads its referenced bar through Read, gives the bar and its items Guids derived
 * from the page, and returns the clone with an optional sidebar frame.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Services;

public static class WebNavigationDefinition
{
    /// <summary>
    /// Used both as the control type a bar must have and as the member name the bar takes inside a
    /// page, which is why Resolve rejects pages that already own that name.
    /// </summary>
    public const string PagePropertyName = "NavigationBar";

    public static void ResolvePageDestinations(
        WebPageLayoutDocument document,
        IEnumerable<SourceFile> sources)
    {
        // Materialised once because the sources are scanned again for every item and also passed
        // to BuildSourceKeyMap.
        var available = sources.ToArray();
        var classByPage = TelsarenSolution.BuildSourceKeyMap(available);
        foreach (var item in document.ControlsPreOrder()
                                     .SelectMany(control => control.NavigationItemsPreOrder()))
        {
            // Reset first so that an item with an empty source id ends with a null class rather
            // than one set by an earlier call.
            item.TargetWebPageClass = null;
            if (item.TargetWebPageSourceId.Length == 0) continue;
            var page = available.Where(source =>
                source.Id.Equals(item.TargetWebPageSourceId,
                                 StringComparison.OrdinalIgnoreCase))
                                .ToArray();
            // Matching ignores case, so zero matches, two sources whose ids differ only in case,
            // or a single match that is not a WebPage all throw.
            if (page.Length != 1 || page[0].Kind != SourceKind.WebPage)
                throw new WebLayoutFormatException(
                    $"Navigation item '{item.Name}' references a missing WebPage destination. Choose a page or None in the Navigation Bar editor.");
            item.TargetWebPageClass = classByPage[page[0]];
        }
    }

    /// <summary>
    /// Owns behaviour the generic DTO contract deliberately does not validate:
    /// the fixed <c>NavigationBar</c> name, exactly one permanent bar, no
    /// selected/component/layout-owned bar attributes, item-name inheritance
    /// conflicts, and move locking. Malformed generic XML fails in
    /// <see cref="WebLayoutSerializer.Deserialize(string, string)"/>.
    /// </summary>
    public static WebPageLayoutDocument Read(SourceFile source)
    {
        // A null layout reaches the deserializer as an empty string.
        var document = WebLayoutSerializer.Deserialize(source.Layout ?? "", source.Name);
        // The raw root is parsed again so the check below can see page-level attributes that were
        // written at all, not only their deserialized values.
        var root = System.Xml.Linq.XElement.Parse(source.Layout);
        if (root.Attributes().Any(attribute => attribute.Name.LocalName is
                "navigationPlacement" or "navigationSidebarWidth" or "pageWidth" or
                "extraWideEnabled" or "extraWideThreshold" or "extraWideCustomised") ||
            document.ExtraWideCustomised || document.ExtraWideEnabled ||
            document.NavigationBarSourceId.Length != 0 ||
            document.Components.Count != 0 || document.Controls.Count != 1 ||
            document.Controls[0].Type != PagePropertyName ||
            document.Controls[0].Slots.Count != 0 ||
            document.Controls[0].SelectedNavigationItemId is not null)
            throw new WebLayoutFormatException(
                $"Navigation bar '{source.Name}' must contain exactly one bar and no page selection or components.");
        // Nested items are included; a name matching any NavigationBar catalog member other than
        // an event is rejected, while event names and unknown names pass.
        foreach (var item in document.Controls[0].NavigationItemsPreOrder())
            if (StdLibMetadata.WebCatalog.GetMember(PagePropertyName, item.Name) is { Kind: not Telsaren.Compiler.MemberDescriptorKind.Event })
                throw new WebLayoutFormatException(
                    $"Navigation item '{item.Name}' conflicts with an inherited NavigationBar member.");
        // The lock is set on the returned document, and Resolve keeps it on the control it clones
        // from here.
        document.Controls[0].IsLocked = true;
        return document;
    }

    public static string CreateLayout(string name)
    {
        var document = new WebPageLayoutDocument { Title = name };
        var bar = new WebControlModel
        {
            Type = PagePropertyName,
            Name = "MainNav",
            IsLocked = true
        };
        // Defaults are applied before Text so that the name is not replaced by a default value.
        bar.InitialiseDefaults();
        bar.SetProperty("Text", WebLayoutPropertyValue.FromRuntime(
            WebPropertyValue.String(name, 65536)));
        // The new bar spans row 0 at full width with fixed height at every breakpoint.
        foreach (var breakpoint in WebBreakpointInfo.All)
            bar.SetPlacement(new WebControlPlacement(
                breakpoint, 0, 0, WebBreakpointInfo.ColumnCount(breakpoint), 1,
                WebHeightMode.Fixed));
        document.Controls.Add(bar);
        // Returns XML with one control of the bar type, no components and no selection, the shape
        // Read checks for.
        return WebLayoutSerializer.Serialize(document);
    }

    /// <summary>
    /// Merges the already authored bar instance and frame into a disposable
    /// preview clone. The clone also switches to NavigationPlacement.None so the
    /// existing SDI shell does not wrap another sidebar/header layout around the
    /// preview's own bar and navigation content.
    /// Saved documents are never mutated.
    /// </summary>
    public static WebNavigationResolution Resolve(
        WebPageLayoutDocument authored,
        SourceFile page,
        IEnumerable<SourceFile> sources)
    {
        // Cloned before the early return, so callers always receive a document separate from the
        // authored one.
        var result = authored.DeepClone();
        if (authored.NavigationBarSourceId.Length == 0)
            return new WebNavigationResolution(result, null);
        var available = sources.ToArray();
        var barSource = available.Where(source =>
            source.Id.Equals(authored.NavigationBarSourceId,
                             StringComparison.OrdinalIgnoreCase))
                                 .ToArray();
        var navigationBar = barSource.Length == 1 ? barSource[0] : null;
        // Zero or several matches leave navigationBar null, and null?.Kind never equals
        // NavigationBar, so both cases throw here.
        if (navigationBar?.Kind != SourceKind.NavigationBar)
            throw new WebLayoutFormatException(
                $"Web page '{page.Name}' references a missing NavigationBar definition. Choose a bar in the page inspector.");
        if (authored.HasName(PagePropertyName))
            throw new WebLayoutFormatException(
                $"Web page '{page.Name}' already has a member named NavigationBar.");
        var definition = Read(navigationBar).Controls[0].DeepClone();
        definition.Name = PagePropertyName;
        definition.NavigationDefinitionClass =
            TelsarenSolution.BuildSourceKeyMap(available)[navigationBar];
        // Deterministic: the same page and bar ids produce the same Guid on every resolve.
        definition.Id = InstanceId(page.Id, navigationBar.Id);
        // The selection must name an item that is neither a separator nor an action and has a URL
        // or no children; a group with children and an empty URL is rejected, while the same group
        // with a URL is accepted.
        if (authored.CurrentNavigationItemId is { } selected &&
            !definition.NavigationItemsPreOrder().Any(item => item.Id == selected &&
                !item.IsSeparator && !item.IsAction &&
                (item.URL.Length != 0 || item.Children.Count == 0)))
            throw new WebLayoutFormatException(
                $"Web page '{page.Name}' references a missing or non-actionable current navigation item.");
        // Only the transient clone receives page-specific selection and child
        // identities. The user's component model remains reusable and unmodified.
        definition.SelectedNavigationItemId = authored.CurrentNavigationItemId;
        foreach (var item in definition.NavigationItemsPreOrder())
        {
            // The comparison on the next line runs before the item id is replaced, so the
            // selection is remapped to the new page-specific id in the same pass.
            var id = InstanceId(page.Id, item.Id.ToString("D"));
            if (definition.SelectedNavigationItemId == item.Id)
                definition.SelectedNavigationItemId = id;
            item.Id = id;
        }
        if (authored.NavigationPlacement == WebNavigationPlacement.Top)
        {
            // The header is a real grid row, never a floating wrapper.
            // If another authored control already occupies the final row at any
            // authored breakpoint, pushing it down would silently
            // change layout. Reject that explicit absence of a free row instead.
            foreach (var control in result.Controls)
                foreach (var breakpoint in result.AuthoredBreakpoints)
                {
                    var placement = control.GetPlacement(breakpoint);
                    // Guards the increment below against overflow; a throw here abandons the
                    // partly shifted clone.
                    if (placement.Row == int.MaxValue) throw new WebLayoutFormatException(
                        $"Web page '{page.Name}' has no room for a navigation header before its last grid row.");
                    // Every control moves down one row at each authored breakpoint, leaving row 0
                    // free for the bar.
                    control.SetPlacement(placement with { Row = placement.Row + 1 });
                }
        }
        // The bar spans full width in row 0 only at breakpoints the page authored.
        foreach (var breakpoint in result.AuthoredBreakpoints)
            definition.SetPlacement(new WebControlPlacement(
                breakpoint, 0, 0, WebBreakpointInfo.ColumnCount(breakpoint), 1,
                WebHeightMode.Fixed));
        // A frame exists only for placements other than Top and carries the bar id, the placement
        // name and the authored sidebar width.
        var frame = authored.NavigationPlacement == WebNavigationPlacement.Top
            ? null
            : new WebNavigationFrame(definition.Id,
                authored.NavigationPlacement.ToString(), authored.NavigationSidebarWidth);
        // These resets make the clone a Top-placed page that no longer references a bar or a
        // current item.
        result.NavigationPlacement = WebNavigationPlacement.Top;
        result.NavigationSidebarWidth = 240;
        result.NavigationBarSourceId = "";
        result.CurrentNavigationItemId = null;
        // Inserted at index 0 so the bar is the first top-level control.
        result.Controls.Insert(0, definition);
        try
        {
            // Each control is passed with its id, type and whether it is top level; argument
            // errors are rethrown as layout format errors with the same message.
            frame?.Validate(result.ControlsPreOrder().Select(control =>
                (control.Id, control.Type, result.Controls.Contains(control))));
        }
        catch (ArgumentException error)
        {
            throw new WebLayoutFormatException(error.Message);
        }
        return new WebNavigationResolution(result, frame);
    }

    /// <summary>
    /// Builds a Guid from the first 16 bytes of the SHA-256 hash of the UTF-8 text
    /// pageId:navigation:identity.
    /// </summary>
    private static Guid InstanceId(string pageId, string identity) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(
            pageId + ":navigation:" + identity))[..16]);
}

/// <summary>
/// NavigationFrame is null when the page has no bar or places it at the top.
/// </summary>
public sealed record WebNavigationResolution(
    WebPageLayoutDocument Document,
    WebNavigationFrame? NavigationFrame);

public sealed record WebProjectControlDefinition(
    string ClassName, string BaseControlType);
