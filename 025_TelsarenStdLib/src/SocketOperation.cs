/*
 * Runs an asynchronous native task for a script value and hands its outcome back to the execution
 * as a pending native operation. The non-generic overload adapts a task with no result to the
 * generic one. It does this with a dummy true result and a createResult that yields the default
 * Value. The generic overload binds a timeout-driven cancellation source to the operation and
 * starts the task without awaiting it. It then returns the operation's BorrowedTask at once. When
 * onDelivered is supplied, the hook runs on the execution through a callback bridge before the
 * result is posted.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Telsaren.StdLib;

internal static class SocketOperation
{
    internal static Value Start(
        ITelsarenExecution execution,
        Value owner,
        TimeSpan timeout,
        Func<System.Threading.CancellationToken, Task> invoke,
        Func<Exception, RuntimeError>? mapError = null)
    {
        return Start(
            execution,
            owner,
            timeout,
            async token =>
            {
                await invoke(token).ConfigureAwait(false);
                return true;
            },
            static (_, _) => default,
            mapError,
            null,
            null,
            null);
    }

    internal static Value Start<T>(
        ITelsarenExecution execution,
        Value owner,
        TimeSpan timeout,
        Func<System.Threading.CancellationToken, Task<T>> invoke,
        Func<ITelsarenExecution, T, Value> createResult,
        Func<Exception, RuntimeError>? mapError = null,
        Action<T>? discard = null,
        Action<ITelsarenExecution, T>? onDelivered = null,
        Func<T, bool>? hasEvent = null)
    {
        // The token fires after the timeout, or earlier when the operation's close callback
        // cancels it. The source is disposed when Run finishes, or immediately if setup throws.
        var cancellation = new System.Threading.CancellationTokenSource(timeout);
        var token = cancellation.Token;
        IExecutionNativeCallbacks? delivery = null;
        try
        {
            if (onDelivered != null)
            {
                // The callback bridge exists only when there is a delivery hook. With delivery
                // left null, every result is posted straight through PostResult.
                delivery = execution.CreateNativeCallbacks(null);
            }

            var operation = execution.BeginNativeOperation(new ReadOnlySpan<Value>(in owner), () =>
            {
                // The close callback releases the bridge and cancels the task.
                // ObjectDisposedException is swallowed because Run may already have disposed the
                // source.
                delivery?.Dispose();
                try { cancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            });

            // Fire-and-forget: every exception from the task is caught inside Run and posted as a
            // failure, so nothing escapes unobserved.
            _ = Run();

            async Task Run()
            {
                try
                {
                    try
                    {
                        var invokeResult = await invoke(token).ConfigureAwait(false);
                        var discardResult = discard == null ? null : new Action(() => discard(invokeResult));
                        // A null hasEvent does not skip delivery; only an explicit false result
                        // bypasses onDelivered.
                        if (delivery == null || hasEvent?.Invoke(invokeResult) == false)
                        {
                            operation.PostResult(owner => createResult(owner, invokeResult), discardResult);
                            return;
                        }

                        delivery.Post(owner =>
                        {
                            try
                            {
                                onDelivered!(owner, invokeResult);
                                operation.PostResult(a => createResult(a, invokeResult), discardResult);
                            }
                            catch
                            {
                                // If the hook or the post throws, the operation is cancelled
                                // before rethrowing so it does not stay pending.
                                operation.Cancel();
                                throw;
                            }
                        }, discardResult);
                    }
                    catch (Exception ex)
                    {
                        // A null mapError, or one returning null, falls back to a socket error
                        // built from the exception message and its mapped socket error kind.
                        operation.PostFailure(mapError?.Invoke(ex) ?? TCPClientMethods.CreateSocketError(ex.Message, TCPClientMethods.MapToSocketError(ex)));
                    }
                }
                finally
                {
                    cancellation.Dispose();
                }
            }

            return operation.BorrowedTask;
        }
        catch
        {
            delivery?.Dispose();
            cancellation.Dispose();
            throw;
        }
    }
}
