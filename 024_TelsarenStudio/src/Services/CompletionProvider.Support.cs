/*
 * Supports completion by doing three jobs: tracking Try/Catch/Finally nesting while lines are
 * scanned, reading argument counts and member names out of partial expression text, and formatting
 * member and parameter signatures as Basic-style detail strings. UpdateCatchScopes keeps a
 * caller-owned stack so a Catch variable is visible only inside its own Catch block. The
 * formatters build on each other: member and constructor text use FormatParameter, and everything
 * uses FormatTypeName. The instance lookups read the shared _typeCheckResult. When it is null, the
 * descriptor lookups return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>
    /// catchScopes holds one entry per open Try, and each entry is the variable of the current
    /// Catch clause or null. A later Catch overwrites the top entry and Finally clears it. On an
    /// empty stack, an unmatched End Try, Catch or Finally does nothing.
    /// </summary>
    static void UpdateCatchScopes(ReadOnlySpan<char> trimmed, List<ScannedLocal?> catchScopes, int lineOffset)
    {
        if (StartsWithTwoWordKeyword(trimmed, "End", "Try"))
        {
            if (catchScopes.Count > 0) catchScopes.RemoveAt(catchScopes.Count - 1);
            return;
        }

        if (StartsWithKeyword(trimmed, "Catch"))
        {
            if (catchScopes.Count > 0 && TryScanCatchVariable(trimmed, out var local))
            {
                // Stamps the local with the Catch line's offset, so the declaration position is
                // that line and not wherever the variable was scanned.
                catchScopes[^1] = local with { DeclarationOffset = lineOffset };
            }
            return;
        }

        if (StartsWithKeyword(trimmed, "Finally"))
        {
            if (catchScopes.Count > 0) catchScopes[^1] = null;
            return;
        }

        if (StartsWithKeyword(trimmed, "Try"))
        {
            catchScopes.Add(null);
        }
    }

    static bool StartsWithTwoWordKeyword(ReadOnlySpan<char> text, string first, string second)
    {
        if (!StartsWithKeyword(text, first))
        {
            return false;
        }

        // Drops the first word and any whitespace after it, so "End   Try" is checked as "Try".
        return StartsWithKeyword(text[first.Length..].TrimStart(), second);
    }

    /// <summary>
    /// Counts commas at nesting depth zero and returns null for empty, unbalanced or unterminated
    /// text. For example, "a, f(b, c), x[1, 2]" gives 3.
    /// </summary>
    static int? TryCountTopLevelArguments(string argumentText)
    {
        var trimmed = argumentText.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        var count = 1;
        var parenDepth = 0;
        var bracketDepth = 0;
        for (var i = 0; i < trimmed.Length; i++)
        {
            // Skips a whole string literal so that commas or brackets inside it are not counted. A
            // negative stringEnd means the literal never closes.
            if (TryReadStringSpan(trimmed, i, out _, out var stringEnd))
            {
                if (stringEnd < 0)
                {
                    return null;
                }

                i = stringEnd;
                continue;
            }

            switch (trimmed[i])
            {
                case '(':
                    parenDepth++;
                    break;
                case ')':
                    parenDepth--;
                    break;
                case '[':
                    bracketDepth++;
                    break;
                case ']':
                    bracketDepth--;
                    break;
                case ',' when parenDepth == 0 && bracketDepth == 0:
                    count++;
                    break;
            }

            // A closer that comes before its opener, as in ")(", fails at once instead of
            // balancing out later.
            if (parenDepth < 0 || bracketDepth < 0)
            {
                return null;
            }
        }

        return parenDepth == 0 && bracketDepth == 0 ? count : null;
    }

    static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';


    /// <summary>
    /// Accepts only ".Name" forms, where the name starts with a letter or underscore and then has
    /// only identifier characters. ".Foo" yields "Foo", while ".a.b" and ".1x" are rejected.
    /// </summary>
    static bool TryExtractSimpleDotShorthandMember(string expression, out string memberName)
    {
        memberName = "";
        if (expression.Length < 2 || expression[0] != '.' || (!char.IsLetter(expression[1]) && expression[1] != '_'))
        {
            return false;
        }

        for (var i = 2; i < expression.Length; i++)
        {
            if (!IsIdentifierChar(expression[i]))
            {
                return false;
            }
        }

        memberName = expression[1..];
        return true;
    }

    /// <summary>
    /// Returns the line up to the end of the last case-insensitive match that is not followed by an
    /// identifier character, or the whole line if no match qualifies. For line "foo.Bar + foo.Barx"
    /// and expression "foo.Bar", the last match is rejected because of the "x", and the result is
    /// "foo.Bar".
    /// </summary>
    static string GetLineTextThroughExpression(string line, string expression)
    {
        if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(expression) || expression.Length > line.Length)
        {
            return line;
        }

        var searchStart = line.Length - expression.Length;
        while (searchStart >= 0)
        {
            // The start index is the last character a match may cover, so every candidate begins
            // at or before searchStart.
            var matchIdx = line.LastIndexOf(expression, searchStart + expression.Length - 1, StringComparison.OrdinalIgnoreCase);
            if (matchIdx < 0)
            {
                break;
            }

            var matchEnd = matchIdx + expression.Length;
            if (matchEnd == line.Length || !IsIdentifierChar(line[matchEnd]))
            {
                return line[..matchEnd];
            }

            searchStart = matchIdx - 1;
        }

        return line;
    }
    internal static string FormatMemberDetail(MemberDescriptor member)
    {
        // A constant value takes precedence over member kind. Strings are JSON-quoted so quotes
        // and escapes show, and other values use invariant culture, so 1.5 prints as "1.5".
        if (member.ConstantValue != null)
        {
            var valueText = member.ConstantValue is string s
                ? JsonSerializer.Serialize(s)
                : Convert.ToString(member.ConstantValue, CultureInfo.InvariantCulture);
            return "Constant " + member.Name + " As " + FormatTypeName(member.Type) + " = " + valueText;
        }

        string prefix = member.IsShared ? "Shared " : "";

        if (member.Kind == MemberDescriptorKind.Property)
        {
            var readonlyPrefix = member.IsReadonly ? "Readonly " : "";
            return prefix + readonlyPrefix + "Property " + member.Name + " As " + FormatTypeName(member.Type);
        }

        var paramList = string.Join(", ", member.Parameters.Select(FormatParameter));
        // Sub is chosen by reference identity with TypeSymbol.Void, not by name.
        if (ReferenceEquals(member.Type, TypeSymbol.Void))
        {
            return prefix + "Sub " + member.Name + "(" + paramList + ")";
        }

        var arraySuffix = member.IsArrayReturn ? "()" : "";
        return prefix + "Function " + member.Name + "(" + paramList + ") As " +
               FormatTypeName(member.Type) + arraySuffix;
    }

    internal static string FormatConstructorDetail(string typeName, MemberDescriptor member, bool includeNewKeyword = true)
    {
        var paramList = string.Join(", ", member.Parameters.Select(FormatParameter));
        // With includeNewKeyword false, the head is the word "Constructor" and typeName is not
        // used.
        var head = includeNewKeyword ? "New " + typeName : "Constructor";
        return head + "(" + paramList + ")";
    }

    internal static string FormatParameter(ParameterDescriptor p)
    {
        var byRef = p.IsByRef ? "ByRef " : "";
        var optional = p.IsOptional ? "Optional " : "";
        var paramArray = p.IsParamArray ? "ParamArray " : "";
        var extends = p.IsExtends ? "Extends " : "";
        var assigns = p.IsAssigns ? "Assigns " : "";
        // Modifiers always appear in this fixed order, for example "Optional ByRef x As Integer".
        return optional + paramArray + extends + byRef + assigns + p.Name + " As " + FormatTypeName(p.Type);
    }

    /// <summary>
    /// A name is not offered when it is a nested type's short name or a module name. With no
    /// type-check result, only the nested-name check applies.
    /// </summary>
    bool IsUserTypeNameAvailableInTypePositions(string name)
    {
        if (_nestedShortNames.Contains(name))
        {
            return false;
        }

        return _typeCheckResult?.ModuleNames.Contains(name) != true;
    }


    static string FormatTypeName(TypeSymbol type)
    {
        // Formats type arguments recursively, for example "List(Of Dictionary(Of String,
        // Integer))".
        if (type.TypeArguments is { Count: > 0 } typeArguments)
        {
            return type.Name + "(Of " + string.Join(", ", type.TypeArguments.Select(FormatTypeName)) + ")";
        }

        return type.Name;
    }

    internal string FormatPropertyOrConstantDetail(string typeName, string memberName, TypeSymbol memberType)
    {
        var isConstant = IsConstant(typeName, memberName);
        // Constants never get the Shared prefix, and the Readonly check runs only for
        // non-constants.
        var prefix = !isConstant && IsSharedProperty(typeName, memberName) ? "Shared " : "";
        var kind = isConstant ? "Constant" : (IsReadonlyProperty(typeName, memberName) ? "Readonly Property" : "Property");
        var detail = prefix + kind + " " + memberName + " As " + FormatTypeName(memberType);

        // The value is appended only when ConstantValues holds non-blank text under both the type
        // name and the member name.
        if (isConstant &&
            _typeCheckResult?.ConstantValues.TryGetValue(typeName, out var typeConstants) == true &&
            typeConstants.TryGetValue(memberName, out var valueText) &&
            !string.IsNullOrWhiteSpace(valueText))
        {
            detail += " = " + valueText;
        }

        return detail;
    }

    internal MemberDescriptor? GetPropertyDescriptor(string typeName, string memberName)
    {
        // Returns null when there is no type-check result, or when either the type lookup or the
        // member lookup misses.
        if (_typeCheckResult?.ClassPropertyDescriptors.TryGetValue(typeName, out var typeProps) == true &&
            typeProps.TryGetValue(memberName, out var member))
        {
            return member;
        }

        return null;
    }

    internal MemberDescriptor? GetEventDescriptor(string typeName, string eventName)
    {
        // Follows the same rule as the property lookup, but reads the ClassEvents table instead.
        if (_typeCheckResult?.ClassEvents.TryGetValue(typeName, out var typeEvents) == true &&
            typeEvents.TryGetValue(eventName, out var member))
        {
            return member;
        }

        return null;
    }
}
