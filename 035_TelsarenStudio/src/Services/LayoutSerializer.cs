/*
 * Builds the designer's XML layout text from a flat list of control view models and rewrites
 * control type names inside an existing layout tree. Serialize writes a Window or Container root,
 * adding most optional attributes only when they differ from their defaults. It then rebuilds the
 * parent/child hierarchy from each hosted child's parent name and tab index, nesting children
 * under their host, and finishes with LF-only line endings. RenameControlElement walks a layout
 * element tree recursively, looking through Tab and Panel wrappers, and reports through a shared
 * ref flag whether anything changed.
 */
using System.Globalization;
using System.Xml.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public static partial class LayoutSerializer
{
    /// <summary>
    /// Forwards the element unchanged to DeserializeControlElement and adds no handling of its own.
    /// </summary>
    private static DesignerControlViewModel DeserializeControl(XElement el)
        => DeserializeControlElement(el);

    /// <summary>
    /// Serializes designer controls to ObjetLayout XML per OBJET_FORMS_LANGUAGE.md Section 3.
    /// </summary>
    public static string Serialize(
        IEnumerable<DesignerControlViewModel> controls,
        double windowWidth,
        double windowHeight,
        string title,
        bool resizeable = true,
        bool hasResizeButton = true,
        bool minimisable = true,
        bool maximisable = true,
        bool fullScreen = true,
        bool hasCloseButton = true,
        bool stayInFront = false,
        bool titleBarVisible = true,
        DesignerPlatform? platform = null,
        string menuBar = "",
        double windowLeft = 0,
        double windowTop = 0,
        string rootElementName = "Window",
        int? rootBackgroundColour = null,
        bool rootClipContents = true,
        int minimumWidth = 0,
        int minimumHeight = 0,
        int maximumWidth = 0,
        int maximumHeight = 0,
        string toolbar = "",
        bool rootHasBackgroundColour = false,
        double opacity = 1.0,
        bool transparentBackground = false)
    {
        // The root is a Container only when the name matches case-insensitively; any other value,
        // such as "Dialog", still produces a Window root.
        var isContainer = rootElementName.Equals("Container", StringComparison.OrdinalIgnoreCase);
        // When no colour is passed, a Container defaults to -16777216 and a Window to 0. Each
        // branch below treats its own default as "not set".
        var rootBgColour = rootBackgroundColour ?? (isContainer ? -16777216 : 0);
        // OBJET_FORMS_LANGUAGE.md lists `backgroundColour` as an optional root attribute,
        // so we only emit it when it differs from the default. XamlFormsLoader's bare-object
        // (editor window) path reads `<Window> <Control .../> </Window>` and should round-trip
        // without forcing an opaque black background into every saved file.
        var rootElement = new XElement(isContainer ? "Container" : "Window",
            new XAttribute("width", windowWidth.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("height", windowHeight.ToString(CultureInfo.InvariantCulture)));
        // Window-only attributes. Each flag is written only when it differs from its default, so a
        // window with all defaults gets just width, height, title and platform.
        if (!isContainer)
        {
            rootElement.Add(new XAttribute("title", title));
            if (windowLeft != 0) rootElement.Add(new XAttribute("left", windowLeft.ToString(CultureInfo.InvariantCulture)));
            if (windowTop != 0) rootElement.Add(new XAttribute("top", windowTop.ToString(CultureInfo.InvariantCulture)));
            if (!resizeable) rootElement.Add(new XAttribute("resizeable", "false"));
            if (!hasResizeButton) rootElement.Add(new XAttribute("hasResizeButton", "false"));
            if (!minimisable) rootElement.Add(new XAttribute("minimisable", "false"));
            if (!maximisable) rootElement.Add(new XAttribute("maximisable", "false"));
            if (!fullScreen) rootElement.Add(new XAttribute("fullScreen", "false"));
            if (!hasCloseButton) rootElement.Add(new XAttribute("hasCloseButton", "false"));
            if (stayInFront) rootElement.Add(new XAttribute("stayInFront", "true"));
            if (!titleBarVisible) rootElement.Add(new XAttribute("titleBarVisible", "false"));
            if (transparentBackground) rootElement.Add(new XAttribute("transparentBackground", "true"));
            // Only opacities below 1 are written, clamped at 0 and rounded to three decimals:
            // 0.12345 becomes "0.123" and -0.5 becomes "0".
            if (opacity < 1.0) rootElement.Add(new XAttribute("opacity", Math.Clamp(opacity, 0.0, 1.0).ToString("0.###", CultureInfo.InvariantCulture)));
            if (!string.IsNullOrEmpty(menuBar)) rootElement.Add(new XAttribute("menuBar", menuBar));
            if (!string.IsNullOrEmpty(toolbar)) rootElement.Add(new XAttribute("toolbar", toolbar));
            // Size limits are written only when positive, so zero or a negative value means no
            // limit.
            if (minimumWidth > 0) rootElement.Add(new XAttribute("minimumWidth", minimumWidth.ToString()));
            if (minimumHeight > 0) rootElement.Add(new XAttribute("minimumHeight", minimumHeight.ToString()));
            if (maximumWidth > 0) rootElement.Add(new XAttribute("maximumWidth", maximumWidth.ToString()));
            if (maximumHeight > 0) rootElement.Add(new XAttribute("maximumHeight", maximumHeight.ToString()));
            var hasExplicitRootBackgroundColour = rootBgColour != 0;
            // Any non-zero colour counts as explicit for a Window, because 0 is its default.
            if (hasExplicitRootBackgroundColour)
                rootElement.Add(new XAttribute("backgroundColour", rootBgColour.ToString()));
            // hasBackgroundColour appears when either the flag is set or a colour was written, but
            // its value follows only the flag. Colour 5 with the flag false writes
            // backgroundColour="5" hasBackgroundColour="false".
            if (rootHasBackgroundColour || hasExplicitRootBackgroundColour)
                rootElement.Add(new XAttribute("hasBackgroundColour", rootHasBackgroundColour ? "true" : "false"));
            // The platform is always written, lower-cased, and falls back to
            // DesignerPlatformHelper.Current when none is given.
            var platformAttr = (platform ?? DesignerPlatformHelper.Current).ToString().ToLowerInvariant();
            rootElement.Add(new XAttribute("platform", platformAttr));
        }
        else
        {
            // A Container skips the title and window flags. It writes its colour only when it is
            // not the container default, and clipContents only when it is false.
            if (rootBgColour != -16777216)
                rootElement.Add(new XAttribute("backgroundColour", rootBgColour.ToString()));
            if (!rootClipContents)
                rootElement.Add(new XAttribute("clipContents", "false"));
        }

        // The list is built once because it is read twice: for the child map and for the top-level
        // loop.
        var allControls = controls.ToList();

        // Build parent→children map (only direct hosted children). Grandchildren are serialized
        // nested under their parent below, but hosted children are keyed by name rather than by
        // XElement reference because the DesignerControlViewModel tree doesn’t carry an explicit
        // element reference back into the XElement tree we’re producing — the children are
        // built on the fly by SerializeControl.
        var childrenByParent = allControls
            .Where(c => c.IsHostedChild)
            .GroupBy(c => c.ParentControlName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g
                .GroupBy(c => c.ParentTabIndex)
                .OrderBy(g2 => g2.Key)
                .ToList(), StringComparer.OrdinalIgnoreCase);

        // Recursive local function that captures childrenByParent, so nesting depth follows
        // however long the chain of parent names is.
        XElement SerializeControlTree(DesignerControlViewModel c)
        {
            // Serializes the control itself first; children are appended to the returned element
            // after it.
            var el = SerializeControl(c);
            // Only nest children whose direct ParentControlName is c.Name — grandchildren
            // are serialized recursively from their parent’s tree.
            if (childrenByParent.TryGetValue(c.Name, out var directChildGroups))
            {
                // Direct-child hosts nest their children as-is; TabView/PagePanel containers
                // wrap each ParentTabIndex group in <Tab index="N">/<Panel index="N">.
                if (IsDirectChildHost(c))
                {
                    // Direct-child hosts get a flat child list, still ordered by ascending tab
                    // index because the groups were sorted when the map was built.
                    foreach (var childVm in directChildGroups.SelectMany(g => g))
                        el.Add(SerializeControlTree(childVm));
                }
                else if (IsPanelContainer(c))
                {
                    // One wrapper per tab index that actually has children. Children at indices 0
                    // and 2 produce two wrappers, index="0" and index="2", and nothing for index
                    // 1.
                    foreach (var tabGroup in directChildGroups)
                    {
                        var tabElement = new XElement(
                            c.BaseControlType.Equals("PagePanel", StringComparison.OrdinalIgnoreCase) ? "Panel" : "Tab",
                            new XAttribute("index", tabGroup.Key.ToString()));

                        // Within a tab, children keep the order they had in the input list.
                        foreach (var childVm in tabGroup)
                            tabElement.Add(SerializeControlTree(childVm));

                        el.Add(tabElement);
                    }
                }
            }
            return el;
        }

        // Only controls that are not hosted children are added at the root. Hosted children are
        // reached only through their parent's entry in the child map.
        foreach (var vm in allControls.Where(c => !c.IsHostedChild))
        {
            rootElement.Add(SerializeControlTree(vm));
        }

        // Pretty-print and normalise to LF (OBJET_FORMS_LANGUAGE.md §4: canonical line endings on
        // serialize).
        var raw = rootElement.ToString(SaveOptions.None);
        // Converts CRLF before lone CR, so "a\r\nb\rc" becomes "a\nb\nc" rather than producing a
        // doubled line break.
        return NormaliseNewLines(raw);
    }

    /// <summary>Replace CRLF and stray CR with LF.</summary>
    internal static string NormaliseNewLines(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal)
               .Replace("\r", "\n", StringComparison.Ordinal);

    /// <summary>
    /// Compares only the local name, case-insensitively, so any namespace on the root is ignored.
    /// </summary>
    private static bool IsDesignerLayoutRoot(XElement element)
        => element.Name.LocalName.Equals("Window", StringComparison.OrdinalIgnoreCase) ||
           element.Name.LocalName.Equals("Container", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renames a control type throughout a subtree. A Component element is matched by its type
    /// attribute, and every other element by its own name. The changed flag is only ever set to
    /// true here, never reset, so a caller can share one flag across several calls.
    /// </summary>
    private static void RenameControlElement(XElement element, string oldName, string newName, ref bool changed)
    {
        if (element.Name.LocalName.Equals("Component", StringComparison.OrdinalIgnoreCase))
        {
            var typeAttr = element.Attribute("type");
            if (typeAttr != null && typeAttr.Value.Equals(oldName, StringComparison.OrdinalIgnoreCase))
            {
                // Only the attribute is rewritten; the Component element's own name stays, even if
                // oldName is "Component".
                typeAttr.Value = newName;
                changed = true;
            }
        }
        else if (element.Name.LocalName.Equals(oldName, StringComparison.OrdinalIgnoreCase))
        {
            // Keeps the original namespace, so only the local name changes.
            element.Name = XName.Get(newName, element.Name.NamespaceName);
            changed = true;
        }

        foreach (var child in element.Elements())
        {
            var childName = child.Name.LocalName;
            // Elements reported as non-control children are skipped together with everything
            // beneath them.
            if (IsNonControlChildElement(childName))
                continue;

            // Tab/Panel wrappers hold controls one level deeper; descend into
            // their children so renames find the real control elements.
            if (childName.Equals("Tab", StringComparison.OrdinalIgnoreCase) ||
                childName.Equals("Panel", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var inner in child.Elements())
                {
                    if (IsNonControlChildElement(inner.Name.LocalName))
                        continue;
                    RenameControlElement(inner, oldName, newName, ref changed);
                }
                // The wrapper's children have already been handled, so the general recursion below
                // must not run on the wrapper as well.
                continue;
            }

            RenameControlElement(child, oldName, newName, ref changed);
        }
    }
}
