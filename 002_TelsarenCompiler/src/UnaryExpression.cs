/*
 * Expression node applying one operator token to a single operand expression; what the operator
 * does is left to whichever visitor handles VisitUnary.
 */
namespace Telsaren.Compiler
{
    public class UnaryExpression : Expression
    {
        public Token Operator { get; }
        public Expression Operand { get; }

        public UnaryExpression(Token op, Expression operand, SourceLocation location) : base(location)
        {
            Operator = op;
            Operand = operand;
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitUnary(this);
    }
}
