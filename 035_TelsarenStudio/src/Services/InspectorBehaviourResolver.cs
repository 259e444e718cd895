using System.Collections;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Resolves the Property Browser entries that project controls expose through their inspector behaviour.
/// </summary>
public static class InspectorBehaviourResolver
{
    /// <summary>
    /// Matches an Enum declaration with an optional Public, Private or Protected keyword. The
    /// pattern is anchored at both ends, so nothing else may follow the enum name except
    /// whitespace.
    /// </summary>
    private static readonly Regex TopLevelEnumRegex = new(
        @"^\s*(?:Public|Private|Protected)?\s*Enum\s+(?<name>\w+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Ends collection of enum values; the word boundary lets anything follow "End Enum" on the
    /// same line.
    /// </summary>
    private static readonly Regex EndEnumRegex = new(
        @"^\s*End\s+Enum\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures the leading identifier of an enum value line and ignores any "= expression" after
    /// it. A blank line fails because \w+ needs at least one character.
    /// </summary>
    private static readonly Regex EnumValueRegex = new(
        @"^\s*(?<name>\w+)(?:\s*=\s*.+)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Maps the name after "Colour." to a packed ARGB int, matched case-insensitively. Every entry
    /// is fully opaque except Transparent, whose alpha byte is zero.
    /// </summary>
    private static readonly Dictionary<string, int> NamedColourConstants =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Black"] = PackArgb(0xFF, 0x00, 0x00, 0x00),
            ["White"] = PackArgb(0xFF, 0xFF, 0xFF, 0xFF),
            ["Red"] = PackArgb(0xFF, 0xFF, 0x00, 0x00),
            ["Green"] = PackArgb(0xFF, 0x00, 0x80, 0x00),
            ["Blue"] = PackArgb(0xFF, 0x00, 0x00, 0xFF),
            ["Yellow"] = PackArgb(0xFF, 0xFF, 0xFF, 0x00),
            ["Cyan"] = PackArgb(0xFF, 0x00, 0xFF, 0xFF),
            ["Magenta"] = PackArgb(0xFF, 0xFF, 0x00, 0xFF),
            ["Orange"] = PackArgb(0xFF, 0xFF, 0xA5, 0x00),
            ["Purple"] = PackArgb(0xFF, 0x80, 0x00, 0x80),
            ["Brown"] = PackArgb(0xFF, 0x8B, 0x45, 0x13),
            ["Pink"] = PackArgb(0xFF, 0xFF, 0xC0, 0xCB),
            ["Grey"] = PackArgb(0xFF, 0x80, 0x80, 0x80),
            ["LightGrey"] = PackArgb(0xFF, 0xD3, 0xD3, 0xD3),
            ["DarkGrey"] = PackArgb(0xFF, 0x40, 0x40, 0x40),
            ["Transparent"] = PackArgb(0x00, 0x00, 0x00, 0x00)
        };

    /// <summary>
    /// Builds a fresh type index and session on every call, so nothing is cached between calls. The
    /// result is empty when no type in the chain declares behaviour entries.
    /// </summary>
    public static IReadOnlyList<ResolvedInspectorProperty> ResolveVisibleProperties(
        string controlType,
        TelsarenProject? project,
        IEnumerable<SourceFile> sharedCode)
    {
        return new ResolutionSession(ProjectControlTypeIndex.ForProject(project, sharedCode)).Resolve(controlType);
    }

    /// <summary>
    /// Shares one session across all requested types, so the source context is built at most once.
    /// Types that differ only in case are removed first, because ToDictionary would throw on keys
    /// that are equal under the case-insensitive comparer. Keys keep the caller's spelling, not the
    /// layout-resolved name.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<ResolvedInspectorProperty>>
        ResolveVisiblePropertiesForTypes(
            IEnumerable<string> types,
            TelsarenProject? project,
            IEnumerable<SourceFile> sharedCode)
    {
        var session = new ResolutionSession(ProjectControlTypeIndex.ForProject(project, sharedCode));
        return types.Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(type => type, session.Resolve, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts parser runs made by BuildContext. The value belongs to the current async execution
    /// flow, so counts from concurrent flows stay separate.
    /// </summary>
    private static readonly AsyncLocal<long> _sourceParseCount = new();

    internal static long SourceParseCountForTests => _sourceParseCount.Value;

    internal static void ResetSourceParseCountForTests() => _sourceParseCount.Value = 0;

    /// <summary>
    /// Returns non-shared, non-private, non-protected writable property candidates before
    /// this type's inspector behaviour entries are applied.
    /// </summary>
    public static IReadOnlyList<ResolvedInspectorProperty> ResolveDeclaredCandidateProperties(
        string typeName,
        TelsarenProject? project,
        IEnumerable<SourceFile> sharedCode)
    {
        // Parses every project source on each call; nothing is reused between calls.
        var context = BuildContext(project, sharedCode);
        // A name with no layout mapping is used unchanged.
        typeName = context.Types.ResolveLayoutType(typeName) ?? typeName;
        // ParsedMap holds only Class and Container sources, so an enum, an unparsable source or an
        // unknown name yields an empty list.
        if (!context.ParsedMap.TryGetValue(typeName, out var parsed))
            return Array.Empty<ResolvedInspectorProperty>();

        var result = new List<ResolvedInspectorProperty>();
        // Only members declared in this type are considered. Inheritance and behaviour entries
        // play no part here.
        foreach (var member in parsed.Members)
        {
            if (TryCreateCandidate(member, typeName, context, out var candidate))
                result.Add(candidate);
        }

        return result;
    }

    public static bool IsProjectControl(
        string typeName,
        TelsarenProject? project,
        IEnumerable<SourceFile> sharedCode)
    {
        var context = BuildContext(project, sharedCode);
        // A type counts as a project control when the index reports a base for it after the layout
        // mapping.
        return context.Types.ResolveBase(context.Types.ResolveLayoutType(typeName) ?? typeName) != null;
    }

    public static string GetHelperMethodName(string typeName)
    {
        // Drops every character that is not a letter, digit or underscore. For example,
        // "My.Button-2" gives "__TelsarenStudioApplyMyButton2InspectorBehaviour".
        return "__TelsarenStudioApply" + SanitiseIdentifier(typeName) + "InspectorBehaviour";
    }

    public static string GetValueForControl(
        DesignerControlViewModel control,
        ResolvedInspectorProperty property)
    {
        // A stored value always wins, even an empty one; the property's default is used only when
        // no entry exists under the property name.
        return control.CustomPropertyValues.TryGetValue(property.Name, out var value)
            ? value
            : property.DefaultValue;
    }

    public static string FormatLiteral(ResolvedInspectorProperty property, string value)
    {
        // Fallback order is the supplied value, then the property default, then the per-kind
        // default. For example, a blank Double value with a blank default becomes "0.0" and then
        // the literal "0.0".
        value = string.IsNullOrWhiteSpace(value) ? property.DefaultValue : value.Trim();
        if (string.IsNullOrWhiteSpace(value))
            value = GetDefaultValue(property.EditorKind, property.Options);

        // Examples: Double "3" becomes 3.0; Colour "#FF000080" becomes Colour.RGBA(255, 0, 0,
        // 128); Boolean "yes" becomes True. DateTime text is embedded in the call without being
        // validated.
        return property.EditorKind switch
        {
            InspectorPropertyEditorKind.Boolean => IsTruthy(value) ? "True" : "False",
            InspectorPropertyEditorKind.Integer => FormatIntegerLiteral(value),
            InspectorPropertyEditorKind.Double => FormatDoubleLiteral(value),
            InspectorPropertyEditorKind.String => "\"" + EscapeString(value) + "\"",
            InspectorPropertyEditorKind.Colour => FormatColourLiteral(value),
            InspectorPropertyEditorKind.DateTime => "DateTime.Parse(\"" + EscapeString(value) + "\")",
            InspectorPropertyEditorKind.Enumeration => FormatEnumLiteral(property, value),
            _ => "\"" + EscapeString(value) + "\""
        };
    }

    public static string NormaliseStoredValue(ResolvedInspectorProperty property, string value)
    {
        // A null value is treated as empty, so it takes the per-kind default rather than throwing.
        value = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value))
            return GetDefaultValue(property.EditorKind, property.Options);

        // Input that cannot be parsed collapses to the kind's default, for example Integer "1e3"
        // becomes "0" because NumberStyles.Integer disallows exponents. A colour constant such as
        // "Colour.Red" becomes "#FF0000FF". String and DateTime values come back trimmed but
        // otherwise unchanged.
        return property.EditorKind switch
        {
            InspectorPropertyEditorKind.Boolean => IsTruthy(value) ? "True" : "False",
            InspectorPropertyEditorKind.Integer => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)
                ? l.ToString(CultureInfo.InvariantCulture)
                : "0",
            InspectorPropertyEditorKind.Double => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d.ToString("G", CultureInfo.InvariantCulture)
                : "0.0",
            InspectorPropertyEditorKind.Colour => TryParseColour(value, out var colour)
                ? ToRgbaHex(colour)
                : "#000000FF",
            InspectorPropertyEditorKind.Enumeration => NormaliseEnumValue(property, value),
            _ => value
        };
    }

    /// <summary>
    /// Builds the visible list level by level, base first. A derived entry replaces a base entry at
    /// the base entry's position, so order follows first appearance. For example, base entries A
    /// and B plus a derived entry B give [A, derived B].
    /// </summary>
    private static IReadOnlyList<ResolvedInspectorProperty> ResolveVisibleProperties(
        string controlType,
        ResolutionContext context)
    {
        if (string.IsNullOrWhiteSpace(controlType))
            return Array.Empty<ResolvedInspectorProperty>();

        var result = new List<ResolvedInspectorProperty>();
        var resultIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The chain runs from the requested type towards its bases and stops before a built-in
        // control type or on a cycle. Reversing it makes base levels run first, so derived levels
        // overwrite them.
        foreach (var current in ResolveProjectInheritanceChain(context.Types.ResolveLayoutType(controlType) ?? controlType, context.InheritanceMap).Reverse().ToList())
        {
            // A name in the chain without a Class or Container source contributes nothing.
            if (!context.SourceMap.TryGetValue(current, out var source)
                || !context.ParsedMap.TryGetValue(current, out var parsed))
            {
                continue;
            }

            // Entries with blank names are ignored. A level whose remaining entry list is empty
            // adds nothing.
            var entries = source.InspectorBehaviour
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                .ToList();
            if (entries.Count == 0)
                continue;

            var candidates = new Dictionary<string, ResolvedInspectorProperty>(StringComparer.OrdinalIgnoreCase);
            // Candidates come only from members declared at this level. An entry that names an
            // inherited member finds no candidate and is dropped.
            foreach (var member in parsed.Members)
            {
                if (TryCreateCandidate(member, current, context, out var candidate))
                    candidates[candidate.Name] = candidate;
            }

            foreach (var entry in entries)
            {
                // A hidden entry is skipped, but it does not remove an earlier base-level entry of
                // the same name.
                if (!entry.IsVisible || !candidates.TryGetValue(entry.Name, out var property))
                    continue;

                // A non-blank entry default overrides the declared default and is then normalised,
                // for example "yes" on a Boolean is stored as "True".
                var defaultValue = !string.IsNullOrWhiteSpace(entry.DefaultValue)
                    ? entry.DefaultValue
                    : property.DefaultValue;
                // The record copy keeps name, type, editor kind and options; only category and
                // default may change.
                var i = property with
                {
                    Label = property.Label,
                    Category = string.IsNullOrWhiteSpace(entry.Category)
                        ? property.Category
                        : entry.Category,
                    DefaultValue = NormaliseStoredValue(property, defaultValue)
                };

                // Names are compared case-insensitively, so "Size" and "size" from different
                // levels collapse into one slot.
                if (resultIndex.TryGetValue(i.Name, out var existingIndex))
                    result[existingIndex] = i;
                else
                {
                    resultIndex[i.Name] = result.Count;
                    result.Add(i);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts only members that are neither Shared nor marked Private or Protected. The member
    /// must be a writable plain property or a computed property with a setter, must not be an
    /// array, and must have a type that maps to an editor kind. Only plain properties carry a
    /// declared default; computed ones start blank.
    /// </summary>
    private static bool TryCreateCandidate(
        MemberInfo member,
        string declaringTypeName,
        ResolutionContext context,
        out ResolvedInspectorProperty property)
    {
        property = null!;
        if (IsShared(member) || IsNonPublic(member))
            return false;

        string typeName;
        string defaultValue;
        bool isArray;
        switch (member)
        {
            case PropertyMemberInfo { IsReadonly: false } p:
                typeName = p.TypeName;
                defaultValue = p.DefaultValue ?? "";
                isArray = p.IsArray;
                break;
            case ComputedPropertyMemberInfo { HasSetter: true } cp:
                typeName = cp.TypeName;
                defaultValue = "";
                isArray = cp.IsArray;
                break;
            default:
                return false;
        }

        if (isArray)
            return false;

        // Removes any generic suffix, for example "List(Of Integer)" becomes "List", which then
        // only qualifies if that bare name maps to an editor kind.
        typeName = NormaliseTypeName(typeName);
        // Looks for an enum nested in the declaring scope, working outward. For a member of
        // "Outer.Inner" typed "Mode", it tries "Outer.Inner.Mode" and then "Outer.Mode". If
        // neither exists, the bare name is kept and tried as-is in TryResolveEditorKind.
        for (var scope = declaringTypeName; !string.IsNullOrWhiteSpace(scope);)
        {
            var qualified = scope + "." + typeName;
            if (context.EnumMembers.ContainsKey(qualified))
            {
                typeName = qualified;
                break;
            }

            var dot = scope.LastIndexOf('.');
            scope = dot >= 0 ? scope[..dot] : "";
        }

        if (!TryResolveEditorKind(typeName, context, out var editorKind, out var options))
            return false;

        // A throwaway property with an empty default, built so that NormaliseDeclaredDefaultValue
        // can read the editor kind and options before the final default is known.
        var creationProperty = new ResolvedInspectorProperty(member.Name, member.Name, declaringTypeName,
            typeName, declaringTypeName, "", editorKind, options);
        property = new ResolvedInspectorProperty(
            member.Name,
            member.Name,
            declaringTypeName,
            typeName,
            declaringTypeName,
            NormaliseDeclaredDefaultValue(creationProperty, defaultValue),
            editorKind,
            options);
        return true;
    }

    private static ResolutionContext BuildContext(TelsarenProject? project, IEnumerable<SourceFile> sharedCode)
    {
        return BuildContext(ProjectControlTypeIndex.ForProject(project, sharedCode));
    }

    /// <summary>
    /// Parses every source in the index once and builds all lookup maps. The name paired with each
    /// source serves as its type name in every map and as the name of a top-level enum found in it.
    /// </summary>
    private static ResolutionContext BuildContext(ProjectControlTypeIndex types)
    {
        var context = new ResolutionContext
        {
            Types = types
        };
        // One parser instance is reused for every source.
        var memberParser = new SourceMemberParser();
        foreach (var (source, fileName) in types.SourceKeys)
        {
            if (TopLevelEnumRegex.IsMatch(source.Code))
                RegisterTopLevelEnum(source, fileName, context);

            // Counted once per source, including sources that are later skipped.
            _sourceParseCount.Value++;
            var parsed = memberParser.Parse(source.Code);
            // An unparsable or nameless source is skipped. Any top-level enum registered for it
            // just above stays registered.
            if (parsed == null || string.IsNullOrWhiteSpace(parsed.TypeName))
                continue;

            // An enum source is registered by the line scan, which replaces any earlier entry
            // under the same name. The source never joins the class maps.
            if (parsed.TypeKeyword.Equals("Enum", StringComparison.OrdinalIgnoreCase))
            {
                RegisterTopLevelEnum(source, fileName, context);
                continue;
            }

            // Nested enums are keyed "<type>.<enum>", which is the form the scope search in
            // TryCreateCandidate builds. They are registered for every source kind.
            foreach (var nested in parsed.Members.OfType<EnumMemberInfo>())
            {
                var values = nested.Values.Select(value => value.Name).ToArray();
                RegisterEnumMembers(context, fileName + "." + nested.Name, values);
            }

            // Only Class and Container sources contribute properties and inheritance. Enums found
            // in other kinds were already registered above.
            if (source.Kind != SourceKind.Class && source.Kind != SourceKind.Container)
                continue;

            context.SourceMap[fileName] = source;
            context.ParsedMap[fileName] = parsed;
            // A base is recorded only when the index lists one, so a type without one ends any
            // inheritance chain.
            if (types.Inheritance.TryGetValue(fileName, out var baseName))
                context.InheritanceMap[fileName] = baseName;
        }

        return context;
    }

    /// <summary>
    /// Collects values from the first Enum block only, with "//" comments stripped from each line.
    /// The result is registered under the supplied name, not the name in the declaration. For
    /// example, "Enum Mode", "Fast = 1 // quick", "Slow", "End Enum" gives [Fast, Slow].
    /// </summary>
    private static void RegisterTopLevelEnum(
        SourceFile file,
        string enumName,
        ResolutionContext context)
    {
        var values = new List<string>();
        var inEnum = false;
        foreach (var rawLine in file.Code.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = StripLineComment(rawLine);
            if (!inEnum)
            {
                if (TopLevelEnumRegex.IsMatch(line))
                    inEnum = true;
                continue;
            }

            if (EndEnumRegex.IsMatch(line))
                break;

            var match = EnumValueRegex.Match(line);
            if (match.Success)
                values.Add(match.Groups["name"].Value);
        }

        // An enum with no values is never registered, so a property typed with it has no editor
        // kind.
        if (values.Count > 0)
            RegisterEnumMembers(context, enumName, values);
    }

    private static void RegisterEnumMembers(
        ResolutionContext context,
        string enumName,
        IReadOnlyList<string> values)
    {
        if (!string.IsNullOrWhiteSpace(enumName)
            && values.Count > 0)
        {
            // A later registration under the same name, compared case-insensitively, replaces the
            // earlier one.
            context.EnumMembers[enumName] = values;
        }
    }

    /// <summary>
    /// Yields lazily from the given type towards its bases. The walk stops at a blank name, at a
    /// name already visited, or at a name that canonicalises as a built-in control type, which is
    /// not yielded. For C inheriting B inheriting A, where A is built in, it yields C then B.
    /// </summary>
    private static IEnumerable<string> ResolveProjectInheritanceChain(
        string? className,
        Dictionary<string, string> inheritanceMap)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = className;
        while (!string.IsNullOrWhiteSpace(current) && visited.Add(current!))
        {
            if (DesignerControlViewModel.CanonicaliseBuiltInControlType(current) != null)
                yield break;

            yield return current;
            // When no base is recorded, TryGetValue sets current to null and the loop ends.
            inheritanceMap.TryGetValue(current!, out current);
        }
    }

    /// <summary>
    /// Primitive type names are matched case-insensitively first, then project enums, then the
    /// built-in enum registry. A project enum therefore shadows a built-in enum of the same name.
    /// Any other type returns false, which keeps the member out of the browser.
    /// </summary>
    private static bool TryResolveEditorKind(
        string typeName,
        ResolutionContext context,
        out InspectorPropertyEditorKind editorKind,
        out IReadOnlyList<string> options)
    {
        options = Array.Empty<string>();
        switch (typeName.ToLowerInvariant())
        {
            case "boolean":
                editorKind = InspectorPropertyEditorKind.Boolean;
                return true;
            case "integer":
                editorKind = InspectorPropertyEditorKind.Integer;
                return true;
            case "double":
                editorKind = InspectorPropertyEditorKind.Double;
                return true;
            case "string":
                editorKind = InspectorPropertyEditorKind.String;
                return true;
            case "colour":
                editorKind = InspectorPropertyEditorKind.Colour;
                return true;
            case "datetime":
                editorKind = InspectorPropertyEditorKind.DateTime;
                return true;
        }

        if (context.EnumMembers.TryGetValue(typeName, out var enumMembers))
        {
            editorKind = InspectorPropertyEditorKind.Enumeration;
            options = enumMembers;
            return true;
        }

        if (BuiltInEnumRegistry.TryGetMembers(typeName, out var builtInMembers))
        {
            editorKind = InspectorPropertyEditorKind.Enumeration;
            options = builtInMembers.Select(member => member.Name).ToArray();
            return true;
        }

        editorKind = InspectorPropertyEditorKind.String;
        return false;
    }

    private static string NormaliseTypeName(string typeName)
    {
        typeName = typeName.Trim();
        var ofIndex = typeName.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        if (ofIndex >= 0)
            typeName = typeName[..ofIndex].Trim();
        return typeName;
    }

    /// <summary>
    /// Per-kind fallback text in the same canonical form NormaliseStoredValue produces. For Colour
    /// this is opaque black, and for an enum it is the first option, or empty when there are no
    /// options.
    /// </summary>
    private static string GetDefaultValue(
        InspectorPropertyEditorKind kind,
        IReadOnlyList<string> options)
    {
        return kind switch
        {
            InspectorPropertyEditorKind.Boolean => "False",
            InspectorPropertyEditorKind.Integer => "0",
            InspectorPropertyEditorKind.Double => "0.0",
            InspectorPropertyEditorKind.String => "",
            InspectorPropertyEditorKind.Colour => "#000000FF",
            InspectorPropertyEditorKind.DateTime => "0001-01-01",
            InspectorPropertyEditorKind.Enumeration => options.Count > 0 ? options[0] : "",
            _ => ""
        };
    }

    /// <summary>
    /// Turns a source initializer into stored text. A quoted string loses its quotes and has its
    /// escapes decoded, DateTime.Parse("...") yields its argument, and Colour.RGB/RGBA(...) becomes
    /// "#RRGGBBAA". Anything else is normalised by kind, so an unquoted String initializer is kept
    /// as written.
    /// </summary>
    private static string NormaliseDeclaredDefaultValue(
        ResolvedInspectorProperty property,
        string defaultValue)
    {
        defaultValue = defaultValue.Trim();
        if (string.IsNullOrWhiteSpace(defaultValue))
            return NormaliseStoredValue(property, defaultValue);

        if (property.EditorKind == InspectorPropertyEditorKind.String
            && TryUnquoteString(defaultValue, out var unquoted))
        {
            return unquoted;
        }

        if (property.EditorKind == InspectorPropertyEditorKind.DateTime
            && TryExtractSingleStringArgument(defaultValue, "DateTime.Parse", out var dateText))
        {
            return dateText;
        }

        if (property.EditorKind == InspectorPropertyEditorKind.Colour
            && TryParseColourConstructor(defaultValue, out var constructorColour))
        {
            return ToRgbaHex(constructorColour);
        }

        return NormaliseStoredValue(property, defaultValue);
    }

    private static string FormatIntegerLiteral(string value)
    {
        // Accepts an optional sign and surrounding whitespace but no separators, so "1,000"
        // becomes "0".
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number.ToString(CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// Appends ".0" when the text has no decimal point or exponent, so the literal reads as a
    /// double. For example, "2" becomes "2.0" and 1e20 stays "1E+20"; unparsable input becomes
    /// "0.0".
    /// </summary>
    private static string FormatDoubleLiteral(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            number = 0.0;
        var text = number.ToString("G", CultureInfo.InvariantCulture);
        return text.Contains('.') || text.Contains('E') || text.Contains('e')
            ? text
            : text + ".0";
    }

    /// <summary>
    /// Qualifies the member with the property's type name unless the normalised value already
    /// contains a dot. For example, type "Panel.Mode", value "fast" and options [Fast, Slow] give
    /// "Panel.Mode.Fast". An empty value yields the bare type name.
    /// </summary>
    private static string FormatEnumLiteral(ResolvedInspectorProperty property, string value)
    {
        var enumValue = NormaliseEnumValue(property, value);
        if (string.IsNullOrWhiteSpace(enumValue))
            return property.TypeName;

        return enumValue.Contains('.', StringComparison.Ordinal)
            ? enumValue
            : property.TypeName + "." + enumValue;
    }

    /// <summary>
    /// Drops any qualifier before the last dot and matches the options case-insensitively,
    /// returning the option's own casing, so "Mode.slow" becomes "Slow". An unknown name falls back
    /// to the first option. With no options, the stripped name is returned.
    /// </summary>
    private static string NormaliseEnumValue(ResolvedInspectorProperty property, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return property.Options.Count > 0 ? property.Options[0] : "";

        var memberName = value.Trim();
        var dot = memberName.LastIndexOf('.');
        if (dot >= 0 && dot < memberName.Length - 1)
            memberName = memberName[(dot + 1)..];

        var match = property.Options.FirstOrDefault(option =>
            option.Equals(memberName, StringComparison.OrdinalIgnoreCase));
        return match ?? (property.Options.Count > 0 ? property.Options[0] : memberName);
    }

    private static string FormatColourLiteral(string value)
    {
        // Text that cannot be parsed as a colour is emitted as opaque black.
        if (!TryParseColour(value, out var argb))
            argb = unchecked((int)0xFF000000);

        var a = (argb >>> 24) & 0xFF;
        var r = (argb >>> 16) & 0xFF;
        var g = (argb >>> 8) & 0xFF;
        var b = argb & 0xFF;
        // Fully opaque colours use the three-argument RGB form; any other alpha uses RGBA, for
        // example 0x80FF0000 gives Colour.RGBA(255, 0, 0, 128).
        return a == 0xFF
            ? $"Colour.RGB({r}, {g}, {b})"
            : $"Colour.RGBA({r}, {g}, {b}, {a})";
    }

    /// <summary>
    /// Tries, in order, "#" hex, "0x" hex, a Colour.Name constant, a Colour.RGB/RGBA call, and
    /// finally a decimal integer. Both hex forms put alpha last (RRGGBBAA), while a decimal integer
    /// is read as packed ARGB with alpha first. So "0xFF000080" is red at alpha 128.
    /// </summary>
    private static bool TryParseColour(string value, out int argb)
    {
        argb = 0;
        value = value.Trim();
        if (value.StartsWith('#'))
            return TryParseColourHex(value[1..], out argb);
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return TryParseColourHex(value[2..], out argb);
        if (TryParseNamedColourConstant(value, out argb))
            return true;
        if (TryParseColourConstructor(value, out argb))
            return true;

        // Decimal values above int.MaxValue keep their low 32 bits in the default unchecked
        // context. For example, 4294901760, which is 0xFFFF0000, becomes opaque red.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            && number is >= int.MinValue and <= uint.MaxValue
            && TryConvertColourLong(number, out argb);
    }

    private static bool TryParseNamedColourConstant(string value, out int argb)
    {
        argb = 0;
        // The name after "Colour." is matched case-insensitively. An unknown name fails, so
        // parsing moves on to the next form.
        var match = Regex.Match(
            value,
            @"^Colour\.(?<name>\w+)\s*$",
            RegexOptions.IgnoreCase);
        return match.Success && NamedColourConstants.TryGetValue(match.Groups["name"].Value, out argb);
    }

    private static bool TryParseColourConstructor(string value, out int argb)
    {
        argb = 0;
        // The pattern excludes ")" from the arguments, so nested parentheses fail to match.
        var match = Regex.Match(
            value,
            @"^Colour\.RGB(?<alpha>A)?\s*\((?<args>[^)]*)\)\s*$",
            RegexOptions.IgnoreCase);
        if (!match.Success)
            return false;

        var parts = match.Groups["args"].Value.Split(',').Select(part => part.Trim()).ToArray();
        // Requires exactly three arguments for RGB or four for RGBA, each an integer from 0 to
        // 255. Alpha defaults to 255, for example "Colour.RGBA(0, 128, 255, 64)" gives alpha 64.
        var expected = match.Groups["alpha"].Success ? 4 : 3;
        if (parts.Length != expected)
            return false;

        var components = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out components[i])
                || components[i] is < 0 or > 255)
            {
                return false;
            }
        }

        var alpha = expected == 4 ? components[3] : 255;
        argb = (alpha << 24) | (components[0] << 16) | (components[1] << 8) | components[2];
        return true;
    }

    private static bool TryParseColourHex(string hex, out int argb)
    {
        argb = 0;
        // Six digits give an opaque colour; eight digits treat the last pair as alpha, so
        // "00FF0080" is green at alpha 128.
        if (hex.Length is not (6 or 8))
            return false;
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var number))
            return false;

        if (hex.Length == 6)
        {
            var r = (byte)((number >> 16) & 0xFF);
            var g = (byte)((number >> 8) & 0xFF);
            var b = (byte)(number & 0xFF);
            argb = PackArgb(0xFF, r, g, b);
            return true;
        }

        var rr = (byte)((number >> 24) & 0xFF);
        var gg = (byte)((number >> 16) & 0xFF);
        var bb = (byte)((number >> 8) & 0xFF);
        var aa = (byte)(number & 0xFF);
        argb = PackArgb(aa, rr, gg, bb);
        return true;
    }

    private static bool TryConvertColourLong(long value, out int argb)
    {
        // Values between int.MinValue and -1 pass through unchanged as already-packed ARGB.
        if (value is < int.MinValue or > uint.MaxValue)
        {
            argb = 0;
            return false;
        }

        argb = (int)value;
        return true;
    }

    private static string ToRgbaHex(int argb)
    {
        // The unsigned shift and mask extract each byte even when alpha sets the sign bit.
        var a = (argb >>> 24) & 0xFF;
        var r = (argb >>> 16) & 0xFF;
        var g = (argb >>> 8) & 0xFF;
        var b = argb & 0xFF;
        // Produces the canonical stored form, with uppercase digits and alpha last, for example
        // opaque black becomes "#000000FF".
        return $"#{r:X2}{g:X2}{b:X2}{a:X2}";
    }

    private static int PackArgb(byte a, byte r, byte g, byte b)
    {
        // The bytes are promoted to int, so an alpha of 0x80 or more gives a negative result.
        return (a << 24) | (r << 16) | (g << 8) | b;
    }

    private static bool IsTruthy(string value)
    {
        // Only "true", "yes" and "1" count, in any case; everything else, such as "on" or "-1", is
        // false.
        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsShared(MemberInfo member)
    {
        return HasAccessModifier(member, "Shared");
    }

    private static bool IsNonPublic(MemberInfo member)
    {
        // Only the words Private and Protected exclude a member; any other modifier, or none,
        // passes.
        return HasAccessModifier(member, "Private")
            || HasAccessModifier(member, "Protected");
    }

    private static bool HasAccessModifier(MemberInfo member, string modifier)
    {
        // Compares whole words, so "Private Shared" counts as both modifiers, while a modifier
        // only embedded in a longer word does not match.
        return member.AccessModifier
            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => part.Equals(modifier, StringComparison.OrdinalIgnoreCase));
    }

    private static string SanitiseIdentifier(string value)
    {
        var sb = new StringBuilder();
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch) || ch == '_')
                sb.Append(ch);
        }

        // Falls back to "Control" when nothing survives, such as for an empty or all-symbol type
        // name.
        return sb.Length > 0 ? sb.ToString() : "Control";
    }

    private static string EscapeString(string value)
    {
        // Backslashes are doubled first so that the backslashes added by the later replacements
        // are not doubled again. The set of escapes matches those TryUnquoteString decodes.
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\0", "\\0", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal);
    }

    private static bool TryExtractSingleStringArgument(
        string value,
        string functionName,
        out string argument)
    {
        argument = "";
        // The greedy capture runs up to the last ")", and the argument must then be one quoted
        // string, for example DateTime.Parse( "abc" ) yields abc.
        var pattern = "^" + Regex.Escape(functionName) + @"\s*\((?<arg>.*)\)\s*$";
        var match = Regex.Match(value, pattern, RegexOptions.IgnoreCase);
        if (!match.Success)
            return false;

        return TryUnquoteString(match.Groups["arg"].Value.Trim(), out argument);
    }

    private static bool TryUnquoteString(string value, out string unquoted)
    {
        unquoted = "";
        value = value.Trim();
        // Requires quotes at both ends; an inner unescaped quote is kept as an ordinary character.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
            return false;

        var sb = new StringBuilder();
        for (var i = 1; i < value.Length - 1; i++)
        {
            var ch = value[i];
            // A backslash right before the closing quote has nothing to escape and is kept
            // literally.
            if (ch != '\\' || i + 1 >= value.Length - 1)
            {
                sb.Append(ch);
                continue;
            }

            var escaped = value[++i];
            // An unrecognised escape keeps the character and drops the backslash, so \q becomes q.
            sb.Append(escaped switch
            {
                '0' => '\0',
                'r' => '\r',
                'n' => '\n',
                't' => '\t',
                '"' => '"',
                '\\' => '\\',
                _ => escaped
            });
        }

        unquoted = sb.ToString();
        return true;
    }

    private static string StripLineComment(string line)
    {
        // Cuts at the first "//" on the line.
        var idx = line.IndexOf("//", StringComparison.Ordinal);
        return idx >= 0 ? line[..idx] : line;
    }

    /// <summary>
    /// Source-derived inspector model shared by the resolutions of one session.
    /// </summary>
    private sealed class ResolutionContext
    {
        public ProjectControlTypeIndex Types { get; set; } = null!;
        /// <summary>
        /// Keyed by type name and limited to Class and Container sources.
        /// </summary>
        public Dictionary<string, SourceFile> SourceMap { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ParsedSourceFile> ParsedMap { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each derived type name to its recorded base name.
        /// </summary>
        public Dictionary<string, string> InheritanceMap { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps an enum name, either a source's own name or "&lt;type&gt;.&lt;enum&gt;", to its
        /// member names in declaration order.
        /// </summary>
        public Dictionary<string, IReadOnlyList<string>> EnumMembers { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Caches results by resolved type name for the session's lifetime and builds the source
    /// context at most once, on first need.
    /// </summary>
    internal sealed class ResolutionSession
    {
        private readonly ProjectControlTypeIndex _types;
        private ResolutionContext? _context;
        private readonly Dictionary<string, IReadOnlyList<ResolvedInspectorProperty>> _properties;

        public ResolutionSession(ProjectControlTypeIndex types)
        {
            _types = types;
            _properties = new Dictionary<string, IReadOnlyList<ResolvedInspectorProperty>>(StringComparer.OrdinalIgnoreCase);
        }

        internal IReadOnlyList<ResolvedInspectorProperty> Resolve(string controlType)
        {
            // The cache key is the layout-resolved name, so different names that map to the same
            // type share one entry.
            var resolvedType = _types.ResolveLayoutType(controlType) ?? controlType;
            if (_properties.TryGetValue(resolvedType, out var cached))
                return cached;

            // A cheap check that uses only the type index. It decides whether any class in the
            // chain declares behaviour entries before the context, which parses every source, is
            // built.
            var hasBehaviour = InspectorBehaviourResolver.ResolveProjectInheritanceChain(resolvedType, _types.Inheritance)
                .Any(name =>
                    _types.Sources.TryGetValue(name, out var source)
                    && source.InspectorBehaviour.Count > 0);
            var properties = !hasBehaviour
                ? Array.Empty<ResolvedInspectorProperty>()
                : InspectorBehaviourResolver.ResolveVisibleProperties(resolvedType, _context ??= InspectorBehaviourResolver.BuildContext(_types));
            // Empty results are cached as well, so a type without behaviour is checked only once
            // per session.
            _properties[resolvedType] = properties;
            return properties;
        }
    }
}
