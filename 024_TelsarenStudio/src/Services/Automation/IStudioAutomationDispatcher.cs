/*
 * Invokes a function through a dispatcher and awaits its typed result.
 */
namespace Telsaren.Studio.Services.Automation;

internal interface IStudioAutomationDispatcher
{
    ValueTask<TResult> InvokeAsync<TResult>(Func<TResult> action, CancellationToken cancellationToken);
}
