/*
 * Registers the desktop data-view controls mostly by copying member declarations from other API
 * descriptions rather than writing each one out. For Chart, TagField, PopupMenu and
 * MarkdownViewer, DeclareDesktopControl first gives the base name and constructor.
 * RegisterFromWebControl then copies the named members from that control's Web descriptor, and a
 * few desktop-only properties are added by hand. RadialGauge is copied whole from
 * RadialGaugeApi.Members.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// The desktop Chart, RadialGauge, TagField, PopupMenu and MarkdownViewer: the properties the Studio's
/// generated window code sets and the writable-property list names, and from the same control's Web
/// declarations the members a programme gives the control its data with and the events it raises.
/// </summary>
public static partial class StdLibMetadata
{
    private static void RegisterChartMembers(BuiltInTypeRegistry r)
    {
        DeclareDesktopControl(r, TypeSymbol.Chart);
        // Properties, methods and the SeriesClicked event all come from the Web Chart by name.
        // Backdrop and LabelAngle below are not in that list and are added by hand.
        RegisterFromWebControl(r, "Chart", "Type", "Title", "Subtitle", "TitleFontName", "TitleFontSize", "LegendFontName", "LegendFontSize",
            "BackgroundColour", "BackdropStretch", "ShowLegend", "ShowGrid", "ShowValues", "ShowTooltips",
            "AddSeries", "RemoveSeries", "ClearSeries", "SetLabels", "SeriesClicked");
        r.RegisterProperty("Chart", "Backdrop", TypeSymbol.Picture, false, false, "The picture drawn behind the chart, or Nothing.");
        r.RegisterProperty("Chart", "LabelAngle", TypeSymbol.Double, false, false, "The angle, in degrees, the category labels are turned by.");
    }

    private static void RegisterDesktopDataViewMembers(BuiltInTypeRegistry r)
    {
        // RadialGauge does not go through DeclareDesktopControl, so this method registers no
        // Constructor for it. EnsureType and SetTypeBaseName give it its base name instead.
        r.EnsureType("RadialGauge");
        r.SetTypeBaseName("RadialGauge", "Control");
        // Every RadialGaugeApi member is copied. This branch has two arms, not the three in
        // RegisterFromWebControl, so any member that is not a Property is registered as a method.
        foreach (var member in RadialGaugeApi.Members)
        {
            if (member.Kind == WebApiMemberKind.Property)
                r.RegisterProperty("RadialGauge", member.Name, member.Type, member.IsReadonly, false, member.Description);
            else
                r.RegisterMethod("RadialGauge", member.Name, member.Parameters.ToList(), member.Type, false, member.Description);
        }
        r.RegisterProperty("RadialGauge", "RoundedEnds", TypeSymbol.Boolean, false, false, "Whether the arc's ends are rounded. Default is True.");

        DeclareDesktopControl(r, TypeSymbol.TagField);
        // "AddTag/1" selects only the one-parameter overload of AddTag. Every other name selects
        // all overloads of that name.
        RegisterFromWebControl(r, "TagField", "Text", "PlaceholderText", "ReadOnly", "Multiline", "TagsHaveCloseButton", "ParseOnComma",
            "AllowDuplicates", "MaximumTags", "SuggestionMinimumLength", "TagBackgroundColour", "TagTextColour", "SelectionBackground",
            "SelectionText", "HasSelectionBackground", "HasSelectionText",
            "TagCount", "AddTag/1", "TagText", "RemoveTag", "RemoveAllTags", "Changed", "TagAdded", "TagRemoved", "TagsCleared", "TagPressed");

        DeclareDesktopControl(r, TypeSymbol.PopupMenu);
        RegisterFromWebControl(r, "PopupMenu", "SelectedRowIndex", "RowCount", "SelectedRowText", "AddRow", "AddRowAt", "RemoveRow",
            "RemoveAllRows", "RowTextAt", "RowEnabled", "SetRowEnabled", "ValueChanged");
        // Text is a desktop addition that is not taken from the Web PopupMenu.
        r.RegisterProperty("PopupMenu", "Text", TypeSymbol.String, false, false, "The selected row's text; assigning selects the first row with that text.");

        DeclareDesktopControl(r, TypeSymbol.MarkdownViewer);
        RegisterFromWebControl(r, "MarkdownViewer", "MarkdownText", "BasePath", "MaximumImageDownloadSize", "MarkdownStyleName", "CodeFontName",
            "AllowRawHTML", "OpenLinksInBrowser", "PreserveScrollPosition", "SelectionEnabled", "WrapText", "HasBorder", "Padding",
            "BorderThickness", "CornerRadius", "ScrollX", "ScrollY", "BaseFontSize", "LineSpacing", "Heading1Scale", "Heading2Scale",
            "Heading3Scale", "Heading4Scale", "CodeFontSize", "BackgroundColour", "BorderColour", "TextColour", "HeadingColour", "LinkColour",
            "VisitedLinkColour", "StrongColour", "EmphasisColour", "InlineCodeTextColour", "InlineCodeBackgroundColour",
            "CodeBlockBackgroundColour", "CodeBlockBorderColour", "BlockquoteBorderColour", "BlockquoteTextColour", "RuleColour",
            "SelectionColour", "LinkPressed", "Rendered");
    }

    /// <summary>
    /// Shared by the four copied controls. It gives the same base name and constructor text as the
    /// loop in RegisterDesktopCommonControlMembers.
    /// </summary>
    private static void DeclareDesktopControl(BuiltInTypeRegistry r, TypeSymbol type)
    {
        r.SetTypeBaseName(type.Name, "Control");
        r.RegisterMethod(type.Name, "Constructor", [], type, false, $"Creates a {type.Name}; AddControl places it in a window.");
    }

    /// <summary>
    /// Declares the named members of a control as its Web declaration has them: every overload of a
    /// name, or the one overload of "Name/arity".
    /// </summary>
    private static void RegisterFromWebControl(BuiltInTypeRegistry r, string type, params string[] names)
    {
        // Find's result is dereferenced with !, so the type name passed in must have a Web
        // descriptor. A member matches by bare name or by "Name/arity": a one-parameter AddTag
        // matches "AddTag/1" but a two-parameter one does not. Names that match no member are
        // skipped silently.
        foreach (var member in WebControlApiDescriptors.Find(type)!.Members
                     .Where(member => names.Contains(member.Name) || names.Contains($"{member.Name}/{member.Parameters.Count}")))
        {
            // Kinds other than Property and Method are registered as events. A Void member type
            // becomes a null event result, and any other type is passed through.
            if (member.Kind == WebApiMemberKind.Property)
                r.RegisterProperty(type, member.Name, member.Type, member.IsReadonly, false, member.Description);
            else if (member.Kind == WebApiMemberKind.Method)
                r.RegisterMethod(type, member.Name, member.Parameters.ToList(), member.Type, false, member.Description);
            else
                r.RegisterEvent(type, member.Name, member.Parameters.ToList(), member.Type == TypeSymbol.Void ? null : member.Type, member.Description);
        }
    }
}
