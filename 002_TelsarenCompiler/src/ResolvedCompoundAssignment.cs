/*
 * Holds a compound assignment split into its read expression, binary operation and write
 * expression.
 */
namespace Telsaren.Compiler;


public sealed record ResolvedCompoundAssignment(
    Expression Read,
    BinaryExpression Operation,
    Expression Write
);
