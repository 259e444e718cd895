/*
 * Describes an IDE script debug invocation. It holds a debug session, a task that completes with
 * the execution result, an async wait for the connection, and async disposal.
 */
using System.Collections.Concurrent;
using Telsaren.Compiler;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Automation;
using Telsaren.Testing;

namespace Telsaren.Studio.Services.IdeScripts;

internal interface IIdeScriptDebugInvocation : IAsyncDisposable
{
    IDebugSession Session { get; }
    Task<IdeScriptExecutionResult> Completion { get; }

    Task<bool> WaitForConnectionAsync(CancellationToken cancellationToken);
}
