/*
 * Declares one Visit method per expression node kind, so each node can dispatch to its matching
 * method and the visitor returns a T for that node. Adding a new expression kind means adding a
 * method here, which every implementing visitor must then supply.
 */
namespace Telsaren.Compiler;

/// <summary>
/// T is covariant, so a visitor producing a reference type such as string can be used where one
/// producing object is expected.
/// </summary>
public interface IExpressionVisitor<out T>
{
    T VisitLiteral(LiteralExpression expr);
    T VisitBoolean(BooleanExpression expr);
    T VisitNothing(NothingExpression expr);
    T VisitBinary(BinaryExpression expr);
    T VisitLogical(LogicalExpression expr);
    T VisitConditional(ConditionalExpression expr);
    T VisitUnary(UnaryExpression expr);
    T VisitGrouping(GroupingExpression expr);
    T VisitVariable(VariableExpression expr);
    T VisitAssignment(AssignmentExpression expr);
    T VisitCompoundAssignment(CompoundAssignmentExpression expr);
    T VisitCall(CallExpression expr);
    T VisitGet(GetExpression expr);
    T VisitSet(SetExpression expr);
    T VisitMe(MeExpression expr);
    T VisitSelf(SelfExpression expr);
    T VisitSuper(SuperExpression expr);
    T VisitNew(NewExpression expr);
    T VisitInterpolatedString(InterpolatedStringExpression expr);
    T VisitArrayLiteral(ArrayLiteralExpression expr);
    T VisitDictionaryLiteral(DictionaryLiteralExpression expr);
    T VisitIndex(IndexExpression expr);
    T VisitIndexSet(IndexSetExpression expr);
    T VisitInlineFunction(InlineFunctionExpression expr);
    T VisitAddressOf(AddressOfExpression expr);
    T VisitDotShorthand(DotShorthandExpression expr);
    T VisitAwait(AwaitExpression expr);
}
