using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// The items a completion request found, with the trigger that decided the kind of list.
/// </summary>
public sealed class CompletionResult
{
    public List<CompletionItem> Items { get; init; } = [];
    public CompletionTrigger Trigger { get; init; }
}
