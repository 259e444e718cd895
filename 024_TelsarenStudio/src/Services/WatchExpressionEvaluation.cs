/*
 * Holds one watch expression's evaluation: its id, its status, the resulting variable entry, and
 * any error text.
 */
using Telsaren.DebugProtocol;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public sealed class WatchExpressionEvaluation
{
    public string Id { get; init; } = "";
    public WatchExpressionStatus Status { get; init; }
    public LocalVariableEntry? Variable { get; init; }
    public string? Error { get; init; }
}
