namespace Telsaren.Studio.Services;

/// <summary>A runtime exception a debugged app reported, with where it was raised.</summary>
public sealed record RuntimeExceptionSnapshot(string Message, string File, int Line, int Column);
