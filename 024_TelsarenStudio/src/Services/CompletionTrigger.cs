/*
 * The situations in which code completion is requested.
 */
namespace Telsaren.Studio.Services;

public enum CompletionTrigger
{
    Dot,
    StatementLevel,
    TypePosition,
    ParameterHint
}
