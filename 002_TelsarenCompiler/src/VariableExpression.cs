/*
 * Expression node naming a variable by its token alone, visited through VisitVariable.
 */
namespace Telsaren.Compiler
{
    public class VariableExpression : Expression
    {
        public Token Name { get; }

        public VariableExpression(Token name, SourceLocation location) : base(location)
        {
            Name = name;
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitVariable(this);
    }
}
