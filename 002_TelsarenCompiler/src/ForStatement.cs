/*
 * Models a counted for loop: the loop variable with an optional type token, start and end
 * expressions, an optional step, a direction flag and the body. Each value is stored unchanged for
 * visitors through VisitFor.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class ForStatement : Statement
    {
        public Token Variable { get; }
        public Token? TypeName { get; }
        public Expression Start { get; }
        public Expression End { get; }
        /// <summary>
        /// Null when no step expression was given; the node itself supplies no default step.
        /// </summary>
        public Expression? Step { get; }
        public bool IsDownTo { get; }
        public List<Statement> Body { get; }

        public ForStatement(Token variable, Token? typeName, Expression start, Expression end, Expression? step, bool isDownTo, List<Statement> body, SourceLocation location) : base(location)
        {
            Variable = variable;
            TypeName = typeName;
            Start = start;
            End = end;
            Step = step;
            IsDownTo = isDownTo;
            Body = body;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitFor(this);
    }
}
