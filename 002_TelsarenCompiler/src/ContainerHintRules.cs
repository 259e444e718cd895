/*
 * Decides whether a node or type will hold an array, a dictionary or neither, so emission can pick
 * a container form. Expression looks through parentheses and hands variables to the caller's read
 * callback. Declaration checks the array flag, then the declared type name, then the initializer.
 * Type checks an already resolved symbol.
 */
namespace Telsaren.Compiler;

public static class ContainerHintRules
{
    public static ContainerEmissionHint Expression(Expression expression,
        Func<VariableExpression, ContainerEmissionHint> read) =>
        expression switch
        {
            ArrayLiteralExpression => ContainerEmissionHint.Array,
            DictionaryLiteralExpression => ContainerEmissionHint.Dictionary,
            VariableExpression variable => read(variable),
            GroupingExpression grouping => Expression(grouping.Inner, read),
            _ => ContainerEmissionHint.Unknown,
        };

    public static ContainerEmissionHint Declaration(VarDeclaration declaration,
        Func<VariableExpression, ContainerEmissionHint> read)
    {
        if (declaration.IsArray) return ContainerEmissionHint.Array;
        // The match ignores case, and a missing type name gives null, which falls to Unknown.
        var result = declaration.TypeName?.Lexeme.ToUpperInvariant() switch
        {
            "ARRAY" => ContainerEmissionHint.Array,
            "DICTIONARY" => ContainerEmissionHint.Dictionary,
            _ => ContainerEmissionHint.Unknown,
        };
        // A declared type wins over the initializer, so a Dictionary declaration with an array
        // literal stays Dictionary.
        return result != ContainerEmissionHint.Unknown ? result
            : declaration.Initializer == null ? ContainerEmissionHint.Unknown
            : Expression(declaration.Initializer, read);
    }

    public static ContainerEmissionHint Type(TypeSymbol type) => !type.IsArray
        ? type.Name.Equals("Dictionary", StringComparison.OrdinalIgnoreCase) ? ContainerEmissionHint.Dictionary : ContainerEmissionHint.Unknown
        : ContainerEmissionHint.Array;
}
