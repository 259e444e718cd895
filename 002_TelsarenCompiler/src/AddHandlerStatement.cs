/*
 * Holds one parsed add-handler statement as a node that is not changed after it is built: the
 * expression giving the event source, the event name token and the handler expression, which
 * visitors read through VisitAddHandler.
 */
namespace Telsaren.Compiler
{
    public class AddHandlerStatement : Statement
    {
        public Expression EventSource { get; }
        public Token EventName { get; }
        public Expression Handler { get; }

        public AddHandlerStatement(Expression eventSource, Token eventName, Expression handler, SourceLocation location)
            : base(location)
        {
            EventSource = eventSource;
            EventName = eventName;
            Handler = handler;
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitAddHandler(this);
    }
}
