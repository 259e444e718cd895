/*
 * Represents a return statement as its keyword token and an optional value expression, which is
 * null when no value is given.
 */
namespace Telsaren.Compiler
{
    public class ReturnStatement : Statement
    {
        public Token Keyword { get; }
        public Expression? Value { get; }

        public ReturnStatement(Token keyword, Expression? value, SourceLocation location) : base(location)
        {
            Keyword = keyword;
            Value = value;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitReturn(this);
    }
}
