/*
 * Builds the table of property descriptors for the markdown viewer control as one private method
 * of a partial static class. The table starts with a fixed block of text, symbol, boolean, numeric
 * and colour entries. It then adds one colour entry per name that
 * WebMarkdownViewerMethods.ThemeColourProperties yields, each with separate light and dark values.
 * It ends with the style name, the image download limit, the two scroll offsets and four text
 * outputs. Every entry is tagged "MarkdownViewer", and the list order is the order in which the
 * entries are added.
 */
using System;
using System.Collections.Generic;
using Telsaren.StdLib.Web.MarkdownViewer;

namespace Telsaren.StdLib.Web.Controls;

public static partial class WebControlDescriptors
{
    /// <summary>
    /// Each call builds a new List and new descriptors, and PaletteColourAsWeb runs again for every
    /// theme name. The List is returned through its IReadOnlyList interface, so callers see only
    /// read access through the declared type. No state is kept between calls, so the result depends
    /// only on the constants here and on what WebMarkdownViewerMethods returns.
    /// </summary>
    private static IReadOnlyList<WebControlPropertyDescriptor> MarkdownViewerProperties()
    {
        // Every default factory below ignores its argument and returns a fresh WebPropertyValue on
        // each call. The same length figure is passed to WebPropertyValue.String and to the
        // descriptor, for example 2048 for BasePath and 256 for CodeFontName. CopyActionSymbol
        // passes SystemSymbolNames to both its Enum factory and the descriptor. It is also the
        // only fixed entry with true as its second flag. BasePath carries "images/" in the slot
        // where MaximumImageDownloadSize carries its note. Numeric entries fill different slots:
        // integers use 0L, while doubles use 1, 0 or 0.1 two positions later.
        var properties = new List<WebControlPropertyDescriptor>
        {
            new WebControlPropertyDescriptor("MarkdownText", "markdownText", WebControlValueKind.String, WebControlPropertyEditorKind.MultilineText,
                _ => WebPropertyValue.String("", 1048576), true, false, true, 1048576, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "MarkdownText", null, null),
            new WebControlPropertyDescriptor("CopyActionSymbol", "copyActionSymbol", WebControlValueKind.Enum, WebControlPropertyEditorKind.SystemSymbol,
                _ => WebPropertyValue.Enum("None", SystemSymbolNames), true, true, true, 65536, SystemSymbolNames, "SystemSymbol", null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "Copy Action Symbol", null, null),
            new WebControlPropertyDescriptor("BasePath", "basePath", WebControlValueKind.String, WebControlPropertyEditorKind.Text,
                _ => WebPropertyValue.String("", 2048), true, false, true, 2048, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "BasePath", "images/", null),
            new WebControlPropertyDescriptor("CodeFontName", "codeFontName", WebControlValueKind.String, WebControlPropertyEditorKind.FontName,
                _ => WebPropertyValue.String("Menlo, Consolas, monospace", 256), true, false, true, 256, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "CodeFontName", null, null),
            new WebControlPropertyDescriptor("AllowRawHTML", "allowRawHTML", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(false), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "AllowRawHTML", null, null),
            new WebControlPropertyDescriptor("NativeExternalLinks", "nativeExternalLinks", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(false), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "NativeExternalLinks", null, null),
            new WebControlPropertyDescriptor("OpenLinksInBrowser", "openLinksInBrowser", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(true), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "OpenLinksInBrowser", null, null),
            new WebControlPropertyDescriptor("PreserveScrollPosition", "preserveScrollPosition", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(true), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "PreserveScrollPosition", null, null),
            new WebControlPropertyDescriptor("SelectionEnabled", "selectionEnabled", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(true), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "SelectionEnabled", null, null),
            new WebControlPropertyDescriptor("WrapText", "wrapText", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(true), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "WrapText", null, null),
            new WebControlPropertyDescriptor("HasBorder", "hasBorder", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(false), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "HasBorder", null, null),
            new WebControlPropertyDescriptor("Padding", "padding", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer,
                _ => WebPropertyValue.Integer(8L), true, false, true, 65536, null, null, 0L, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "Padding", null, null),
            new WebControlPropertyDescriptor("BorderThickness", "borderThickness", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer,
                _ => WebPropertyValue.Integer(1L), true, false, true, 65536, null, null, 0L, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "BorderThickness", null, null),
            new WebControlPropertyDescriptor("CornerRadius", "cornerRadius", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer,
                _ => WebPropertyValue.Integer(0L), true, false, true, 65536, null, null, 0L, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "CornerRadius", null, null),
            new WebControlPropertyDescriptor("BaseFontSize", "baseFontSize", WebControlValueKind.Double, WebControlPropertyEditorKind.Double,
                _ => WebPropertyValue.Double(13d), true, false, true, 65536, null, null, null, null, 1d, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "BaseFontSize", null, null),
            new WebControlPropertyDescriptor("LineSpacing", "lineSpacing", WebControlValueKind.Double, WebControlPropertyEditorKind.Double,
                _ => WebPropertyValue.Double(2d), true, false, true, 65536, null, null, null, null, 0d, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "LineSpacing", null, null),
            new WebControlPropertyDescriptor("CodeFontSize", "codeFontSize", WebControlValueKind.Double, WebControlPropertyEditorKind.Double,
                _ => WebPropertyValue.Double(12d), true, false, true, 65536, null, null, null, null, 1d, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "CodeFontSize", null, null),
            new WebControlPropertyDescriptor("Heading1Scale", "heading1Scale", WebControlValueKind.Double, WebControlPropertyEditorKind.Double,
                _ => WebPropertyValue.Double(2d), true, false, true, 65536, null, null, null, null, 0.1, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "Heading1Scale", null, null),
            new WebControlPropertyDescriptor("Heading2Scale", "heading2Scale", WebControlValueKind.Double, WebControlPropertyEditorKind.Double,
                _ => WebPropertyValue.Double(1.6), true, false, true, 65536, null, null, null, null, 0.1, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "Heading2Scale", null, null),
            new WebControlPropertyDescriptor("Heading3Scale", "heading3Scale", WebControlValueKind.Double, WebControlPropertyEditorKind.Double,
                _ => WebPropertyValue.Double(1.3), true, false, true, 65536, null, null, null, null, 0.1, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "Heading3Scale", null, null),
            new WebControlPropertyDescriptor("Heading4Scale", "heading4Scale", WebControlValueKind.Double, WebControlPropertyEditorKind.Double,
                _ => WebPropertyValue.Double(1.1), true, false, true, 65536, null, null, null, null, 0.1, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "Heading4Scale", null, null),
            new WebControlPropertyDescriptor("BackgroundColour", "backgroundColour", WebControlValueKind.Colour, WebControlPropertyEditorKind.Colour,
                _ => WebPropertyValue.Colour("#00000000"), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "BackgroundColour", null, null),
            new WebControlPropertyDescriptor("SelectionColour", "selectionColour", WebControlValueKind.Colour, WebControlPropertyEditorKind.Colour,
                _ => WebPropertyValue.Colour("#3B82F666"), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "SelectionColour", null, null),
        };

        // Theme colour entries follow the fixed block in the order the collection yields them. An
        // empty collection adds nothing here, and the entries after this loop still follow in the
        // same order.
        foreach (string name in WebMarkdownViewerMethods.ThemeColourProperties)
        {
            // Both colours are resolved once per name, at build time, and captured by the lambdas
            // below. Because these locals are declared inside the loop body, each iteration's
            // lambdas see their own pair and not the last name's values.
            string light = WebMarkdownViewerMethods.PaletteColourAsWeb(name, false);
            // The second argument picks the dark palette. Its result is used only by the mode
            // lambda, and only when that lambda is asked for WebThemeMode.Dark.
            string dark = WebMarkdownViewerMethods.PaletteColourAsWeb(name, true);
            // The key is the name with its first character lowered invariantly, for example
            // "ScrollX" becomes "scrollX". An empty name would make name[0] throw. The static
            // default always uses the light colour. The final lambda returns dark only for
            // WebThemeMode.Dark and light for every other mode. Only entries added in this loop
            // pass a non-null value in that last slot.
            properties.Add(new WebControlPropertyDescriptor(name, char.ToLowerInvariant(name[0]) + name.Substring(1),
                WebControlValueKind.Colour, WebControlPropertyEditorKind.Colour,
                _ => WebPropertyValue.Colour(light), true, false, true, 65536, null, null, null, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", name, null,
                mode => mode == WebThemeMode.Dark ? dark : light));
        }

        // From here on, every entry passes false as its first flag, where all entries above pass
        // true.
        properties.Add(new WebControlPropertyDescriptor("MarkdownStyleName", "markdownStyleName", WebControlValueKind.String, WebControlPropertyEditorKind.Text,
            _ => WebPropertyValue.String("", 65536), false, false, true, 65536, null, null, null, null, null, null,
            false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "MarkdownStyleName", null, null));
        // The default 20971520 equals 20 × 1048576. This is the only entry that passes both
        // bounds-position values, 0L and 2147483647L (int.MaxValue), and the only one after the
        // fixed block with note text.
        properties.Add(new WebControlPropertyDescriptor("MaximumImageDownloadSize", "maximumImageDownloadSize", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer,
            _ => WebPropertyValue.Integer(20971520L), false, false, true, 65536, null, null, 0L, 2147483647L, null, null,
            false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", "MaximumImageDownloadSize", "0 = no remote images", null));

        // ScrollX and ScrollY get Integer entries defaulting to 0 with 0L in the same slot the
        // fixed integer entries use. Their keys come out as "scrollX" and "scrollY".
        foreach (string name in new[] { "ScrollX", "ScrollY" })
        {
            // The key derivation matches the theme loop, so a name added to this array gets a
            // camel-cased key in the same way.
            properties.Add(new WebControlPropertyDescriptor(name, char.ToLowerInvariant(name[0]) + name.Substring(1),
                WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer,
                _ => WebPropertyValue.Integer(0L), false, false, true, 65536, null, null, 0L, null, null, null,
                false, false, false, false, false, false, false, false, false, false, false, "MarkdownViewer", name, null, null));
        }

        // These four names produce the last entries in the list, in array order. Their keys are
        // "hTML", "hTMLDocument", "plainText" and "selectedText", because only the first character
        // is lowered.
        foreach (string name in new[] { "HTML", "HTMLDocument", "PlainText", "SelectedText" })
        {
            // These are the only entries in the table with true as the second value of the long
            // trailing flag run. They use the MultilineText editor with an empty default of length
            // 65536.
            properties.Add(new WebControlPropertyDescriptor(name, char.ToLowerInvariant(name[0]) + name.Substring(1),
                WebControlValueKind.String, WebControlPropertyEditorKind.MultilineText,
                _ => WebPropertyValue.String("", 65536), false, false, true, 65536, null, null, null, null, null, null,
                false, true, false, false, false, false, false, false, false, false, false, "MarkdownViewer", name, null, null));
        }

        // The returned order is: the fixed block, the theme colours, MarkdownStyleName,
        // MaximumImageDownloadSize, ScrollX, ScrollY, and then the four text entries.
        return properties;
    }
}
