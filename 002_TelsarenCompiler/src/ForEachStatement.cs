/*
 * Models a for-each loop over a collection expression, with the loop variable token, an optional
 * type token that is null when omitted, and the body statements. The constructor keeps every value
 * as passed, the body list by reference.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class ForEachStatement : Statement
    {
        public Token Variable { get; }
        public Token? TypeName { get; }
        public Expression Collection { get; }
        public List<Statement> Body { get; }

        public ForEachStatement(Token variable, Token? typeName, Expression collection, List<Statement> body, SourceLocation location) : base(location)
        {
            Variable = variable;
            TypeName = typeName;
            Collection = collection;
            Body = body;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitForEach(this);
    }
}
