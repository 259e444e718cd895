/*
 * Models a do-loop as a DoLoopKind value, one condition expression and the body statements, handed
 * to visitors through VisitDoLoop. The constructor stores all three as given, with no check of how
 * Kind and Condition relate.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class DoLoopStatement : Statement
    {
        public DoLoopKind Kind { get; }
        public Expression Condition { get; }
        public List<Statement> Body { get; }

        public DoLoopStatement(DoLoopKind kind, Expression condition, List<Statement> body, SourceLocation location) : base(location)
        {
            Kind = kind;
            Condition = condition;
            Body = body;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitDoLoop(this);
    }
}
