using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Raised when the editor has completions for an explicit completion request.
/// </summary>
internal sealed class TelsarenCodeEditorCompletionRequestedEventArgs(CompletionContext context, CompletionResult result) : EventArgs
{
    public CompletionContext Context { get; } = context;
    public CompletionResult Result { get; } = result;
}
