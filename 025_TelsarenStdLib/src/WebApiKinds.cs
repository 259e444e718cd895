namespace Telsaren.StdLib;

/// <summary>What a Web control member is: a property, a method, an event, or an AddHandler hook.</summary>
public enum WebApiMemberKind
{
    Property,
    Method,
    Event,
    AddHandler
}

/// <summary>
/// Where a Web control member runs: on the server session, in the browser client, or (for a
/// zero-argument member) on either side.
/// </summary>
public enum WebApiExecutionSide
{
    Server,
    Client,
    BothZeroArgument
}
