using System.Diagnostics;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.Testing;

/// <summary>Where a test keeps its temporary folder and how much of its output is kept.</summary>
public sealed record TestRunnerOptions(
    string? TemporaryRoot = null,
    bool KeepTemporaryFiles = false,
    int MaximumOutputBytes = TestExecutionContext.DefaultMaximumOutputBytes);

/// <summary>
/// One isolated execution of a test image: the runner drives its phases, the session runs them on
/// its own engine (the VM here, compiled code in Telsaren.Testing.Compiled).
/// </summary>
public interface ITestExecutionSession
{
    void ExecuteDefinitions(CancellationToken cancellationToken);
    Value CreateInstanceForHost(string className, CancellationToken cancellationToken);
    void InvokeMethodForHost(Value target, string methodName, CancellationToken cancellationToken);
    void DrainCleanupForHost();
    IReadOnlyList<DebugFrame> GetCallStackForHost(RuntimeError error);
    TestExceptionInfo DescribeHostFailure(Exception error);
}

/// <summary>
/// Runs one discovered test in a fresh session: definitions, constructor, SetUp, the test, then
/// TearDown, and turns what happened into one TestResult.
/// </summary>
public static class TelsarenTestRunner
{
    /// <summary>Runs a test from an interpreted bytecode image in its own VM.</summary>
    public static TestResult Run(
        TelsarenFunction function,
        TestDescriptor test,
        Action<VM.VM>? configure = null,
        TestRunnerOptions? options = null,
        CancellationToken cancellationToken = default) =>
        Run(test, context => new VmTestSession(function, context, configure), options, cancellationToken);

    public static TestResult Run(
        TestDescriptor test,
        Func<TestExecutionContext, ITestExecutionSession> createSession,
        TestRunnerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(test);
        ArgumentNullException.ThrowIfNull(createSession);
        options ??= new TestRunnerOptions();
        var context = new TestExecutionContext(
            test.StableId, test.DisplayName, options.TemporaryRoot, options.KeepTemporaryFiles, options.MaximumOutputBytes);
        var stopwatch = Stopwatch.StartNew();
        ITestExecutionSession? session = null;
        Outcome outcome = new(TestResultStatus.Passed);
        TestExceptionInfo? secondary = null;
        try
        {
            context.Phase = TestExecutionPhase.Definitions;
            session = createSession(context);
            session.ExecuteDefinitions(cancellationToken);
            context.Phase = TestExecutionPhase.Constructor;
            var instance = session.CreateInstanceForHost(test.DeclaringClassCanonicalName, cancellationToken);
            context.Phase = TestExecutionPhase.SetUp;
            session.InvokeMethodForHost(instance, "SetUp", cancellationToken);
            try
            {
                context.Phase = TestExecutionPhase.Test;
                session.InvokeMethodForHost(instance, test.MethodName, cancellationToken);
            }
            catch (Exception error)
            {
                outcome = Classify(session, error, cancellationToken);
            }
            // TearDown runs after a failed test too; its own failure is reported only when the test
            // itself passed, else it is kept as the secondary exception.
            try
            {
                context.Phase = TestExecutionPhase.TearDown;
                session.InvokeMethodForHost(instance, "TearDown", cancellationToken);
            }
            catch (Exception error)
            {
                if (outcome.Status == TestResultStatus.Passed)
                    outcome = Classify(session, error, cancellationToken);
                else
                    secondary = Classify(session, error, cancellationToken).Exception;
            }
        }
        catch (Exception error)
        {
            outcome = Classify(session, error, cancellationToken);
        }
        finally
        {
            context.Phase = TestExecutionPhase.Cleanup;
            try { session?.DrainCleanupForHost(); }
            catch (Exception error) { context.Warnings.Add(new TestWarning("Test cleanup failed: " + error.Message)); }
            context.Phase = TestExecutionPhase.Complete;
            context.Dispose();
        }

        return new TestResult(
            test.StableId,
            test.DisplayName,
            outcome.Status,
            stopwatch.Elapsed,
            outcome.Failure,
            outcome.Exception,
            context.Output.ToArray(),
            context.Warnings.ToArray(),
            outcome.SkipReason,
            context.OutputTruncated,
            RetainedTemporaryPath: context.RetainedTemporaryPath,
            SecondaryException: secondary);
    }

    private sealed record Outcome(
        TestResultStatus Status,
        AssertionFailure? Failure = null,
        TestExceptionInfo? Exception = null,
        string? SkipReason = null);

    private static Outcome Classify(ITestExecutionSession? session, Exception error, CancellationToken cancellationToken)
    {
        if (error is OperationCanceledException && cancellationToken.IsCancellationRequested)
            return new Outcome(TestResultStatus.Cancelled);
        if (error is RuntimeError runtimeError)
        {
            switch (runtimeError.HostPayload)
            {
                case AssertionFailureSignal signal:
                    return new Outcome(TestResultStatus.Failed, signal.Failure with { Location = runtimeError.Location });
                case SkipTestSignal skip:
                    return new Outcome(TestResultStatus.Skipped, SkipReason: skip.Reason);
            }
            var frames = session?.GetCallStackForHost(runtimeError) ?? [];
            return new Outcome(TestResultStatus.Error, Exception: new TestExceptionInfo(
                runtimeError.ExceptionTypeName,
                runtimeError.Message,
                runtimeError.Location,
                frames.Select(frame => new TestStackFrame(frame.Name, frame.Location.File, frame.Location.Line)).ToArray()));
        }
        return new Outcome(TestResultStatus.Error, Exception: session?.DescribeHostFailure(error)
            ?? new TestExceptionInfo(error.GetType().Name, error.Message, SourceLocation.None, []));
    }

    /// <summary>An interpreted test session: a fresh VM with the standard library and the testing API.</summary>
    private sealed class VmTestSession : ITestExecutionSession
    {
        private readonly VM.VM _vm = new();
        private readonly TelsarenFunction _function;

        public VmTestSession(TelsarenFunction function, TestExecutionContext context, Action<VM.VM>? configure)
        {
            _function = function;
            _vm.OnOutput += text => context.Capture(TestOutputKind.StandardOutput, text);
            _vm.OnErrorOutput += text => context.Capture(TestOutputKind.StandardError, text);
            StdLibRegistry.Register(_vm);
            configure?.Invoke(_vm);
            TestingRuntimeRegistry.Register(_vm, context);
        }

        public void ExecuteDefinitions(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var registration = cancellationToken.Register(_vm.RequestStop);
            if (_vm.Execute(new TelsarenClosure(_function), VMExecutionEntryPoint.Script) != InterpretResult.Ok)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw _vm.LastError ?? new RuntimeError("The test definitions did not run to completion.");
            }
        }

        public Value CreateInstanceForHost(string className, CancellationToken cancellationToken) =>
            _vm.CreateInstanceForHost(className, null, cancellationToken);

        public void InvokeMethodForHost(Value target, string methodName, CancellationToken cancellationToken) =>
            _vm.InvokeMethodForHost(target, methodName, null, cancellationToken);

        public void DrainCleanupForHost() => _vm.DrainCleanupForHost();

        public IReadOnlyList<DebugFrame> GetCallStackForHost(RuntimeError error) => _vm.GetCallStackForHost(error);

        public TestExceptionInfo DescribeHostFailure(Exception error) =>
            new(error.GetType().Name, error.Message, SourceLocation.None, []);
    }
}
