namespace Telsaren.Studio.Automation.Operations;

/// <summary>Stops the active script run.</summary>
public sealed record RunStopParameters;

/// <summary>Result of a run stop request.</summary>
public sealed record RunStopResult;
