using Avalonia.Threading;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Runs automation work on the Avalonia UI thread, where the Studio's view models live; a caller
/// already on that thread runs it at once.
/// </summary>
internal sealed class AvaloniaStudioAutomationDispatcher : IStudioAutomationDispatcher
{
    public ValueTask<TResult> InvokeAsync<TResult>(Func<TResult> action, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Dispatcher.UIThread.CheckAccess())
            return ValueTask.FromResult(action());
        return new ValueTask<TResult>(Dispatcher.UIThread.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).GetTask());
    }
}
