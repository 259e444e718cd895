/*
 * Records for bound event statements: declaring an event on a class, binding a handler method by
 * id, raising an event on a receiver with arguments, adding or removing a handler expression, and
 * activating a method by id. Each passes its source point to BoundStatement.
 */
namespace Telsaren.Compiler;

public sealed record BoundDeclareEvent(string ClassName, string EventName, BoundSourcePoint Point) : BoundStatement(Point);

public sealed record BoundBindEventHandler(string ClassName, string EventOwner, string EventName, string MethodId, BoundSourcePoint Point) : BoundStatement(Point);

public sealed record BoundRaiseEvent(BoundExpression Receiver, string EventOwner, string EventName, System.Collections.Immutable.ImmutableArray<BoundExpression> Arguments, BoundSourcePoint Point) : BoundStatement(Point);

public sealed record BoundEventSubscription(
    BoundExpression Receiver,
    string EventOwner,
    string EventName,
    BoundExpression Handler,
    bool Remove,
    BoundSourcePoint Point) : BoundStatement(Point);

public sealed record BoundActivateMethod(string MethodId, BoundSourcePoint Point) : BoundStatement(Point);
