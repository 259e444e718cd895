/*
 * Runs Telsaren test code from a compiled image in a collectible load context, and sends the
 * script's standard and error output to the test context. The constructor builds a
 * CompiledExecution, registers shared natives, optional configuration, testing services and the
 * image, and disposes everything again if any step throws. Host calls run the entry point, build
 * an instance or invoke a member. A runtime stop caused by the caller's token becomes an
 * OperationCanceledException. Values from "Owned" calls are released after use.
 * DrainCleanupForHost releases the kept instance, disposes the execution and unloads the context,
 * so it belongs last.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Telsaren.CompiledRuntime;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.Testing.Compiled;

public sealed class CompiledTestSession : ITestExecutionSession
{
    private readonly CompiledExecution _execution;
    private readonly CompiledImage _image;
    /// <summary>
    /// Collectible so that Unload, in the constructor's catch or in DrainCleanupForHost, can free
    /// the code loaded from the image.
    /// </summary>
    private readonly AssemblyLoadContext _loadContext = new("Telsaren compiled test", isCollectible: true);
    /// <summary>
    /// Holds the latest instance from CreateInstanceForHost, owned until DrainCleanupForHost
    /// releases it.
    /// </summary>
    private Value _instance;

    public CompiledTestSession(CompiledImage image, TestExecutionContext context, Action<CompiledExecution>? configure = null)
    {
        _image = image;
        _execution = new CompiledExecution
        {
            OnOutput = text => context.Capture(TestOutputKind.StandardOutput, text),
            OnErrorOutput = text => context.Capture(TestOutputKind.StandardError, text)
        };
        try
        {
            SharedNativeGroups.Register(_execution);
            // Runs after the shared native groups and before the image is registered, so options
            // it sets, such as a debugger, are in place when the image loads.
            configure?.Invoke(_execution);
            TestingRuntimeRegistry.Register(new Services(_execution), context);
            image.RegisterInto(_execution, _loadContext);
            // Checked after registration, so a debugger from configure is accepted only if the
            // loaded image reports Debug instrumentation.
            if (_execution.Debugger is not null && _execution.Instrumentation != CompiledInstrumentation.Debug)
                throw new InvalidDataException("Compiled test debugging requires a Debug-instrumented image.");
        }
        catch
        {
            _execution.Dispose();
            _loadContext.Unload();
            throw;
        }
    }

    public void ExecuteDefinitions(CancellationToken cancellationToken)
        => Invoke(() => _execution.InvokeGeneratedOwned(_image.Manifest.EntryId), cancellationToken);

    public Value CreateInstanceForHost(string className, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancelling the token asks the execution to stop. The resulting CompiledStopException is
        // mapped only while the token is cancelled, so other stops propagate unchanged.
        using var registration = cancellationToken.Register(_execution.RequestStop);
        try { return _instance = _execution.ConstructOwned(_execution.RequireClass(className)); }
        catch (CompiledStopException) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
    }

    public void InvokeMethodForHost(Value target, string methodName, CancellationToken cancellationToken)
        => Invoke(() => _execution.InvokeMemberOwned(target, methodName), cancellationToken);

    private void Invoke(Func<Value> body, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var registration = cancellationToken.Register(_execution.RequestStop);
        // Starts as default so the finally block can release it even when body throws before
        // assigning.
        Value result = default;
        try
        {
            result = body();
            // Waits on the result in case it is a task. The awaited value is a separate owned
            // value and is released here, while result is released in finally.
            Value awaited = _execution.AwaitForHostOwned(result, cancellationToken);
            _execution.ReleaseValue(awaited);
        }
        catch (CompiledStopException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        finally { _execution.ReleaseValue(result); }
    }

    public void DrainCleanupForHost()
    {
        _execution.ReleaseValue(_instance);
        _instance = default;
        try { _execution.Dispose(); }
        finally { _loadContext.Unload(); }
    }

    public IReadOnlyList<DebugFrame> GetCallStackForHost(RuntimeError error) => _execution.GetCallStackForHost(error);

    public TestExceptionInfo DescribeHostFailure(Exception error)
    {
        CompiledFailureReport report = _execution.DescribeFailure(error);
        // The support identifier is appended to the message, and each report frame keeps only its
        // name, file and line.
        return new TestExceptionInfo("CompiledRuntimeFailure", report.Message + " Support identifier: " + report.SupportId + ".", report.Source,
            report.Frames.Select(frame => new TestStackFrame(frame.Name, frame.Location.File, frame.Location.Line)).ToArray());
    }

    private sealed class Services(CompiledExecution e) : TestingRuntimeServices(e)
    {
        /// <summary>
        /// Releases the owned reference and hands back the same value, so callers receive it
        /// without owning it.
        /// </summary>
        private Value Borrow(Value owned)
        {
            e.ReleaseValue(owned);
            return owned;
        }

        public override bool SemanticEquals(Value left, Value right)
        {
            Value result = e.BinaryOwned(TokenType.Equal, left, right);
            try { return result.AsBool; }
            finally { e.ReleaseValue(result); }
        }

        public override Value InvokeCallableFromNativePreservingCaller(
            Value callable,
            Value[] arguments,
            bool awaitCompletion)
            => Borrow(e.InvokeCallableForHostOwned(callable, arguments, awaitCompletion));

        public override bool IsRuntimeTypeAssignableTo(string actual, string expected)
        {
            // Walks the superclass chain from the actual class, comparing names without case. For
            // example, a class whose superclass is "Base" matches "base". An unknown actual name
            // yields false.
            for (TelsarenClass? type = e.FindRuntimeClass(actual); type is not null; type = type.Superclass)
                if (type.Name.Equals(expected, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public override Value CreateExceptionValueForHost(RuntimeError error)
        {
            Value validation = e.ExceptionOwned(error);
            // The error is discarded once its exception value exists, before that value is
            // borrowed.
            e.DiscardError(error);
            return Borrow(validation);
        }

        public override Value CreateFileSystemItemForHost(string path)
        {
            Value item = e.CreateNativeInstance("FileSystemItem");
            // Stores the absolute path, so a relative path resolves against the current directory
            // at call time.
            e.SetField(item, "$path", Value.Str(Path.GetFullPath(path)));
            return item;
        }

        public override Value CreateCompletedTaskForHost(Value result)
            => e.CreateCompletedTask(result);

        public override Value ReadPropertyForHost(Value target, string name)
            => Borrow(e.ReadMetadataPropertyOwned(target, name));

        public override Value InvokeByName(Value target, string name, Value[] arguments)
            => Borrow(e.InvokeMemberOwned(target, name, arguments));
    }
}
