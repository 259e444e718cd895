/*
 * Models a select-case statement: one test expression, a list of cases, each with its match
 * values, body and own location, and an optional else branch.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class SelectCaseStatement : Statement
    {
        public Expression TestExpression { get; }
        public List<(List<Expression> Values, List<Statement> Body, SourceLocation Location)> Cases { get; }
        public List<Statement>? ElseBranch { get; }
        /// <summary>
        /// Kept apart from the node's own Location so the else clause has its own position; the
        /// constructor does not require it to be null exactly when ElseBranch is.
        /// </summary>
        public SourceLocation? ElseLocation { get; }

        public SelectCaseStatement(Expression testExpression, List<(List<Expression>, List<Statement>, SourceLocation)> cases, List<Statement>? elseBranch, SourceLocation? elseLocation, SourceLocation location) : base(location)
        {
            TestExpression = testExpression;
            Cases = cases;
            ElseBranch = elseBranch;
            ElseLocation = elseLocation;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitSelectCase(this);
    }
}
