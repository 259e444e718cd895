using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Models;

/// <summary>
/// The shared helpers of the generated designer, web and mobile layout code: literals, unique
/// generated names, the designer class and its constructors, and the segments that map generated
/// lines back out of a source.
/// </summary>
public partial class TelsarenSolution
{
    internal const string GeneratedDesignerLayoutSourcePrefix = "<generated: designer layout ";
    internal const string GeneratedWebLayoutSourcePrefix = "<generated: web layout ";
    internal const string GeneratedMobileLayoutSourcePrefix = "<generated: mobile layout ";
    internal const string GeneratedNamespaceWrapperSourceName = "<generated: namespace>";
    private const string GeneratedWebLayoutInitialiserName = "__TelsarenStudioInitialiseWebLayout";
    private const string GeneratedWebInitialisedPropertyName = "__TelsarenStudioWebLayoutInitialised";
    private const string GeneratedWebTimerCleanupHelperBaseName = "__TelsarenStudioWebTimerCleanup";

    /// <summary>Escapes text for a Telsaren string literal.</summary>
    public static string EscapeString(string value) => value
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("\"", "\\\"", StringComparison.Ordinal)
        .Replace("\0", "\\0", StringComparison.Ordinal)
        .Replace("\r", "\\r", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal)
        .Replace("\t", "\\t", StringComparison.Ordinal);

    /// <summary>A double as a Telsaren literal: invariant, round-trip, always with a decimal point.</summary>
    private static string FormatDouble(double value)
    {
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        return text.Contains('.') || text.Contains('E') || !double.IsFinite(value) ? text : text + ".0";
    }

    /// <summary>A colour text (#RRGGBB or #AARRGGBB) as a Colour literal; unreadable text is opaque black.</summary>
    private static string FormatColourLiteral(string? value)
    {
        var text = value?.Trim() ?? "";
        if (!(text.Length is 7 or 9 && text[0] == '#'
            && uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var argb)))
        {
            argb = 0xFF000000;
        }
        else if (text.Length == 7)
        {
            argb |= 0xFF000000;
        }

        return FormatColourLiteral(unchecked((int)argb));
    }

    /// <summary>An ARGB colour as a Colour literal: Colour.RGB when opaque, else Colour.RGBA.</summary>
    private static string FormatColourLiteral(int argb)
    {
        var a = (argb >>> 24) & 0xFF;
        var r = (argb >>> 16) & 0xFF;
        var g = (argb >>> 8) & 0xFF;
        var b = argb & 0xFF;
        return a == 0xFF ? $"Colour.RGB({r}, {g}, {b})" : $"Colour.RGBA({r}, {g}, {b}, {a})";
    }

    /// <summary>An event handler's display name: "Button1_Pressed" reads "Button1.Pressed".</summary>
    public static string FormatEventHandlerName(string memberName)
    {
        var separator = memberName.LastIndexOf('_');
        return separator > 0 && separator < memberName.Length - 1
            ? memberName[..separator] + "." + memberName[(separator + 1)..]
            : memberName;
    }

    /// <summary>
    /// <paramref name="baseName"/>, or it with the lowest number appended that neither the context
    /// text nor the names already taken use.
    /// </summary>
    private static string GenerateUniqueGeneratedMemberName(string context, string baseName, params string[] taken)
    {
        bool Used(string name) =>
            taken.Contains(name, StringComparer.OrdinalIgnoreCase)
            || Regex.IsMatch(context, @"\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase);
        if (!Used(baseName)) return baseName;
        for (var number = 1; ; number++)
        {
            var candidate = baseName + number.ToString(CultureInfo.InvariantCulture);
            if (!Used(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Finds the class of a designer source: the text from its "Class Name" line to its "End Class",
    /// and the one-based number of the Class line.
    /// </summary>
    internal static bool TryGetDesignerClassSource(string code, string name, out string designerSource, out int beginLine)
    {
        designerSource = "";
        beginLine = 0;
        var opener = Regex.Match(code, @"^[ \t]*(?:(?:Public|Private|Protected|Friend|Partial|Shared|MustInherit|NotInheritable)[ \t]+)*Class[ \t]+"
            + Regex.Escape(name) + @"\b[^\r\n]*", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!opener.Success) return false;
        var closer = Regex.Match(code[opener.Index..], @"^[ \t]*End[ \t]+Class\b[^\r\n]*",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.RightToLeft);
        var end = closer.Success ? opener.Index + closer.Index + closer.Length : code.Length;
        designerSource = code[opener.Index..end];
        beginLine = CountLines(code[..opener.Index]);
        return true;
    }

    /// <summary>The members of a designer class, or null when the class cannot be parsed.</summary>
    private static ParsedSourceFile? ParseDesignerSource(SourceMemberParser parser, string designerSource)
    {
        try
        {
            return parser.Parse(designerSource);
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>True when a constructor can be called without arguments.</summary>
    private static bool ConstructorAcceptsNoArguments(MethodMemberInfo constructor) =>
        constructor.Parameters.All(parameter => parameter.IsOptional || parameter.IsParamArray);

    /// <summary>The offset of the start of the line after zero-based line <paramref name="lineIndex"/>.</summary>
    private static int GetIndexAfterLine(string code, int lineIndex)
    {
        var index = 0;
        for (var line = 0; line <= lineIndex; line++)
        {
            var next = code.IndexOf('\n', index);
            if (next < 0) return code.Length;
            index = next + 1;
        }
        return index;
    }

    /// <summary>The number of lines a generated block adds.</summary>
    private static int CountInsertedLines(string text) =>
        text.Length == 0 ? 0 : text.Count(character => character == '\n') + (text.EndsWith('\n') ? 0 : 1);

    /// <summary>A segment saying that <paramref name="insertedText"/>, put at <paramref name="offset"/>, is generated.</summary>
    private static NestedSourceSegment CreateGeneratedSegment(string code, int offset, string insertedText, string sourceName)
    {
        var lines = CountInsertedLines(insertedText);
        return new NestedSourceSegment(sourceName, CountLines(code[..offset]), lines, lines);
    }

    private static void AddGeneratedSegment(
        string fileName, NestedSourceSegment segment, Dictionary<string, List<NestedSourceSegment>> nestedSegments)
    {
        if (!nestedSegments.TryGetValue(fileName, out var segments))
            nestedSegments[fileName] = segments = [];
        segments.Add(segment);
    }

    /// <summary>
    /// Puts a call of the initialiser at the start of each constructor's body (after its opener
    /// line), each call a generated segment.
    /// </summary>
    private static string InjectDesignerInitialisationCalls(
        string code, IEnumerable<MethodMemberInfo> constructors, string initialiserName, string generatedToken,
        out List<NestedSourceSegment> segments) =>
        InjectInitialisationCalls(code, constructors, initialiserName + "()", generatedToken, out segments);

    /// <summary>As <see cref="InjectDesignerInitialisationCalls"/>, for web pages and web controls.</summary>
    private static string InjectWebInitialisationCalls(
        string code, IEnumerable<MethodMemberInfo> constructors, string initialiserName, string generatedToken,
        out List<NestedSourceSegment> segments) =>
        InjectInitialisationCalls(code, constructors, initialiserName + "()", generatedToken, out segments);

    private static string InjectInitialisationCalls(
        string code, IEnumerable<MethodMemberInfo> constructors, string call, string generatedToken,
        out List<NestedSourceSegment> segments)
    {
        segments = [];
        // Later constructors are patched first, so the offsets of earlier ones stay valid; the
        // segments are then listed in source order.
        var patched = code;
        foreach (var constructor in constructors.OrderByDescending(member => member.OpenerLine))
        {
            var offset = GetIndexAfterLine(patched, constructor.OpenerLine - 1);
            var text = call + "\n";
            segments.Insert(0, CreateGeneratedSegment(patched, offset, text, generatedToken));
            patched = patched.Insert(offset, text);
        }
        return patched;
    }

    private static bool IsType(DesignerControlViewModel control, params string[] types) =>
        types.Any(type => string.Equals(control.BaseControlType, type, StringComparison.OrdinalIgnoreCase));

    private static bool IsAudioPlayerControl(DesignerControlViewModel c) => IsType(c, "AudioPlayer");
    private static bool IsBackdropControl(DesignerControlViewModel c) => IsType(c, "Backdrop");
    private static bool IsButtonControl(DesignerControlViewModel c) => IsType(c, "Button");
    private static bool IsCalendarControl(DesignerControlViewModel c) => IsType(c, "Calendar");
    private static bool IsChartControl(DesignerControlViewModel c) => IsType(c, "Chart");
    private static bool IsColourPickerControl(DesignerControlViewModel c) => IsType(c, "ColourPicker");
    private static bool IsComboBoxControl(DesignerControlViewModel c) => IsType(c, "ComboBox", "PopupMenu");
    private static bool IsContainerControl(DesignerControlViewModel c) => IsType(c, "ContainerControl", "ScrollBox");
    private static bool IsDateTimePickerControl(DesignerControlViewModel c) => IsType(c, "DateTimePicker");
    private static bool IsGameCanvasControl(DesignerControlViewModel c) => IsType(c, "GameCanvas");
    private static bool IsGroupBoxControl(DesignerControlViewModel c) => IsType(c, "GroupBox");
    private static bool IsHTMLViewerControl(DesignerControlViewModel c) => IsType(c, "HTMLViewer");
    private static bool IsLabelControl(DesignerControlViewModel c) => IsType(c, "Label");
    private static bool IsLinkControl(DesignerControlViewModel c) => IsType(c, "Link");
    private static bool IsListBoxControl(DesignerControlViewModel c) => IsType(c, "ListBox");
    private static bool IsMarkdownViewerControl(DesignerControlViewModel c) => IsType(c, "MarkdownViewer");
    private static bool IsNumericTextFieldControl(DesignerControlViewModel c) => IsType(c, "NumericTextField");
    private static bool IsPdfViewerControl(DesignerControlViewModel c) => IsType(c, "PdfViewer");
    private static bool IsProgressBarControl(DesignerControlViewModel c) => IsType(c, "ProgressBar");
    private static bool IsSearchFieldControl(DesignerControlViewModel c) => IsType(c, "SearchField");
    private static bool IsSeparatorControl(DesignerControlViewModel c) => IsType(c, "Separator");
    private static bool IsShapeControl(DesignerControlViewModel c) => IsType(c, "Shape");
    private static bool IsSliderControl(DesignerControlViewModel c) => IsType(c, "Slider");
    private static bool IsSpinnerControl(DesignerControlViewModel c) => IsType(c, "Spinner");
    private static bool IsSplitterControl(DesignerControlViewModel c) => IsType(c, "Splitter");
    private static bool IsTabPanelControl(DesignerControlViewModel c) => IsType(c, "TabPanel", "PagePanel");
    private static bool IsTagFieldControl(DesignerControlViewModel c) => IsType(c, "TagField");
    private static bool IsTextAreaControl(DesignerControlViewModel c) => IsType(c, "TextArea");
    private static bool IsTextFieldControl(DesignerControlViewModel c) => IsType(c, "TextField");
    private static bool IsTimePickerControl(DesignerControlViewModel c) => IsType(c, "TimePicker");
    private static bool IsTreeViewControl(DesignerControlViewModel c) => IsType(c, "TreeView");
    private static bool IsVideoPlayerControl(DesignerControlViewModel c) => IsType(c, "VideoPlayer");

    /// <summary>Controls whose text the user types.</summary>
    private static bool IsTextInputControl(DesignerControlViewModel c) =>
        IsTextFieldControl(c) || IsTextAreaControl(c) || IsNumericTextFieldControl(c) || IsSearchFieldControl(c);

    /// <summary>Controls that show placeholder text while empty.</summary>
    private static bool IsPlaceholderTextControl(DesignerControlViewModel c) =>
        IsTextFieldControl(c) || IsTextAreaControl(c) || IsSearchFieldControl(c) || IsTagFieldControl(c) || IsComboBoxControl(c);

    /// <summary>Controls whose text can be aligned.</summary>
    private static bool IsTextAlignmentControl(DesignerControlViewModel c) =>
        IsLabelControl(c) || IsTextFieldControl(c) || IsTextAreaControl(c) || IsNumericTextFieldControl(c);

    /// <summary>Controls that paint a background colour of their own.</summary>
    private static bool IsBackgroundColourControl(DesignerControlViewModel c) =>
        IsLabelControl(c) || IsContainerControl(c) || IsGroupBoxControl(c) || IsTextInputControl(c) || IsListBoxControl(c)
        || IsTreeViewControl(c) || IsTabPanelControl(c) || IsType(c, "Canvas");
}

public partial class TelsarenSolution
{
    // The generated-variable names of the module being generated; each generating thread has its own.
    [ThreadStatic] private static HashSet<string>? _generatedVariableNames;
    [ThreadStatic] private static int _generatedVariableCounter;

    /// <summary>A Markdown viewer property is written when it differs from its default or was set explicitly.</summary>
    private static bool IsNonDefaultMarkdownProperty(DesignerControlViewModel c, string propertyName, bool differsFromDefault) =>
        IsMarkdownViewerControl(c) && (differsFromDefault || c.HasExplicitDesignerProperty(propertyName));

    /// <summary>A separator's line thickness; a non-positive or non-finite value is the default 1.</summary>
    private static double CoerceSeparatorThickness(double thickness) =>
        double.IsFinite(thickness) && thickness > 0 ? thickness : 1d;

    /// <summary>A splitter's bar thickness; a non-positive or non-finite value is the default 6.</summary>
    private static double CoerceSplitterThickness(double thickness) =>
        double.IsFinite(thickness) && thickness > 0 ? thickness : 6d;

    /// <summary>The CharacterCase member for a stored value; anything unknown is Normal.</summary>
    private static string NormaliseCharacterCase(string? value) =>
        new[] { "Normal", "UpperCase", "LowerCase" }.FirstOrDefault(name => string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
        ?? "Normal";

    /// <summary>An event declaration others may handle: public, or with no access modifier.</summary>
    private static bool IsPublicEventDefinition(MethodMemberInfo member) =>
        member.AccessModifier.Length == 0 || member.AccessModifier.Equals("Public", StringComparison.OrdinalIgnoreCase);

    /// <summary>A project control type and its project bases, nearest first; a cycle ends the chain.</summary>
    private static List<string> ResolveProjectInheritanceChain(string controlType, IReadOnlyDictionary<string, string> inheritanceMap)
    {
        var chain = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var current = controlType; !string.IsNullOrWhiteSpace(current) && seen.Add(current);
             current = inheritanceMap.TryGetValue(current, out var baseType) ? baseType : null)
        {
            chain.Add(current);
        }
        return chain;
    }
}

public partial class TelsarenSolution
{
    /// <summary>The built-in base of project components a designer holds without a view.</summary>
    private const string DesignerComponentBaseTypeName = "DesignerComponent";

    /// <summary>The names of the methods a user source declares, which generated code may wire as handlers.</summary>
    private static IReadOnlySet<string> GetHandlerDeclarations(string userSource) =>
        WebHandlerSource.DeclaredMethodNames(userSource);

    /// <summary>True when the source declares a method of that name.</summary>
    private static bool HasSubDeclaration(string code, string methodName) =>
        WebHandlerSource.DeclaredMethodNames(code).Contains(methodName);
}
