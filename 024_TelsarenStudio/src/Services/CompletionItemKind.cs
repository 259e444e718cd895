/*
 * The kinds of symbol that a completion item can represent.
 */
namespace Telsaren.Studio.Services;

public enum CompletionItemKind
{
    Keyword,
    Type,
    Namespace,
    Variable,
    Method,
    Property,
    Constant,
    Event,
    Sub
}
