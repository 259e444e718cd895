/*
 * Turns free text into Telsaren identifiers and checks whether text already is one. Normalise
 * keeps valid characters, collapses runs of invalid ones into one underscore, and appends an
 * underscore to keywords unless they are allowed. Blank or fully stripped input yields the
 * fallback name. IsValid applies the same character rules without changing anything.
 */
using System.Globalization;
using System.Text;
using Telsaren.Compiler;

namespace Telsaren.Studio.Models;

internal static class TelsarenIdentifierNameRules
{
    public static string Normalise(string? value, string fallbackName)
        => Normalise(value, fallbackName, false);

    public static string Normalise(string? value, string fallbackName, bool allowKeywords)
    {
        var normalised = NormaliseEditorText(value, fallbackName);
        if (!allowKeywords && Lexer.IsKeyword(normalised))
            normalised += "_";
        return normalised;
    }

    public static string NormaliseEditorText(string? value)
        => NormaliseEditorText(value, "");

    /// <summary>
    /// Worked example: "9 lives!" gives "_9_lives_". The '9' can't start a name, so it becomes
    /// "_9"; the space becomes "_"; "lives" is kept; '!' adds one more "_". Input is read by UTF-16
    /// code unit, so a character outside the basic plane, such as an emoji, fails both checks. Its
    /// two surrogates then collapse into one underscore.
    /// </summary>
    private static string NormaliseEditorText(string? value, string fallbackName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallbackName;

        var builder = new StringBuilder(value.Length);
        var lastWasInvalid = false;
        foreach (var c in value)
        {
            var isValid = builder.Length == 0 ? IsIdentifierStart(c) : IsIdentifierPart(c);
            if (isValid)
            {
                builder.Append(c);
                lastWasInvalid = false;
            }
            else if (builder.Length == 0 && IsIdentifierPart(c))
            {
                builder.Append('_');
                builder.Append(c);
                lastWasInvalid = false;
            }
            else if (!lastWasInvalid)
            {
                builder.Append('_');
                lastWasInvalid = true;
            }
        }

        var normalised = builder.Length == 0 ? fallbackName : builder.ToString();
        // Text built above always begins with a letter or underscore, so this guard only changes a
        // fallback name: fallback "2D" becomes "_2D".
        if (!string.IsNullOrEmpty(normalised) && !IsIdentifierStart(normalised[0]))
            normalised = "_" + normalised;
        return normalised;
    }

    public static bool IsValid(string? value)
        => IsValid(value, false);

    public static bool IsValid(string? value, bool allowKeywords)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // Surrounding whitespace makes the value invalid rather than being ignored.
        var trimmed = value.Trim();
        if (!string.Equals(value, trimmed, StringComparison.Ordinal))
            return false;
        if (!allowKeywords && Lexer.IsKeyword(trimmed))
            return false;
        if (!IsIdentifierStart(trimmed[0]))
            return false;
        for (var index = 1; index < trimmed.Length; index++)
        {
            if (!IsIdentifierPart(trimmed[index]))
                return false;
        }
        return true;
    }

    public static bool IsIdentifierStart(char c)
        => (c >= 'a' && c <= 'z')
           || (c >= 'A' && c <= 'Z')
           || c == '_'
           || (c > 127 && char.IsLetter(c));

    /// <summary>
    /// Non-ASCII nonspacing marks count as parts, so a combining accent after a letter is kept.
    /// ASCII digits are parts but never starts.
    /// </summary>
    public static bool IsIdentifierPart(char c)
        => (c >= '0' && c <= '9')
           || (c >= 'a' && c <= 'z')
           || (c >= 'A' && c <= 'Z')
           || c == '_'
           || (c > 127
               && (char.IsLetterOrDigit(c)
                   || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark));
}
