using Telsaren.Compiler;

namespace Telsaren.StdLib;

// The member lists the Web control catalogue names that no file held, written from the members the
// Web runtime (011: WebStdLib choice controls, WebTagFieldMethods, WebMarkdownViewerMethods)
// implements and fires.
public static partial class WebControlApiDescriptors
{
    private static ParameterDescriptor P(string name, TypeSymbol type) => new() { Name = name, Type = type };

    /// <summary>The rows, selection and change event RadioButtonGroup and PopupMenu share.</summary>
    private static IReadOnlyList<WebApiMemberDescriptor> ChoiceControlMembers(string control, string row) => new[]
    {
        WebApiMemberDescriptor.Property("RowCount", TypeSymbol.Integer, $"The number of {row}s in the {control}.", isReadOnly: true),
        WebApiMemberDescriptor.Property("SelectedRowIndex", TypeSymbol.Integer, $"The index of the selected {row}, or -1 when none is selected."),
        WebApiMemberDescriptor.Property("SelectedRowText", TypeSymbol.String, $"The text of the selected {row}, or an empty String.", isReadOnly: true),
        WebApiMemberDescriptor.Method("AddRow", TypeSymbol.Void, [P("text", TypeSymbol.String)], $"Appends a {row}."),
        WebApiMemberDescriptor.Method("AddRowAt", TypeSymbol.Void, [P("index", TypeSymbol.Integer), P("text", TypeSymbol.String)], $"Inserts a {row} at a zero-based index."),
        WebApiMemberDescriptor.Method("RemoveRow", TypeSymbol.Void, [P("index", TypeSymbol.Integer)], $"Removes the {row} at a zero-based index."),
        WebApiMemberDescriptor.Method("RemoveAllRows", TypeSymbol.Void, [], $"Removes every {row}."),
        WebApiMemberDescriptor.Method("RowTextAt", TypeSymbol.String, [P("index", TypeSymbol.Integer)], $"Returns the text of the {row} at a zero-based index."),
        WebApiMemberDescriptor.Event("ValueChanged", [P("text", TypeSymbol.String)], $"Fired with the selected text after the {control}'s selection changes."),
    };

    private static IReadOnlyList<WebApiMemberDescriptor> TagFieldMembers() => new[]
    {
        WebApiMemberDescriptor.Method("Constructor", TypeSymbol.TagField, [], "Creates a Web tag field."),
        WebApiMemberDescriptor.Property("Text", TypeSymbol.String, "The tags joined by \", \"; assigning parses the text into tags, replacing every tag."),
        WebApiMemberDescriptor.Property("PlaceholderText", TypeSymbol.String, "The hint shown when the field is empty."),
        WebApiMemberDescriptor.Property("ReadOnly", TypeSymbol.Boolean, "Whether the user can add or remove tags."),
        WebApiMemberDescriptor.Property("Multiline", TypeSymbol.Boolean, "Whether tags wrap onto more lines."),
        WebApiMemberDescriptor.Property("TagsHaveCloseButton", TypeSymbol.Boolean, "Whether each tag shows a button that removes it."),
        WebApiMemberDescriptor.Property("ParseOnComma", TypeSymbol.Boolean, "Whether typing a comma ends a tag."),
        WebApiMemberDescriptor.Property("AllowDuplicates", TypeSymbol.Boolean, "Whether the same text may be added twice."),
        WebApiMemberDescriptor.Property("MaximumTags", TypeSymbol.Integer, "The most tags accepted, or zero for no limit."),
        WebApiMemberDescriptor.Property("SuggestionMinimumLength", TypeSymbol.Integer, "How many characters are typed before suggestions are requested."),
        WebApiMemberDescriptor.Property("TagBackgroundColour", TypeSymbol.Colour, "The background of each tag."),
        WebApiMemberDescriptor.Property("TagTextColour", TypeSymbol.Colour, "The text colour of each tag."),
        WebApiMemberDescriptor.Property("SelectionBackground", TypeSymbol.Colour, "The background of selected text."),
        WebApiMemberDescriptor.Property("SelectionText", TypeSymbol.Colour, "The colour of selected text."),
        WebApiMemberDescriptor.Property("HasSelectionBackground", TypeSymbol.Boolean, "Whether SelectionBackground replaces the theme's."),
        WebApiMemberDescriptor.Property("HasSelectionText", TypeSymbol.Boolean, "Whether SelectionText replaces the theme's."),
        WebApiMemberDescriptor.Property("TagCount", TypeSymbol.Integer, "The number of tags.", isReadOnly: true),
        WebApiMemberDescriptor.Method("AddTag", TypeSymbol.Integer, [P("text", TypeSymbol.String)], "Adds a tag and returns its index; -2 when TagParsing rejected it, Nothing when it was not added."),
        WebApiMemberDescriptor.Method("AddTag", TypeSymbol.Integer, [P("text", TypeSymbol.String), P("data", TypeSymbol.Object)], "Adds a tag with its data and returns its index, or Nothing when it was not added."),
        WebApiMemberDescriptor.Method("TagText", TypeSymbol.String, [P("index", TypeSymbol.Integer)], "Returns the text of the tag at a zero-based index."),
        WebApiMemberDescriptor.Method("SetTagText", TypeSymbol.Void, [P("index", TypeSymbol.Integer), P("text", TypeSymbol.String)], "Replaces the text of the tag at a zero-based index."),
        WebApiMemberDescriptor.Method("TagData", TypeSymbol.Object, [P("index", TypeSymbol.Integer)], "Returns the data of the tag at a zero-based index, or Nothing."),
        WebApiMemberDescriptor.Method("SetTagData", TypeSymbol.Void, [P("index", TypeSymbol.Integer), P("data", TypeSymbol.Object)], "Sets the data of the tag at a zero-based index."),
        WebApiMemberDescriptor.Method("IndexOf", TypeSymbol.Integer, [P("text", TypeSymbol.String)], "Returns the index of the first tag with this text, or -1."),
        WebApiMemberDescriptor.Method("IndexOf", TypeSymbol.Integer, [P("text", TypeSymbol.String), P("ignoreCase", TypeSymbol.Boolean)], "Returns the index of the first tag with this text, ignoring case when asked, or -1."),
        WebApiMemberDescriptor.Method("IndexOfTagData", TypeSymbol.Integer, [P("data", TypeSymbol.Object)], "Returns the index of the first tag with this data, or -1."),
        WebApiMemberDescriptor.Method("RemoveTag", TypeSymbol.Void, [P("index", TypeSymbol.Integer)], "Removes the tag at a zero-based index."),
        WebApiMemberDescriptor.Method("RemoveAllTags", TypeSymbol.Void, [], "Removes every tag."),
        WebApiMemberDescriptor.Method("AddSuggestion", TypeSymbol.Void, [P("text", TypeSymbol.String)], "Adds a suggestion offered while typing."),
        WebApiMemberDescriptor.Method("RemoveAllSuggestions", TypeSymbol.Void, [], "Removes every suggestion."),
        WebApiMemberDescriptor.Event("Changed", [], "Fired after the tags change."),
        WebApiMemberDescriptor.Event("TagAdded", [P("index", TypeSymbol.Integer)], "Fired after a tag is added."),
        WebApiMemberDescriptor.Event("TagRemoved", [P("index", TypeSymbol.Integer), P("viaCloseButton", TypeSymbol.Boolean)], "Fired after a tag is removed."),
        WebApiMemberDescriptor.Event("TagsCleared", [], "Fired after every tag is removed."),
        WebApiMemberDescriptor.Event("TagPressed", [P("index", TypeSymbol.Integer)], "Fired when the user presses a tag."),
        WebApiMemberDescriptor.Event("TagParsing", [P("text", TypeSymbol.String)], "Fired before a tag is added; return False to reject it.", TypeSymbol.Boolean),
        WebApiMemberDescriptor.Event("SuggestionNeeded", [P("text", TypeSymbol.String)], "Fired while typing; return the suggestions for the text.", TypeSymbol.ArrayOf(TypeSymbol.String)),
    };

    private static IReadOnlyList<WebApiMemberDescriptor> MarkdownViewerMembers()
    {
        var members = new List<WebApiMemberDescriptor>
        {
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.MarkdownViewer, [], "Creates a Web Markdown viewer."),
            WebApiMemberDescriptor.Property("MarkdownText", TypeSymbol.String, "The Markdown shown, up to 1048576 characters."),
            WebApiMemberDescriptor.Property("BasePath", TypeSymbol.String, "The path relative image and link addresses resolve against, such as \"images/\"."),
            WebApiMemberDescriptor.Property("MaximumImageDownloadSize", TypeSymbol.Integer, "The largest image, in bytes, the viewer downloads."),
            WebApiMemberDescriptor.Property("MarkdownStyleName", TypeSymbol.String, "The name of the Markdown style used."),
            WebApiMemberDescriptor.Property("CodeFontName", TypeSymbol.String, "The font of code spans and blocks."),
            WebApiMemberDescriptor.Property("AllowRawHTML", TypeSymbol.Boolean, "Whether HTML inside the Markdown is rendered."),
            WebApiMemberDescriptor.Property("NativeExternalLinks", TypeSymbol.Boolean, "Whether external links open without raising LinkPressed."),
            WebApiMemberDescriptor.Property("OpenLinksInBrowser", TypeSymbol.Boolean, "Whether pressed links open in the browser."),
            WebApiMemberDescriptor.Property("PreserveScrollPosition", TypeSymbol.Boolean, "Whether the scroll position is kept when the Markdown changes."),
            WebApiMemberDescriptor.Property("SelectionEnabled", TypeSymbol.Boolean, "Whether the user can select text."),
            WebApiMemberDescriptor.Property("WrapText", TypeSymbol.Boolean, "Whether long lines wrap."),
            WebApiMemberDescriptor.Property("HasBorder", TypeSymbol.Boolean, "Whether a border is drawn."),
            WebApiMemberDescriptor.Property("Padding", TypeSymbol.Integer, "The space inside the border."),
            WebApiMemberDescriptor.Property("BorderThickness", TypeSymbol.Integer, "The border's thickness."),
            WebApiMemberDescriptor.Property("CornerRadius", TypeSymbol.Integer, "The border's corner radius."),
            WebApiMemberDescriptor.Property("ScrollX", TypeSymbol.Integer, "The horizontal scroll position."),
            WebApiMemberDescriptor.Property("ScrollY", TypeSymbol.Integer, "The vertical scroll position."),
            WebApiMemberDescriptor.Property("BaseFontSize", TypeSymbol.Double, "The size of body text."),
            WebApiMemberDescriptor.Property("LineSpacing", TypeSymbol.Double, "The spacing between lines."),
            WebApiMemberDescriptor.Property("CodeFontSize", TypeSymbol.Double, "The size of code text."),
        };
        for (var level = 1; level <= 4; level++)
            members.Add(WebApiMemberDescriptor.Property($"Heading{level}Scale", TypeSymbol.Double, $"The size of level {level} headings relative to body text."));
        foreach (var name in new[] { "BackgroundColour", "BorderColour", "TextColour", "HeadingColour", "LinkColour", "VisitedLinkColour",
                     "StrongColour", "EmphasisColour", "InlineCodeTextColour", "InlineCodeBackgroundColour", "CodeBlockBackgroundColour",
                     "CodeBlockBorderColour", "BlockquoteBorderColour", "BlockquoteTextColour", "RuleColour", "SelectionColour" })
            members.Add(WebApiMemberDescriptor.Property(name, TypeSymbol.Colour, $"The {name} of the rendered Markdown; ResetColourOverrides restores the theme's."));
        foreach (var name in new[] { "HTML", "HTMLDocument", "PlainText", "SelectedText" })
            members.Add(WebApiMemberDescriptor.Property(name, TypeSymbol.String, $"The rendered document as {name}.", isReadOnly: true));
        foreach (var (name, type, description) in new[]
                 {
                     ("Clear", TypeSymbol.Void, "Removes the Markdown."),
                     ("ClearSelection", TypeSymbol.Void, "Clears the selected text."),
                     ("CopySelectedText", TypeSymbol.Void, "Copies the selected text to the clipboard."),
                     ("RefreshMarkdown", TypeSymbol.Void, "Renders the Markdown again."),
                     ("ResetColourOverrides", TypeSymbol.Void, "Restores every colour to the theme's."),
                     ("ScrollToTop", TypeSymbol.Void, "Scrolls to the top."),
                     ("SelectAll", TypeSymbol.Void, "Selects all the text."),
                     ("ToHTML", TypeSymbol.String, "Returns the rendered HTML fragment."),
                     ("ToHTMLDocument", TypeSymbol.String, "Returns the rendered HTML document."),
                     ("ToPlainText", TypeSymbol.String, "Returns the rendered plain text."),
                 })
            members.Add(WebApiMemberDescriptor.Method(name, type, [], description));
        members.Add(WebApiMemberDescriptor.Event("LinkPressed", [P("url", TypeSymbol.String)], "Fired when a link is pressed; return True when handled.", TypeSymbol.Boolean));
        members.Add(WebApiMemberDescriptor.Event("Rendered", [], "Fired after the Markdown is rendered."));
        members.Add(WebApiMemberDescriptor.Event("RenderFailed", [P("message", TypeSymbol.String)], "Fired when the Markdown cannot be rendered."));
        members.Add(WebApiMemberDescriptor.Event("SelectedTextChanged", [], "Fired after the selected text changes."));
        members.Add(WebApiMemberDescriptor.Event("CopyActionCompleted", [P("result", TypeSymbol.MarkdownCopyResult)], "Fired when a copy action ends."));
        return members;
    }
}
