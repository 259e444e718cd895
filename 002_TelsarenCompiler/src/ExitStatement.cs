/*
 * Represents an exit statement with the same shape as ContinueStatement: a keyword token and a
 * loop-kind token that may be null.
 */
namespace Telsaren.Compiler
{
    public class ExitStatement : Statement
    {
        public Token Keyword { get; }
        public Token? LoopType { get; }

        public ExitStatement(Token keyword, Token? loopType, SourceLocation location) : base(location)
        {
            Keyword = keyword;
            LoopType = loopType;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitExit(this);
    }
}
