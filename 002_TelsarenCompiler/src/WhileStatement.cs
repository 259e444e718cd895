/*
 * Models a while loop as a condition expression and body statements; unlike DoLoopStatement it
 * carries no kind, and visitors reach it through VisitWhile.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class WhileStatement : Statement
    {
        public Expression Condition { get; }
        public List<Statement> Body { get; }

        public WhileStatement(Expression condition, List<Statement> body, SourceLocation location) : base(location)
        {
            Condition = condition;
            Body = body;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitWhile(this);
    }
}
