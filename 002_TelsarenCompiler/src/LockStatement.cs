/*
 * Models a lock statement as the expression to lock on and the body statements, both kept as given
 * and visited through VisitLock.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class LockStatement : Statement
    {
        public Expression Expression { get; }
        public List<Statement> Body { get; }

        public LockStatement(Expression expression, List<Statement> body, SourceLocation location) : base(location)
        {
            this.Expression = expression;
            Body = body;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitLock(this);
    }
}
