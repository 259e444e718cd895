/*
 * Groups an ordered list of statements into one statement node; the list is kept by reference, not
 * copied.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class BlockStatement : Statement
    {
        public List<Statement> Statements { get; }

        public BlockStatement(List<Statement> statements, SourceLocation location) : base(location)
        {
            Statements = statements;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitBlock(this);
    }
}
