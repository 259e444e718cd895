/*
 * Abstract base whose Accept makes each concrete statement pick its own visitor method.
 */
namespace Telsaren.Compiler
{
    public abstract class Statement : AstNode
    {
        public abstract T Accept<T>(IStatementVisitor<T> visitor);
        protected Statement(SourceLocation location) : base(location) { }
    }
}
