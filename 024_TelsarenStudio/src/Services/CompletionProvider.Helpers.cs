using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>Members whose names start with this prefix are written by the Studio, not the user.</summary>
    private const string GeneratedStudioMemberPrefix = "__Telsaren";

    private static bool IsGeneratedStudioMember(string name) =>
        name.StartsWith(GeneratedStudioMemberPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A call by bare name from a Shared method can reach only Shared overloads; an instance
    /// method reaches them all.
    /// </summary>
    private static List<MemberDescriptor> FilterBareCallOverloads(IEnumerable<MemberDescriptor> overloads, bool isCurrentMethodShared) =>
        overloads.Where(overload => !isCurrentMethodShared || overload.IsShared).ToList();

    /// <summary>
    /// ".Name" shorthand needs a known expected type that is an enum or has a Shared property of
    /// its own type somewhere up its chain.
    /// </summary>
    private bool CanProvideDotShorthandCompletions(TypeSymbol? expectedType)
    {
        if (expectedType is null || expectedType == TypeSymbol.Unknown)
            return false;
        if (TryGetDeclaredEnumMemberNames(expectedType.Name, out _))
            return true;

        for (var current = expectedType; current != null && current != TypeSymbol.Unknown; current = current.Parent)
        {
            if (TryGetUserPropertyDescriptors(current.Name, out var properties)
                && properties.Values.Any(property => property.IsShared && IsCompatibleSharedProperty(property, expectedType)))
                return true;
            if (_builtInApiCatalog.GetMembers(current.Name).Any(member =>
                    member.Kind == MemberDescriptorKind.Property && member.IsShared && IsCompatibleSharedProperty(member, expectedType)))
                return true;
        }
        return false;
    }

    /// <summary>A Shared property stands in for a value of the expected type when its own type fits it.</summary>
    private static bool IsCompatibleSharedProperty(MemberDescriptor property, TypeSymbol expectedType) =>
        property.Type != TypeSymbol.Unknown && property.Type.IsAssignableTo(expectedType);

    /// <summary>The type of the innermost "Select Case" still open before the cursor, or null.</summary>
    private TypeSymbol? FindEnclosingSelectCaseType(CompletionContext context)
    {
        var text = context.MethodBodyText[..Math.Clamp(context.CursorOffset, 0, context.MethodBodyText.Length)];
        var open = new Stack<string>();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (StartsWithTwoWordKeyword(line, "Select", "Case"))
                open.Push(line[6..].TrimStart()[4..].Trim());
            else if (StartsWithTwoWordKeyword(line, "End", "Select") && open.Count > 0)
                open.Pop();
        }
        return open.Count == 0 || open.Peek().Length == 0
            ? null
            : ResolveExpressionType(open.Peek(), context, GetBodyScope(context, context.CursorOffset));
    }

    /// <summary>The index of the last '(' on the line that no ')' closes, or -1; strings are skipped.</summary>
    private static int FindInnermostUnclosedOpenParen(string line)
    {
        var open = new Stack<int>();
        for (var i = 0; i < line.Length; i++)
        {
            if (TryReadStringSpan(line, i, out _, out var closingQuote))
            {
                if (closingQuote < 0)
                    break;
                i = closingQuote;
                continue;
            }
            if (line[i] == '(')
                open.Push(i);
            else if (line[i] == ')' && open.Count > 0)
                open.Pop();
        }
        return open.Count > 0 ? open.Peek() : -1;
    }

    /// <summary>
    /// The zero-based position of the argument being typed: the commas outside strings,
    /// parentheses and brackets, e.g. "a, f(b, c), " gives 2.
    /// </summary>
    private static int CountTopLevelArguments(string argumentsBeforeCursor)
    {
        var index = 0;
        var depth = 0;
        for (var i = 0; i < argumentsBeforeCursor.Length; i++)
        {
            if (TryReadStringSpan(argumentsBeforeCursor, i, out _, out var closingQuote))
            {
                if (closingQuote < 0)
                    break;
                i = closingQuote;
                continue;
            }
            switch (argumentsBeforeCursor[i])
            {
                case '(' or '[':
                    depth++;
                    break;
                case ')' or ']':
                    depth--;
                    break;
                case ',' when depth == 0:
                    index++;
                    break;
            }
        }
        return index;
    }

    /// <summary>The containing type without generic arguments; null for top-level code.</summary>
    private static string? NormalizeContainingTypeName(string? containingTypeName)
    {
        if (string.IsNullOrWhiteSpace(containingTypeName))
            return null;
        return StripTrailingGenericTypeArguments(containingTypeName.Trim());
    }

    /// <summary>Two names are one type when they match, or when one is the other's short (last dotted) part.</summary>
    private static bool TypeNamesReferToSameType(string first, string second)
    {
        if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
            return true;
        static string Short(string name) => name[(name.LastIndexOf('.') + 1)..];
        return (first.Contains('.') != second.Contains('.'))
               && string.Equals(Short(first), Short(second), StringComparison.OrdinalIgnoreCase);
    }

    private bool IsModuleTypeNameForCompletion(string typeName) =>
        _typeCheckResult?.ModuleNames.Contains(typeName) == true;

    /// <summary>Code is within a module when its type is the module or is nested inside it.</summary>
    private static bool IsWithinModuleForCompletion(string moduleName, string containingTypeName) =>
        TypeNamesReferToSameType(moduleName, containingTypeName)
        || containingTypeName.StartsWith(moduleName + ".", StringComparison.OrdinalIgnoreCase);

    /// <summary>An undotted type name may be offered when it resolves, under the imports in scope, to this canonical type.</summary>
    private bool IsCanonicalTypeNameImported(string name, string canonicalName, CompletionContext context, TypeNameScope? scope) =>
        string.Equals(
            ResolveTypeName(name, context.ContainingTypeName, scope)?.Name,
            canonicalName,
            StringComparison.OrdinalIgnoreCase);
}
