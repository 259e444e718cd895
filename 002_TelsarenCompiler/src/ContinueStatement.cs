/*
 * Represents a continue statement as its keyword plus an optional loop-kind token, which is null
 * when none was given; visitors reach it through VisitContinue.
 */
namespace Telsaren.Compiler
{
    public class ContinueStatement : Statement
    {
        public Token Keyword { get; }
        public Token? LoopType { get; }

        public ContinueStatement(Token keyword, Token? loopType, SourceLocation location) : base(location)
        {
            Keyword = keyword;
            LoopType = loopType;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitContinue(this);
    }
}
