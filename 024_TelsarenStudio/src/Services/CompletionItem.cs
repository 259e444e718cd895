using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

/// <summary>
/// One entry of a completion list. A method item can ask for its call parentheses and parameter
/// placeholders to be inserted with it.
/// </summary>
public sealed class CompletionItem
{
    public string Label { get; init; } = "";
    public string InsertText { get; init; } = "";
    public CompletionItemKind Kind { get; init; }
    public string? Detail { get; init; }
    public string? Description { get; init; }
    public DeprecationInfo? Deprecation { get; init; }
    public bool IsReadonlyProperty { get; init; }
    public bool InsertCallParentheses { get; init; }
    public IReadOnlyList<string> ParameterPlaceholders { get; init; } = [];
    public bool ShowParameterHintsAfterInsertion { get; init; }
    /// <summary>Lower groups sort first in the completion window.</summary>
    public int DisplayGroup { get; init; }

    /// <summary>The completion window's order: lower groups first, then labels ignoring case.</summary>
    public static IComparer<CompletionItem> DisplayComparer { get; } = Comparer<CompletionItem>.Create((left, right) =>
    {
        var byGroup = left.DisplayGroup.CompareTo(right.DisplayGroup);
        return byGroup != 0 ? byGroup : StringComparer.OrdinalIgnoreCase.Compare(left.Label, right.Label);
    });
    public bool IsDeprecated => Deprecation is not null;

    /// <summary>The signature shown as a parameter hint, with its description below when asked for.</summary>
    public string GetParameterHintText(bool includeDescription)
    {
        var signature = string.IsNullOrWhiteSpace(Detail) ? Label : Detail;
        return includeDescription && !string.IsNullOrWhiteSpace(Description)
            ? signature + "\n" + Description
            : signature;
    }
    public string DeprecationText => string.IsNullOrWhiteSpace(Deprecation?.Message)
        ? "Deprecated"
        : "Deprecated: " + Deprecation.Message;
}
