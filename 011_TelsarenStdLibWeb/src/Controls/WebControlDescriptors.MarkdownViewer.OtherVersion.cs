/*
 * Builds the property table for a markdown viewer web control as a list of
 * WebControlPropertyDescriptor entries. MarkdownViewerProperties writes most entries out by hand.
 * It appends one colour entry for each pair that MarkdownViewerPaletteColourDefaults returns, then
 * the style name, the image size limit, the two scroll values and four read-only text outputs.
 * Every entry pairs a Pascal-case name with a camel-case key, uses category "MarkdownViewer",
 * reuses the name as its documentation text and sets addsVersionRequest to true.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.StdLib.Web.Controls;

public static partial class WebControlDescriptors
{
    /// <summary>
    /// Builds a new list on every call and returns it through the read-only interface, so callers
    /// cannot add entries through the returned reference. Each default factory ignores its argument
    /// and calls a WebPropertyValue helper each time it runs, so no stored value is shared between
    /// properties.
    /// </summary>
    static IReadOnlyList<WebControlPropertyDescriptor> MarkdownViewerProperties() {
        // The hand-written entries list the camel-case key in full. MarkdownText is the only
        // string here whose default and maximumStringLength are both 1048576; the other strings
        // use 2048, 256 or 65536. Boolean, integer, double and colour entries also pass
        // maximumStringLength 65536. Integer entries set defaultMinimum 0. Double entries use
        // defaultDoubleMinimum: 1.0 for the two font sizes, 0.0 for LineSpacing and 0.1 for the
        // heading scales.
        var properties = new List<WebControlPropertyDescriptor> {
            new(
                "MarkdownText",
                "markdownText",
                WebControlValueKind.String,
                WebControlPropertyEditorKind.MultilineText,
                defaultValueFactory: _ => WebPropertyValue.String("", 1048576),
                addsVersionRequest: true,
                maximumStringLength: 1048576,
                category: "MarkdownViewer",
                documentationText: "MarkdownText"),

            new(
                "BasePath",
                "basePath",
                WebControlValueKind.String,
                WebControlPropertyEditorKind.Default,
                defaultValueFactory: _ => WebPropertyValue.String("", 2048),
                addsVersionRequest: true,
                maximumStringLength: 2048,
                category: "MarkdownViewer",
                documentationText: "BasePath",
                defaultValueSummary: "images/"),

            new(
                "CodeFontName",
                "codeFontName",
                WebControlValueKind.String,
                WebControlPropertyEditorKind.FontName,
                defaultValueFactory: _ => WebPropertyValue.String("Menlo, Consolas, monospace", 256),
                addsVersionRequest: true,
                maximumStringLength: 256,
                category: "MarkdownViewer",
                documentationText: "CodeFontName"),

            new(
                "AllowRawHTML",
                "allowRawHTML",
                WebControlValueKind.Boolean,
                WebControlPropertyEditorKind.Switch,
                defaultValueFactory: _ => WebPropertyValue.Boolean(false),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "AllowRawHTML"),

            new(
                "OpenLinksInBrowser",
                "openLinksInBrowser",
                WebControlValueKind.Boolean,
                WebControlPropertyEditorKind.Switch,
                defaultValueFactory: _ => WebPropertyValue.Boolean(true),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "OpenLinksInBrowser"),

            new(
                "PreserveScrollPosition",
                "preserveScrollPosition",
                WebControlValueKind.Boolean,
                WebControlPropertyEditorKind.Switch,
                defaultValueFactory: _ => WebPropertyValue.Boolean(true),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "PreserveScrollPosition"),

            new(
                "SelectionEnabled",
                "selectionEnabled",
                WebControlValueKind.Boolean,
                WebControlPropertyEditorKind.Switch,
                defaultValueFactory: _ => WebPropertyValue.Boolean(true),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "SelectionEnabled"),

            new(
                "WrapText",
                "wrapText",
                WebControlValueKind.Boolean,
                WebControlPropertyEditorKind.Switch,
                defaultValueFactory: _ => WebPropertyValue.Boolean(true),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "WrapText"),

            new(
                "HasBorder",
                "hasBorder",
                WebControlValueKind.Boolean,
                WebControlPropertyEditorKind.Switch,
                defaultValueFactory: _ => WebPropertyValue.Boolean(false),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "HasBorder"),

            new(
                "Padding",
                "padding",
                WebControlValueKind.Integer,
                WebControlPropertyEditorKind.Integer,
                defaultValueFactory: _ => WebPropertyValue.Integer(8),
                defaultMinimum: 0,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "Padding"),

            new(
                "BorderThickness",
                "borderThickness",
                WebControlValueKind.Integer,
                WebControlPropertyEditorKind.Integer,
                defaultValueFactory: _ => WebPropertyValue.Integer(1),
                defaultMinimum: 0,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "BorderThickness"),

            new(
                "CornerRadius",
                "cornerRadius",
                WebControlValueKind.Integer,
                WebControlPropertyEditorKind.Integer,
                defaultValueFactory: _ => WebPropertyValue.Integer(0),
                defaultMinimum: 0,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "CornerRadius"),

            new(
                "BaseFontSize",
                "baseFontSize",
                WebControlValueKind.Double,
                WebControlPropertyEditorKind.Number,
                defaultValueFactory: _ => WebPropertyValue.Double(13),
                defaultDoubleMinimum: 1.0,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "BaseFontSize"),

            new(
                "LineSpacing",
                "lineSpacing",
                WebControlValueKind.Double,
                WebControlPropertyEditorKind.Number,
                defaultValueFactory: _ => WebPropertyValue.Double(2),
                defaultDoubleMinimum: 0.0,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "LineSpacing"),

            new(
                "CodeFontSize",
                "codeFontSize",
                WebControlValueKind.Double,
                WebControlPropertyEditorKind.Number,
                defaultValueFactory: _ => WebPropertyValue.Double(12),
                defaultDoubleMinimum: 1.0,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "CodeFontSize"),

            new(
                "Heading1Scale",
                "heading1Scale",
                WebControlValueKind.Double,
                WebControlPropertyEditorKind.Number,
                defaultValueFactory: _ => WebPropertyValue.Double(2.0),
                defaultDoubleMinimum: 0.1,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "Heading1Scale"),

            new(
                "Heading2Scale",
                "heading2Scale",
                WebControlValueKind.Double,
                WebControlPropertyEditorKind.Number,
                defaultValueFactory: _ => WebPropertyValue.Double(1.6),
                defaultDoubleMinimum: 0.1,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "Heading2Scale"),

            new(
                "Heading3Scale",
                "heading3Scale",
                WebControlValueKind.Double,
                WebControlPropertyEditorKind.Number,
                defaultValueFactory: _ => WebPropertyValue.Double(1.3),
                defaultDoubleMinimum: 0.1,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "Heading3Scale"),

            new(
                "Heading4Scale",
                "heading4Scale",
                WebControlValueKind.Double,
                WebControlPropertyEditorKind.Number,
                defaultValueFactory: _ => WebPropertyValue.Double(1.1),
                defaultDoubleMinimum: 0.1,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "Heading4Scale"),

            new(
                "BackgroundColour",
                "backgroundColour",
                WebControlValueKind.Colour,
                WebControlPropertyEditorKind.Colour,
                defaultValueFactory: _ => WebPropertyValue.Colour("#00000000"),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "BackgroundColour"),

            new(
                "SelectionColour",
                "selectionColour",
                WebControlValueKind.Colour,
                WebControlPropertyEditorKind.Colour,
                defaultValueFactory: _ => WebPropertyValue.Colour("#3B82F666"),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: "SelectionColour")
        };

        // Appends one colour descriptor per palette pair, in the array's order. These are the only
        // entries in this method that set multiModeEnabled to true. Adding a pair to
        // MarkdownViewerPaletteColourDefaults is enough to add a property here.
        foreach (var pair in MarkdownViewerPaletteColourDefaults()) {
            // The name serves as the descriptor name, the source of the derived key and the
            // documentation text.
            var name = pair.Property;
            // lightHex is captured by the factory lambda below. Because it is declared inside the
            // loop body, each descriptor's factory keeps its own value; for example, the
            // LinkColour factory yields "#2563EB".
            var lightHex = pair.LightHex;

            // The key lowercases only the first character with the invariant culture and keeps the
            // rest, so "BorderColour" becomes "borderColour" whatever the current culture is.
            // name[0] throws on an empty name, so every palette name must have at least one
            // character.
            properties.Add(new(
                name,
                char.ToLowerInvariant(name[0]) + name[1..],
                WebControlValueKind.Colour,
                WebControlPropertyEditorKind.Colour,
                defaultValueFactory: _ => WebPropertyValue.Colour(lightHex),
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: name,
                multiModeEnabled: true));
        }

        // MarkdownStyleName is added after the palette entries, so its position in the list
        // follows all fourteen palette colours. It is a plain string with an empty default and a
        // 65536 limit, and eventOnly is passed explicitly as false.
        properties.Add(new(
            "MarkdownStyleName",
            "markdownStyleName",
            WebControlValueKind.String,
            WebControlPropertyEditorKind.Default,
            defaultValueFactory: _ => WebPropertyValue.String("", 65536),
            eventOnly: false,
            addsVersionRequest: true,
            maximumStringLength: 65536,
            category: "MarkdownViewer",
            documentationText: "MarkdownStyleName"));

        // This is the only integer entry that gives an explicit upper bound, allowing 0 through
        // Int32.MaxValue. The defaultValueSummary text documents 0 as turning remote images off;
        // the default itself comes from the factory, 20971520.
        properties.Add(new(
            "MaximumImageDownloadSize",
            "maximumImageDownloadSize",
            WebControlValueKind.Integer,
            WebControlPropertyEditorKind.Integer,
            defaultValueFactory: _ => WebPropertyValue.Integer(20971520),
            eventOnly: false,
            defaultMinimum: 0,
            defaultMaximum: Int32.MaxValue,
            addsVersionRequest: true,
            maximumStringLength: 65536,
            category: "MarkdownViewer",
            documentationText: "MaximumImageDownloadSize",
            defaultValueSummary: "0 = no remote images"));

        // ScrollX and ScrollY share one template. The keys are derived as "scrollX" and "scrollY",
        // both default to 0 and both have a minimum of 0.
        foreach (var name in new[] { "ScrollX", "ScrollY" }) {
            // These descriptors do not set readOnly, unlike the text outputs below, so both scroll
            // values stay settable.
            properties.Add(new(
                name,
                char.ToLowerInvariant(name[0]) + name[1..],
                WebControlValueKind.Integer,
                WebControlPropertyEditorKind.Integer,
                defaultValueFactory: _ => WebPropertyValue.Integer(0),
                eventOnly: false,
                defaultMinimum: 0,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: name));
        }

        // These four string outputs are the only entries marked readOnly, and the only ones that
        // pass orientationAware false. Because the key rule lowercases only the first letter, the
        // keys come out as "hTML", "hTMLDocument", "plainText" and "selectedText". Any code that
        // looks these properties up by key has to use those exact spellings.
        foreach (var name in new[] { "HTML", "HTMLDocument", "PlainText", "SelectedText" }) {
            // Each output uses the multiline editor, an empty default and a 65536 length limit,
            // the same limit given to maximumStringLength.
            properties.Add(new(
                name,
                char.ToLowerInvariant(name[0]) + name[1..],
                WebControlValueKind.String,
                WebControlPropertyEditorKind.MultilineText,
                defaultValueFactory: _ => WebPropertyValue.String("", 65536),
                eventOnly: false,
                orientationAware: false,
                addsVersionRequest: true,
                maximumStringLength: 65536,
                category: "MarkdownViewer",
                documentationText: name,
                readOnly: true));
        }

        // The list now holds 43 descriptors in this order: 21 hand-written entries, 14 palette
        // colours, MarkdownStyleName, MaximumImageDownloadSize, ScrollX, ScrollY, then HTML,
        // HTMLDocument, PlainText and SelectedText. Inserting an entry earlier in the method
        // shifts the position of every entry after it.
        return properties;
    }

    /// <summary>
    /// Returns a new array of named tuples on each call. Property supplies both the descriptor name
    /// and, through the first-letter rule, its key. LightHex supplies only the default colour
    /// returned by that descriptor's factory. The method is read only by the loop in
    /// MarkdownViewerProperties.
    /// </summary>
    static (string Property, string LightHex)[] MarkdownViewerPaletteColourDefaults() {
        // The array order fixes the order in which the palette descriptors appear in the property
        // list. Every name here is non-empty, as the key derivation requires.
        return new[] {
            ("BorderColour", "#D1D5DB"),
            ("TextColour", "#111827"),
            ("HeadingColour", "#111827"),
            ("LinkColour", "#2563EB"),
            ("VisitedLinkColour", "#7C3AED"),
            ("StrongColour", "#111827"),
            ("EmphasisColour", "#374151"),
            ("InlineCodeTextColour", "#B91C1C"),
            ("InlineCodeBackgroundColour", "#F3F4F6"),
            ("CodeBlockBackgroundColour", "#F9FAFB"),
            ("CodeBlockBorderColour", "#E5E7EB"),
            ("BlockquoteBorderColour", "#D1D5DB"),
            ("BlockquoteTextColour", "#4B5563"),
            ("RuleColour", "#E5E7EB")
        };
    }
}
