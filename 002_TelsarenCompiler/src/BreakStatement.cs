/*
 * Records a break statement by its keyword token alone; visitors reach it through VisitBreak.
 */
namespace Telsaren.Compiler
{
    public class BreakStatement : Statement
    {
        public Token Keyword { get; }

        public BreakStatement(Token keyword, SourceLocation location) : base(location)
        {
            Keyword = keyword;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitBreak(this);
    }
}
