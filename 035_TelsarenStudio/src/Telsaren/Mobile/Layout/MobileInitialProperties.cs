// The initial (designer-authored) properties of each mobile control type (namespace Telsaren.Mobile.Layout),
// written from the Studio's callers: the layout serializer, the generated page initialiser, the
// inspector and the designer preview. Values are stored as canonical invariant text.
using System.Globalization;

namespace Telsaren.Mobile.Layout;

/// <summary>One authorable property of a control type.</summary>
public sealed class MobileInitialPropertyDescriptor
{
    /// <summary>
    /// Every member is get-only, and the tables below reuse the same descriptor instances across
    /// control types, so one descriptor can be shared freely. Section defaults to Properties.
    /// </summary>
    public MobileInitialPropertyDescriptor(string name, MobileInitialPropertyKind kind, string defaultValue,
        string label = "", string[]? choices = null, string? enumType = null, string section = "Properties")
    {
        Section = section;
        Name = name;
        Kind = kind;
        DefaultValue = defaultValue;
        // An empty label falls back to the property name. The helper factories pass no label, so
        // everything they build shows under its own Name.
        Label = label.Length == 0 ? name : label;
        // A flag's choices are False and True (the inspector shows them as a checkbox); a kind
        // with no list of values has none (the inspector shows a text field).
        Choices = choices ?? (kind == MobileInitialPropertyKind.Boolean ? ["False", "True"] : null);
        EnumType = enumType;
    }

    /// <summary>
    /// Key of the property in a control's InitialProperties. ValueFor(control, name) matches it
    /// ordinally, so the case must be exact.
    /// </summary>
    public string Name { get; }
    public MobileInitialPropertyKind Kind { get; }
    /// <summary>
    /// Canonical text used when a control has not authored the property. An empty default on an
    /// Integer property lets Canonicalise accept empty input, and the Colour helper always gives an
    /// empty default.
    /// </summary>
    public string DefaultValue { get; }
    public string Label { get; }

    /// <summary>The inspector section the property is listed under.</summary>
    public string Section { get; }

    /// <summary>The allowed values of an enum property, in ordinal order; False and True for a flag; null for other kinds.</summary>
    public string[]? Choices { get; }

    /// <summary>The Telsaren enum an enum property's value is written with.</summary>
    public string? EnumType { get; }

    /// <summary>The XML attribute that stores the property: its name with a lower-case first letter.</summary>
    public string Attribute => char.ToLowerInvariant(Name[0]) + Name[1..];

    /// <summary>Returns the canonical text of <paramref name="value"/>; throws FormatException when it is not valid.</summary>
    public string Canonicalise(string value)
    {
        // Dispatches on Kind. Each branch parses with the invariant culture and rewrites to one
        // spelling, so equal values compare equal as stored text. For example "true" becomes
        // "True", "1.50" becomes "1.5" and "#ff112233" becomes "#112233".
        switch (Kind)
        {
            case MobileInitialPropertyKind.Boolean:
                // bool.TryParse ignores case and surrounding white space, and flag.ToString always
                // yields True or False.
                if (!bool.TryParse(value, out var flag)) throw new FormatException($"{Name} must be True or False, not '{value}'.");
                return flag.ToString();
            case MobileInitialPropertyKind.Number:
                // Float style accepts exponents such as "1e3". The invariant culture's NaN and
                // infinity symbols also parse, so IsFinite rejects those separately.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
                    throw new FormatException($"{Name} must be a finite number, not '{value}'.");
                // R writes text that parses back to the same double, matching how the Number
                // helper writes defaults.
                return number.ToString("R", CultureInfo.InvariantCulture);
            case MobileInitialPropertyKind.Integer:
                // Empty text is kept only when the default is also empty, as for SelectedRowIndex.
                // For Hour, whose default is "0", empty text reaches TryParse and throws.
                if (value.Length == 0 && DefaultValue.Length == 0) return "";
                // Integer style allows surrounding white space and a leading sign, so " +007 "
                // becomes "7". Anything outside the Int32 range fails.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                    throw new FormatException($"{Name} must be a whole number, not '{value}'.");
                return integer.ToString(CultureInfo.InvariantCulture);
            case MobileInitialPropertyKind.Colour:
                // An empty colour stays empty, which is the default every Colour property gets.
                if (value.Length == 0) return "";
                if (!MobileInitialProperties.TryParseColour(value, out var colour))
                    throw new FormatException($"{Name} must be a colour such as #RRGGBB or #AARRGGBB, not '{value}'.");
                // The round trip through ARGB upper-cases the digits and drops an opaque alpha, so
                // "#FFabcdef" is stored as "#ABCDEF".
                return MobileInitialProperties.ColourHex(colour);
            case MobileInitialPropertyKind.Date:
                if (value.Length == 0) return "";
                // The exact format rejects a one-digit month or day and any time part.
                // Reformatting keeps the stored text identical to the accepted input.
                if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    throw new FormatException($"{Name} must be a date written yyyy-MM-dd, not '{value}'.");
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            case MobileInitialPropertyKind.CoreEnum or MobileInitialPropertyKind.WidgetEnum:
                // Choices match without regard to case and the listed spelling is returned, so
                // "centre" becomes "Centre" for TextAlignment. The Choice helper always supplies
                // Choices for WidgetEnum properties.
                return Choices!.FirstOrDefault(choice => choice.Equals(value, StringComparison.OrdinalIgnoreCase))
                    ?? throw new FormatException($"{Name} must be one of {string.Join(", ", Choices)}, not '{value}'.");
            case MobileInitialPropertyKind.StringList or MobileInitialPropertyKind.Tree:
                // CRLF is replaced before a lone CR, so a Windows line break becomes one \n rather
                // than two.
                return value.Replace("\r\n", "\n").Replace('\r', '\n');
            default:
                // Other kinds used here, such as String, MultilineText, SystemSymbol and
                // ImageAsset, are stored exactly as given.
                return value;
        }
    }
}

/// <summary>
/// Holds per-type tables of descriptors, lookups that fall back to defaults, and the colour parse
/// and write pair that Canonicalise relies on.
/// </summary>
public static class MobileInitialProperties
{
    /// <summary>
    /// These factories write each default in the same canonical form Canonicalise produces:
    /// bool.ToString gives True or False, and Number uses R with the invariant culture.
    /// </summary>
    private static MobileInitialPropertyDescriptor Text(string name, string defaultValue = "") =>
        new(name, MobileInitialPropertyKind.String, defaultValue);
    private static MobileInitialPropertyDescriptor Flag(string name, bool defaultValue) =>
        new(name, MobileInitialPropertyKind.Boolean, defaultValue.ToString());
    private static MobileInitialPropertyDescriptor Number(string name, double defaultValue) =>
        new(name, MobileInitialPropertyKind.Number, defaultValue.ToString("R", CultureInfo.InvariantCulture));
    private static MobileInitialPropertyDescriptor Integer(string name, string defaultValue) =>
        new(name, MobileInitialPropertyKind.Integer, defaultValue);
    /// <summary>
    /// The first listed choice is the default, so order matters. Stretch starts at Uniform, while
    /// BackdropStretch, with the same enum type, starts at UniformToFill.
    /// </summary>
    private static MobileInitialPropertyDescriptor Choice(string name, string enumType, params string[] choices) =>
        new(name, MobileInitialPropertyKind.WidgetEnum, choices[0], choices: choices, enumType: enumType);
    private static MobileInitialPropertyDescriptor Colour(string name) => new(name, MobileInitialPropertyKind.Colour, "");

    /// <summary>
    /// Spread at the front of every table entry except Timer's, and returned alone by ForType for a
    /// type with no entry.
    /// </summary>
    private static readonly MobileInitialPropertyDescriptor[] Common =
    [
        Flag("Visible", true), Flag("Enabled", true), Text("Tag"), Text("AccessibleName"), Text("AccessibleHint")
    ];

    private static readonly MobileInitialPropertyDescriptor[] TextStyling =
    [
        Colour("TextColour"),
        Choice("TextAlignment", "TextAlignment", "Leading", "Centre", "Trailing"),
        Choice("TextStyle", "TextStyle", "Body", "Title", "Headline", "Subheadline", "Caption", "Footnote")
    ];

    /// <summary>
    /// Shared by TextField, SecureTextField and TextArea; those types add their own flags after it.
    /// </summary>
    private static readonly MobileInitialPropertyDescriptor[] TextEntry =
    [
        Text("Text"), Text("PlaceholderText"), Integer("MaximumCharactersAllowed", "0"), Flag("ReadOnly", false),
        Flag("HasClearButton", true), Flag("ClearOnReturn", false), Flag("AllowFocusRing", true),
        Choice("KeyboardType", "KeyboardType", "Default", "Email", "Number", "Decimal", "Phone", "URL"),
        Choice("ReturnKey", "ReturnKey", "Default", "Done", "Go", "Next", "Search", "Send"),
        Colour("TextColour")
    ];

    /// <summary>
    /// Array order is the order ForType reports and the order properties are written in. Each entry
    /// is built once in the static initialiser. Timer has no Visible or Enabled because it does not
    /// spread Common.
    /// </summary>
    private static readonly Dictionary<MobileLayoutControlType, MobileInitialPropertyDescriptor[]> ByType = new()
    {
        [MobileLayoutControlType.Label] = [.. Common, Text("Text"), .. TextStyling],
        [MobileLayoutControlType.Text] = [.. Common, Text("Text"), .. TextStyling],
        [MobileLayoutControlType.Button] =
        [
            .. Common, Text("Text"), new("Symbol", MobileInitialPropertyKind.SystemSymbol, ""),
            Choice("SymbolPosition", "SymbolPosition", "Leading", "Trailing", "Top"), Flag("Borderless", false),
            Flag("AllowFocus", true), Colour("TextColour")
        ],
        [MobileLayoutControlType.TextField] = [.. Common, .. TextEntry],
        [MobileLayoutControlType.SecureTextField] = [.. Common, .. TextEntry, Flag("Password", true)],
        [MobileLayoutControlType.TextArea] = [.. Common, .. TextEntry, Flag("Multiline", true), Number("PreferredHeight", 120)],
        [MobileLayoutControlType.Slider] = [.. Common, Number("Minimum", 0), Number("Maximum", 100), Number("Value", 0), Flag("Indeterminate", false)],
        [MobileLayoutControlType.Steps] = [.. Common, Number("Minimum", 0), Number("Maximum", 100), Number("Value", 0)],
        [MobileLayoutControlType.TimePicker] =
        [
            .. Common, Integer("Hour", "0"), Integer("Minute", "0"), Flag("Use24HourClock", true), Integer("MinuteIncrement", "1")
        ],
        [MobileLayoutControlType.Image] =
        [
            .. Common, new("Image", MobileInitialPropertyKind.ImageAsset, ""), Text("AlternativeText"),
            Choice("Stretch", "Stretch", "Uniform", "UniformToFill", "Fill", "None"),
            Choice("ImageAlignment", "ImageAlignment", "Centre", "Leading", "Trailing", "Top", "Bottom")
        ],
        [MobileLayoutControlType.ImageView] = [.. Common, new("Image", MobileInitialPropertyKind.ImageAsset, ""), Text("AlternativeText")],
        [MobileLayoutControlType.AsyncImage] = [.. Common, Text("AlternativeText")],
        [MobileLayoutControlType.Backdrop] =
        [
            .. Common, new("Backdrop", MobileInitialPropertyKind.ImageAsset, ""),
            Choice("BackdropStretch", "Stretch", "UniformToFill", "Uniform", "Fill", "None")
        ],
        [MobileLayoutControlType.Canvas] =
        [
            .. Common, Number("PreferredHeight", 200),
            Choice("WebCanvasExecution", "WebCanvasExecution", "Automatic", "Client", "Server"), Integer("WebCanvasContractVersion", "1")
        ],
        [MobileLayoutControlType.MarkdownView] =
        [
            .. Common, new("MarkdownText", MobileInitialPropertyKind.MultilineText, ""), Number("PreferredHeight", 200),
            Flag("OpenLinksInBrowser", true), Flag("PreserveScrollPosition", true), Flag("FillRemainingHeight", false)
        ],
        [MobileLayoutControlType.OptionsList] =
            [.. Common, new("Rows", MobileInitialPropertyKind.StringList, ""), Integer("SelectedRowIndex", "")],
        [MobileLayoutControlType.TabBar] =
            [.. Common, new("Rows", MobileInitialPropertyKind.StringList, ""), Integer("SelectedRowIndex", "")],
        [MobileLayoutControlType.List] =
            [.. Common, new("Rows", MobileInitialPropertyKind.StringList, ""), Integer("SelectedRowIndex", "")],
        [MobileLayoutControlType.ListView] =
            [.. Common, new("Rows", MobileInitialPropertyKind.StringList, ""), Integer("SelectedRowIndex", "")],
        [MobileLayoutControlType.TreeView] = [.. Common, new("Nodes", MobileInitialPropertyKind.Tree, "")],
        [MobileLayoutControlType.Tree] = [.. Common, new("Nodes", MobileInitialPropertyKind.Tree, "")],
        [MobileLayoutControlType.Expander] = [.. Common, Text("Text"), Flag("Checked", false)],
        [MobileLayoutControlType.Timer] = [Number("Interval", 1), Flag("StartsAutomatically", false), Text("Tag")]
    };

    /// <summary>The properties a control type authors, in the order they are written.</summary>
    public static IReadOnlyList<MobileInitialPropertyDescriptor> ForType(MobileLayoutControlType type) =>
        ByType.TryGetValue(type, out var properties) ? properties : Common;

    /// <summary>The stored value of a property, or its default when the control does not author it.</summary>
    public static string ValueFor(MobileLayoutControl control, MobileInitialPropertyDescriptor property) =>
        control.InitialProperties.TryGetValue(property.Name, out var value) ? value : property.DefaultValue;

    /// <summary>The stored value of the named property, or its default; throws when the type has no such property.</summary>
    public static string ValueFor(MobileLayoutControl control, string name) =>
        ValueFor(control, ForType(control.Type).FirstOrDefault(property => property.Name == name)
            ?? throw new ArgumentException($"{control.Type} has no initial property {name}.", nameof(name)));

    /// <summary>A time picker's initial time, once its Hour or Minute is authored; null shows the current time.</summary>
    public static TimeSpan? TimePickerInitialTime(MobileLayoutControl control)
    {
        // A picker whose Hour and Minute are both absent from InitialProperties returns null even
        // though their defaults are "0". Only an authored value fixes the time.
        if (control.Type != MobileLayoutControlType.TimePicker
            || !control.InitialProperties.ContainsKey("Hour") && !control.InitialProperties.ContainsKey("Minute"))
        {
            return null;
        }

        // Whichever of the two is unauthored reads its default "0". Stored values are expected as
        // canonical integers and are clamped rather than rejected, so Hour 25 with Minute -3 gives
        // 23:00.
        var hour = int.Parse(ValueFor(control, "Hour"), CultureInfo.InvariantCulture);
        var minute = int.Parse(ValueFor(control, "Minute"), CultureInfo.InvariantCulture);
        return new TimeSpan(Math.Clamp(hour, 0, 23), Math.Clamp(minute, 0, 59), 0);
    }

    /// <summary>Reads #RRGGBB or #AARRGGBB into an ARGB value; anything else fails.</summary>
    public static bool TryParseColour(string? text, out long argb)
    {
        // Set to zero on every failure path, so callers never read a stale value.
        argb = 0;
        // Accepts only '#' followed by six or eight hex digits in either case. AllowHexSpecifier
        // takes no sign, prefix or white space, so "#+12345" and "#0x1234" fail.
        if (text is null || text.Length is not (7 or 9) || text[0] != '#'
            || !uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // Six digits get opaque alpha, so "#112233" gives 0xFF112233. Eight digits keep their own
        // alpha, so "#80112233" gives 0x80112233.
        argb = text.Length == 7 ? 0xFF000000u | value : value;
        return true;
    }

    /// <summary>Writes an ARGB value as #RRGGBB when opaque, else #AARRGGBB.</summary>
    public static string ColourHex(long argb)
    {
        // The cast keeps the low 32 bits, whose top byte is alpha. Opaque values print six digits
        // ("#112233") and others print eight ("#80112233"), always upper case, so TryParseColour
        // reads either back to the same value.
        var value = (uint)argb;
        return value >> 24 == 0xFF
            ? "#" + (value & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture)
            : "#" + value.ToString("X8", CultureInfo.InvariantCulture);
    }
}
