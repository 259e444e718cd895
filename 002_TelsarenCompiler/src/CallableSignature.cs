namespace Telsaren.Compiler;

/// <summary>Helpers for callable values and the type-argument text of generic type names.</summary>
internal static class CallableSignature
{
    /// <summary>A callable value (closure, method or native function read as a value) is an owned Object reference.</summary>
    public static BoundValueType MakeTypeToken(string name) => BoundValueType.Object;

    /// <summary>
    /// Splits "Integer, Dictionary(Of String, Integer)" at its top-level commas into trimmed type
    /// names; commas inside parentheses belong to the nested name.
    /// </summary>
    public static IReadOnlyList<string> SplitTypeNames(string text)
    {
        var names = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    break;
                case ',' when depth == 0:
                    names.Add(text[start..i].Trim());
                    start = i + 1;
                    break;
            }
        }
        if (text.Length > 0)
            names.Add(text[start..].Trim());
        return names;
    }
}
