/*
 * Expression node holding a keyword token and a method token, passed to visitors through
 * VisitSuper.
 */
namespace Telsaren.Compiler
{
    public class SuperExpression : Expression
    {
        public Token Keyword { get; }
        public Token Method { get; }

        public SuperExpression(Token keyword, Token method, SourceLocation location) : base(location)
        {
            Keyword = keyword;
            Method = method;
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitSuper(this);
    }
}
