/*
 * Represents raising an event by name with its argument expressions in call order; visitors
 * receive the node through VisitRaiseEvent, and the list is kept by reference.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class RaiseEventStatement : Statement
    {
        public Token Name { get; }
        public List<Expression> Arguments { get; }

        public RaiseEventStatement(Token name, List<Expression> arguments, SourceLocation location)
            : base(location)
        {
            Name = name;
            Arguments = arguments;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitRaiseEvent(this);
    }
}
