/*
 * Represents a throw statement whose Value expression is required, unlike the nullable one in
 * ReturnStatement.
 */
namespace Telsaren.Compiler
{
    public class ThrowStatement : Statement
    {
        public Expression Value { get; }

        public ThrowStatement(Expression value, SourceLocation location) : base(location)
        {
            Value = value;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitThrow(this);
    }
}
