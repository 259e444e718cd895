/*
 * Decides which inspector section a control property belongs to, how sections and properties are
 * ranked, and what label a property shows. Section applies overrides keyed by control type and
 * property name, and otherwise returns the declared section. SectionOrder ranks section names, and
 * PropertyOrder ranks a property inside its section. PropertyOrder and Label first map alias names
 * through Concept, so "ChartType" ranks as "Type" does.
 */
using System;

namespace Telsaren.Studio.Services.Inspectors;

/// <summary>
/// Human-facing inspector organisation. These factors classify declared
/// properties without inventing properties or changing any model value.
/// </summary>
internal static class InspectorPresentation
{
    /// <summary>
    /// Section names are matched exactly and with case. Any name not listed, such as "Behaviour",
    /// "Canvas" or "ListBox", gets 110. That places it after Content/Caption (100) and Columns
    /// (105) but before Rows/Items (120).
    /// </summary>
    internal static int SectionOrder(string section) => section switch
    {
        "Identity" => 0,
        "Positioning" or "Placement" => 10,
        "Runtime Layout" => 20,
        "Content" or "Caption" => 100,
        "Columns" => 105,
        "Rows" or "Items" => 120,
        "Border" => 130,
        "Focus" => 200,
        "Typography" => 300,
        "Colours" => 350,
        "Appearance" => 400,
        "Accessibility" => 500,
        _ => 110
    };

    /// <summary>
    /// The overrides are tried in order and take precedence over declaredSection. For example,
    /// ToolTip goes to Appearance for every control type. declaredSection is returned only when no
    /// override applies, and a null declaredSection then throws.
    /// </summary>
    internal static string Section(string type, string name, string? declaredSection, bool colour)
    {
        if (name == "ToolTip")
            return "Appearance";
        // `name is "Symbol" or "SymbolPosition"` is one pattern, so both names are redirected only
        // when the type is Button.
        if (type == "Button" && name is "Symbol" or "SymbolPosition")
            return "Content";
        if (type == "Canvas" && name is "AllowFocus" or "AllowFocusRing")
            return "Canvas";
        if (type == "RadioButtonGroup" && name is "RowHeight" or "RowSpacing" or "Orientation")
            return "RadioButtonGroup";
        if (type == "ListBox" && name == "SelectionMode")
            return "ListBox";
        // Splits MarkdownViewer's own declared section into Content, Behaviour and Border. Any
        // other name goes to Colours when colour is true and to Typography otherwise. For example,
        // LinkColour with colour true becomes Colours.
        if (type == "MarkdownViewer" && declaredSection == "MarkdownViewer")
            return name switch
            {
                "MarkdownText" or "BasePath" => "Content",
                "AllowRawHTML" or "WrapText" or "OpenLinksInBrowser" or "PreserveScrollPosition" or "SelectionEnabled" => "Behaviour",
                "CornerRadius" or "HasBorder" or "Padding" or "BorderThickness" => "Border",
                _ => colour ? "Colours" : "Typography"
            };
        return declaredSection ?? throw new InvalidOperationException(
            $"Web property '{name}' has no Inspector section metadata.");
    }

    /// <summary>
    /// Returns the concept's index within a fixed list for the section. For example, type Button,
    /// section Content and name "Symbol Position" map to the concept "SymbolPosition", which gives
    /// index 2. A name missing from its list, or any section without a list, gets 1000 and so ranks
    /// after every listed name. The type-specific Content arms must come before the general Content
    /// arm, or they would never match.
    /// </summary>
    internal static int PropertyOrder(string type, string name, string section)
    {
        var concept = Concept(name);
        var order = section switch
        {
            "Content" when type == "RadioButton" => new[] { "Text", "GroupName", "Checked" },
            "Content" when type == "Button" => new[] { "Text", "Symbol", "SymbolPosition" },
            "Content" => new[] { "Text", "MarkdownText", "BasePath", "URL", "OpenInNewTab", "Multiline", "Checked",
                "PlaceholderText", "Placeholder", "ReadOnly", "MaximumCharactersAllowed", "TextAlignment",
                "VerticalTextAlignment", "TextColour", "InputMask", "CharacterCase", "Password",
                "HasClearButton", "AcceptTabs", "WrapText"
            },
            "Chart" => new[] { "BackgroundColour", "BackdropAssetName", "BackdropStretch", "Title", "Subtitle",
                "TitleFontName", "TitleFontSize", "LegendFontName", "LegendFontSize", "Type",
                "LabelAngle", "ShowLegend", "ShowGrid", "ShowValues", "ShowTooltips"
            },
            "Canvas" => ["BackdropAssetName", "BackdropStretch", "AllowFocus", "AllowFocusRing", "CaptureDrawingGestures"],
            "TimePicker" => ["SelectedTime", "UseSeconds", "Use24HourClock", "MinuteIncrement"],
            "TreeView" => ["RowHeight", "SelectionMode", "AllowDragReorder"],
            "Tabs" => ["AllowTabReordering", "TabOverflowMode", "ShowCloseButtons", "SelectedTabIndex"],
            "ListBox" => ["RowHeight", "HeaderHeight", "HasBorder", "HasHeaders", "GridLinesVisible", "HasHorizontalScrollbar", "HasVerticalScrollbar", "HideUnneededScrollbars", "SelectionMode", "PreserveSelectionOnEmptyClick", "ColumnSortable", "ColumnSortCycleToNone", "AllowColumnReorder", "AllowColumnResize", "HoverHighlight", "HighlightCurrentCell", "AllowDragReorder", "SelectedRowIndex"],
            "MeterBar" => ["Value", "Minimum", "Maximum", "LabelPosition", "Segmented", "Thickness", "ShowValue",
                "ValueText", "Caption", "Segments", "Thresholds", "FillColour", "TrackColour", "TextColour"
            ],
            "RadialGauge" => ["Value", "Minimum", "Maximum", "StartAngle", "SweepAngle", "Thickness", "ShowValue",
                "ValueText", "Caption", "Thresholds", "FillColour", "TrackColour", "TextColour"
            ],
            "Typography" => ["FontSize", "FontName", "Bold", "Italic", "Underline", "BaseFontSize", "LineSpacing",
                "CodeFontName", "CodeFontSize", "Heading1Scale", "Heading2Scale", "Heading3Scale", "Heading4Scale"
            ],
            "Colours" => ["BackgroundColour", "BorderColour", "TextColour", "HeadingColour", "LinkColour",
                "VisitedLinkColour", "StrongColour", "EmphasisColour", "InlineCodeTextColour",
                "InlineCodeBackgroundColour", "CodeBlockBackgroundColour", "CodeBlockBorderColour",
                "BlockquoteBorderColour", "BlockquoteTextColour", "RuleColour", "SelectionColour"
            ],
            "Appearance" => ["Opacity", "ToolTip", "MouseCursor", "Enabled", "Visible"],
            _ => Array.Empty<string>()
        };
        // Array.IndexOf uses default string equality, so the concept must match the list entry's
        // case exactly.
        var index = Array.IndexOf(order, concept);
        return index >= 0 ? index : 1000;
    }

    /// <summary>
    /// Maps alternate names, some containing spaces, to the concept names used in the order lists.
    /// Names with no mapping pass through unchanged.
    /// </summary>
    internal static string Concept(string name) => name switch
    {
        "ChartType" => "Type",
        "Backdrop" => "BackdropAssetName",
        "Image" => "AssetName",
        "Symbol Position" => "SymbolPosition",
        "Drag Reorder" => "AllowDragReorder",
        "Max Characters" => "MaximumCharactersAllowed",
        "Auto Start" => "StartsAutomatically",
        _ => name
    };

    /// <summary>
    /// For example, "Backdrop" maps to the concept BackdropAssetName and is labelled "Backdrop", or
    /// "BackdropAssetName" when web is true. "ChartType" becomes "Type". Every other name,
    /// including aliases such as "Max Characters", is returned exactly as given.
    /// </summary>
    internal static string Label(string name, bool web = false)
    {
        var concept = Concept(name);
        return concept == "BackdropAssetName" ? web ? "BackdropAssetName" : "Backdrop" :
            name == "ChartType" ? "Type" : name;
    }
}
