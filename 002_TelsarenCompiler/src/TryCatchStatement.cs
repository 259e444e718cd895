/*
 * Models a try statement: the try body, catch clauses in list order, each with an exception type
 * token, a variable name token and its body, and a finally body.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class TryCatchStatement : Statement
    {
        public List<Statement> TryBody { get; }
        public List<(Token ExceptionType, Token VariableName, List<Statement> Body)> CatchClauses { get; }
        public List<Statement> FinallyBody { get; }

        /// <summary>
        /// Takes unnamed tuples, which convert to the named CatchClauses element type; the finally
        /// body is declared non-nullable, unlike the optional else branches of other nodes.
        /// </summary>
        public TryCatchStatement(List<Statement> tryBody, List<(Token, Token, List<Statement>)> catchClauses, List<Statement> finallyBody, SourceLocation location) : base(location)
        {
            TryBody = tryBody;
            CatchClauses = catchClauses;
            FinallyBody = finallyBody;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitTryCatch(this);
    }
}
