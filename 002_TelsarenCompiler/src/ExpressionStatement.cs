/*
 * Wraps one expression so it can stand in a statement list; visitors reach the expression through
 * VisitExpressionStatement.
 */
namespace Telsaren.Compiler
{
    public class ExpressionStatement : Statement
    {
        public Expression Expression { get; }

        public ExpressionStatement(Expression expression, SourceLocation location) : base(location)
        {
            this.Expression = expression;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitExpressionStatement(this);
    }
}
