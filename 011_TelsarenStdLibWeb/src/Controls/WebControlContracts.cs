/*
 * Describes one control property: its value kind, editor kind, limits, theme fallbacks and
 * inspector text, together with a factory that builds its default value from a control name. The
 * descriptor never changes after construction. WithDefaultValue returns a copy that keeps every
 * setting and swaps in a new factory. IsValid runs a value through a fixed series of checks and
 * returns false at the first one that fails, and font names are screened by a private helper. The
 * two records at the end hold, for a control event, its name, its values and its handler and
 * dispatch flags.
 */
namespace Telsaren.StdLib.Web.Controls;

/// <summary>Immutable runtime contract for a control-native state property.</summary>
public sealed class WebControlPropertyDescriptor
{
    /// <summary>Private member <c>_defaultValue</c>.</summary>
    private readonly Func<string, WebPropertyValue> _defaultValue;

    /// <summary>Creates a property descriptor.</summary>
    public WebControlPropertyDescriptor(
        string name,
        string layoutName,
        WebControlValueKind valueKind,
        WebControlPropertyEditorKind editorKind,
        Func<string, WebPropertyValue> defaultValue,
        bool isLayoutProperty = true,
        bool isRenderProperty = true,
        bool isLanguageVisible = true,
        int maximumStringLength = 65536,
        IReadOnlyList<string>? allowedEnumValues = null,
        string? enumTypeName = null,
        long? minimumIntegerValue = null,
        long? maximumIntegerValue = null,
        double? minimumDoubleValue = null,
        double? maximumDoubleValue = null,
        bool minimumDoubleExclusive = false,
        bool isReadonly = false,
        bool usesThemeForegroundWhenUnset = false,
        bool usesThemeBackgroundWhenUnset = false,
        bool usesThemeAccentWhenUnset = false,
        bool usesThemeBorderWhenUnset = false,
        bool allowsEmptyValue = false,
        bool requiresOpaqueColour = false,
        bool allowsLargeCollection = false,
        bool requiresValidLinkDestination = false,
        bool omitsDefaultFromLayout = false,
        string? inspectorSection = null,
        string? inspectorLabel = null,
        string? inspectorPlaceholder = null,
        Func<WebThemeMode, string>? paletteColourWhenUnset = null)
    {
        // The constructor stores every argument exactly as given and checks none of them, so
        // limits that contradict each other are accepted. For example, a minimum greater than the
        // maximum is kept, and IsValid will then reject every value of that kind.
        Name = name;
        LayoutName = layoutName;
        ValueKind = valueKind;
        EditorKind = editorKind;
        // The factory is not called here. DefaultValue calls it again on each use, passing the
        // control name, so one descriptor can give different defaults to different controls, and
        // nothing is cached between calls.
        _defaultValue = defaultValue;
        IsLayoutProperty = isLayoutProperty;
        IsRenderProperty = isRenderProperty;
        IsLanguageVisible = isLanguageVisible;
        // IsValid applies the 65536 default limit only to String values. Colour, Enum, font and
        // link values are not limited by it.
        MaximumStringLength = maximumStringLength;
        // A null list becomes an empty one, so the enum check in IsValid never reads a null
        // collection. The consequence is that an Enum property built without allowed values
        // rejects every value.
        AllowedEnumValues = allowedEnumValues ?? [];
        EnumTypeName = enumTypeName;
        MinimumIntegerValue = minimumIntegerValue;
        MaximumIntegerValue = maximumIntegerValue;
        MinimumDoubleValue = minimumDoubleValue;
        MaximumDoubleValue = maximumDoubleValue;
        // The exclusive flag changes only the lower double bound. The upper bound is always
        // inclusive.
        MinimumDoubleExclusive = minimumDoubleExclusive;
        IsReadonly = isReadonly;
        UsesThemeForegroundWhenUnset = usesThemeForegroundWhenUnset;
        UsesThemeBackgroundWhenUnset = usesThemeBackgroundWhenUnset;
        UsesThemeAccentWhenUnset = usesThemeAccentWhenUnset;
        UsesThemeBorderWhenUnset = usesThemeBorderWhenUnset;
        AllowsEmptyValue = allowsEmptyValue;
        RequiresOpaqueColour = requiresOpaqueColour;
        AllowsLargeCollection = allowsLargeCollection;
        RequiresValidLinkDestination = requiresValidLinkDestination;
        OmitsDefaultFromLayout = omitsDefaultFromLayout;
        InspectorSection = inspectorSection;
        InspectorLabel = inspectorLabel;
        InspectorPlaceholder = inspectorPlaceholder;
        // A palette function by itself makes UsesThemeColourWhenUnset true, even when all four
        // theme flags are false.
        PaletteColourWhenUnset = paletteColourWhenUnset;
    }

    /// <summary>Public member <c>Name</c>.</summary>
    public string Name { get; }

    /// <summary>Public member <c>LayoutName</c>.</summary>
    public string LayoutName { get; }

    /// <summary>Public member <c>ValueKind</c>.</summary>
    public WebControlValueKind ValueKind { get; }

    /// <summary>Public member <c>EditorKind</c>.</summary>
    public WebControlPropertyEditorKind EditorKind { get; }

    /// <summary>Public member <c>IsLayoutProperty</c>.</summary>
    public bool IsLayoutProperty { get; }

    /// <summary>Public member <c>IsRenderProperty</c>.</summary>
    public bool IsRenderProperty { get; }

    /// <summary>Public member <c>IsLanguageVisible</c>.</summary>
    public bool IsLanguageVisible { get; }

    /// <summary>Public member <c>MaximumStringLength</c>.</summary>
    public int MaximumStringLength { get; }

    /// <summary>Public member <c>AllowedEnumValues</c>.</summary>
    public IReadOnlyList<string> AllowedEnumValues { get; }

    /// <summary>Public member <c>EnumTypeName</c>.</summary>
    public string? EnumTypeName { get; }

    /// <summary>Public member <c>MinimumIntegerValue</c>.</summary>
    public long? MinimumIntegerValue { get; }

    /// <summary>Public member <c>MaximumIntegerValue</c>.</summary>
    public long? MaximumIntegerValue { get; }

    /// <summary>Public member <c>MinimumDoubleValue</c>.</summary>
    public double? MinimumDoubleValue { get; }

    /// <summary>Public member <c>MaximumDoubleValue</c>.</summary>
    public double? MaximumDoubleValue { get; }

    /// <summary>Public member <c>MinimumDoubleExclusive</c>.</summary>
    public bool MinimumDoubleExclusive { get; }

    /// <summary>Public member <c>IsReadonly</c>.</summary>
    public bool IsReadonly { get; }

    /// <summary>Public member <c>UsesThemeForegroundWhenUnset</c>.</summary>
    public bool UsesThemeForegroundWhenUnset { get; }

    /// <summary>Public member <c>UsesThemeBackgroundWhenUnset</c>.</summary>
    public bool UsesThemeBackgroundWhenUnset { get; }

    /// <summary>Public member <c>UsesThemeAccentWhenUnset</c>.</summary>
    public bool UsesThemeAccentWhenUnset { get; }

    /// <summary>Public member <c>UsesThemeBorderWhenUnset</c>.</summary>
    public bool UsesThemeBorderWhenUnset { get; }

    /// <summary>Optional palette colour chosen per theme mode when the property is unset.</summary>
    public Func<WebThemeMode, string>? PaletteColourWhenUnset { get; }

    /// <summary>Whether an unset value resolves to a theme colour.</summary>
    public bool UsesThemeColourWhenUnset =>
        UsesThemeForegroundWhenUnset ||
        UsesThemeBackgroundWhenUnset ||
        UsesThemeAccentWhenUnset ||
        UsesThemeBorderWhenUnset ||
        PaletteColourWhenUnset is not null;

    /// <summary>Whether an explicitly empty value is accepted.</summary>
    public bool AllowsEmptyValue { get; }

    /// <summary>Whether colour values must be opaque.</summary>
    public bool RequiresOpaqueColour { get; }

    /// <summary>Whether the collection may be large.</summary>
    public bool AllowsLargeCollection { get; }

    /// <summary>Whether the value must be a valid web link destination.</summary>
    public bool RequiresValidLinkDestination { get; }

    /// <summary>Whether a default value is omitted from layouts.</summary>
    public bool OmitsDefaultFromLayout { get; }

    /// <summary>Public member <c>InspectorSection</c>.</summary>
    public string? InspectorSection { get; }

    /// <summary>Public member <c>InspectorLabel</c>.</summary>
    public string? InspectorLabel { get; }

    /// <summary>Public member <c>InspectorPlaceholder</c>.</summary>
    public string? InspectorPlaceholder { get; }

    /// <summary>Public member <c>DefaultValue</c>.</summary>
    public WebPropertyValue DefaultValue(string controlName) => _defaultValue(controlName);

    /// <summary>Public member <c>WithDefaultValue</c>.</summary>
    public WebControlPropertyDescriptor WithDefaultValue(Func<string, WebPropertyValue> defaultValue) =>
        new(
            Name,
            LayoutName,
            ValueKind,
            EditorKind,
            defaultValue,
            IsLayoutProperty,
            IsRenderProperty,
            IsLanguageVisible,
            MaximumStringLength,
            AllowedEnumValues,
            EnumTypeName,
            MinimumIntegerValue,
            MaximumIntegerValue,
            MinimumDoubleValue,
            MaximumDoubleValue,
            MinimumDoubleExclusive,
            IsReadonly,
            UsesThemeForegroundWhenUnset,
            UsesThemeBackgroundWhenUnset,
            UsesThemeAccentWhenUnset,
            UsesThemeBorderWhenUnset,
            AllowsEmptyValue,
            RequiresOpaqueColour,
            AllowsLargeCollection,
            RequiresValidLinkDestination,
            OmitsDefaultFromLayout,
            InspectorSection,
            InspectorLabel,
            InspectorPlaceholder,
            PaletteColourWhenUnset);

    /// <summary>Public member <c>IsValid</c>.</summary>
    public bool IsValid(WebPropertyValue value)
    {
        // The kind check comes first, so a value of the wrong kind is rejected before any later
        // check reads fields that belong to another kind. For example, an Integer value given to a
        // String descriptor returns false here and never reaches the string-length checks.
        if (value.Kind != ValueKind)
            return false;

        // Empty text is refused only for the String kind. Enum and Colour values are
        // left to their own checks below.
        if (ValueKind is WebControlValueKind.String && !AllowsEmptyValue && value.StringValue.Length == 0)
            return false;

        // The opaque-colour rule checks only the length of the text, not its characters. "#1A2B3C"
        // has 7 characters and passes, while "#1A2B3C80" has 9 and is rejected.
        if (ValueKind == WebControlValueKind.Colour && RequiresOpaqueColour && value.StringValue.Length != 7)
            return false;

        // The length limit applies to String only.
        if (ValueKind == WebControlValueKind.String && value.StringValue.Length > MaximumStringLength)
            return false;

        // This check depends on the editor kind rather than the value kind, so it applies to any
        // property edited as a font name. The private helper rejects text longer than 256
        // characters, control characters, "url(" and "@import" in any letter case, and the
        // characters semicolon and both braces.
        if (EditorKind == WebControlPropertyEditorKind.FontName && !IsSafeFontFamily(value.StringValue))
            return false;

        // The link rule depends only on the flag, whatever the value kind, and the decision comes
        // from LinkDestinations.IsValidWebDestination applied to the value's text.
        if (RequiresValidLinkDestination && !LinkDestinations.IsValidWebDestination(value.StringValue))
            return false;

        // The comparison is ordinal, so matching is exact and case-sensitive. If "Left" is
        // allowed, "left" is rejected.
        if (ValueKind == WebControlValueKind.Enum && !AllowedEnumValues.Contains(value.StringValue, StringComparer.Ordinal))
            return false;

        // Each integer bound is optional and inclusive, and a missing bound is skipped. With a
        // minimum of 0 and a maximum of 10, the values 0 and 10 pass, while -1 and 11 fail.
        if (ValueKind == WebControlValueKind.Integer &&
            ((MinimumIntegerValue is { } minimumInteger && value.IntegerValue < minimumInteger) ||
             (MaximumIntegerValue is { } maximumInteger && value.IntegerValue > maximumInteger)))
            return false;

        // The double range works the same way except for the lower bound. With a minimum of 0 and
        // the exclusive flag set, 0.0 fails and 0.001 passes. Without the flag, 0.0 passes. Any
        // value above the maximum fails in both cases.
        if (ValueKind == WebControlValueKind.Double &&
            ((MinimumDoubleValue is { } minimumDouble &&
              (MinimumDoubleExclusive ? value.DoubleValue <= minimumDouble : value.DoubleValue < minimumDouble)) ||
             (MaximumDoubleValue is { } maximumDouble && value.DoubleValue > maximumDouble)))
            return false;

        // The method reaches this line only when every check that applies has passed. A limit that
        // was never configured, such as a missing bound or an unset flag, never rejects anything.
        return true;
    }

    /// <summary>Private member <c>IsSafeFontFamily</c>.</summary>
    private static bool IsSafeFontFamily(string value) =>
        value.Length <= 256 &&
        !value.Any(char.IsControl) &&
        !value.Contains("url(", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains("@import", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains(';') &&
        !value.Contains('{') &&
        !value.Contains('}');
}
/// <summary>Immutable event value contract.</summary>
public sealed record WebControlEventValueDescriptor(
    string Name,
    WebControlValueKind ValueKind,
    string? StatePropertyName = null,
    bool PassToHandler = false,
    bool ValidationOnly = false);

/// <summary>Immutable event contract.</summary>
public sealed record WebControlEventDescriptor(
    string Name,
    IReadOnlyList<WebControlEventValueDescriptor> Values,
    bool AllowsAsyncHandler = true,
    bool AcceptsBrowserDispatch = true);
