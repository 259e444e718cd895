/*
 * Mirrors AddHandlerStatement field for field, holding the event source expression, event name
 * token and handler expression, but dispatches to VisitRemoveHandler so visitors can tell the two
 * apart.
 */
namespace Telsaren.Compiler
{
    public class RemoveHandlerStatement : Statement
    {
        public Expression EventSource { get; }
        public Token EventName { get; }
        public Expression Handler { get; }

        public RemoveHandlerStatement(Expression eventSource, Token eventName, Expression handler, SourceLocation location)
            : base(location)
        {
            EventSource = eventSource;
            EventName = eventName;
            Handler = handler;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitRemoveHandler(this);
    }
}
