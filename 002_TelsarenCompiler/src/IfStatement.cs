/*
 * Models an if statement as a first condition with its then-branch, zero or more else-if pairs
 * kept in list order, and an else branch that is null when absent.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class IfStatement : Statement
    {
        public Expression Condition { get; }
        public List<Statement> ThenBranch { get; }
        public List<(Expression Condition, List<Statement> Body)> ElseIfBranches { get; }
        public List<Statement>? ElseBranch { get; }

        /// <summary>
        /// The constructor takes unnamed tuples; they convert to the named ElseIfBranches element
        /// type because tuple element names do not change type identity.
        /// </summary>
        public IfStatement(Expression condition, List<Statement> thenBranch, List<(Expression, List<Statement>)> elseIfBranches, List<Statement>? elseBranch, SourceLocation location) : base(location)
        {
            Condition = condition;
            ThenBranch = thenBranch;
            ElseIfBranches = elseIfBranches;
            ElseBranch = elseBranch;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitIf(this);
    }
}
