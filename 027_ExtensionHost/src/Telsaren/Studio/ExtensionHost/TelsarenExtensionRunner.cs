/*
 * Runs one IDE Script request inside the extension host. It builds a VM with the studio-script
 * standard library and API catalog and connects the VM's output, error output and input to the
 * client. It then compiles the source through lexer, parser, type checker and bytecode emitter,
 * attaches an authenticated remote debugger when a bootstrap is supplied, executes the script and
 * maps the interpreter outcome to an execute result. Any exception thrown inside the try block
 * becomes a generic failure, and the finally block disposes the debugger whenever one was created.
 */
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Automation.Protocol;
using Telsaren.StdLib;
using Telsaren.VM;
using Telsaren.VM.Debugging;

namespace Telsaren.Studio.ExtensionHost;

internal static class TelsarenExtensionRunner
{
    public static ExtensionHostExecuteResult Run(
        ExtensionHostExecuteRequest request,
        ExtensionHostClient client,
        ExtensionHostIdeScriptDebugBootstrap? debugBootstrap = null,
        CancellationToken cancellationToken = default)
    {
        // The deadline is checked only here, before any VM work; nothing later in this method
        // compares against it again.
        if (request.DeadlineUtc <= DateTimeOffset.UtcNow)
        {
            return Failure(request.InvocationId, "deadline_exceeded", "The script invocation deadline has expired.");
        }

        // Declared outside the try so that the finally block can reach the debugger, including
        // when setup returns early or throws.
        VM.VM? vm = null;
        RemoteDebugger? debugger = null;
        try
        {
            vm = new VM.VM();
            StdLibRegistry.Register(vm, StdLibProfile.StudioScript);
            // The catalog is set on the VM before compiling because Compile reads it back for the
            // type checker and emitter, so scripts are checked against the Studio API.
            vm.SourceCompilationCatalog = TelsarenStudioScriptApiCatalog.Create();
            TelsarenStudioScriptRuntime.Register(vm, client);
            // Cancelling the token asks the VM to stop. The registration is released when the try
            // block exits, so a later cancel no longer reaches this VM.
            using var cancellationRegistration = cancellationToken.Register(vm.RequestStop);
            // Each output chunk is tagged with the invocation id so the client can route it, and
            // error-stream text is flagged with isError.
            vm.OnOutput += text => client.SendOutput(request.InvocationId, text, isError: false);
            vm.OnErrorOutput += text => client.SendOutput(request.InvocationId, text, isError: true);
            vm.OnInput = client.ReadInputLine;

            var compilation = Compile(request.Source, request.SourceName, vm.SourceCompilationCatalog);
            // A null function means some compile phase reported errors. Its diagnostics go back
            // with a compile_error result, and the script is never run.
            if (compilation.Function is null)
            {
                return new ExtensionHostExecuteResult(
                    1,
                    request.InvocationId,
                    "compile_error",
                    "invalid_arguments",
                    "The IDE Script could not be compiled.")
                {
                    Diagnostics = compilation.Diagnostics
                };
            }

            if (debugBootstrap is not null)
            {
                // The bootstrap is accepted only with protocol version 1 and a non-blank endpoint,
                // session id and nonce; anything else fails before a connection is attempted.
                if (debugBootstrap.ProtocolVersion != 1 ||
                    string.IsNullOrWhiteSpace(debugBootstrap.Endpoint) ||
                    string.IsNullOrWhiteSpace(debugBootstrap.SessionId) ||
                    string.IsNullOrWhiteSpace(debugBootstrap.Nonce))
                {
                    return Failure(request.InvocationId, "protocol_mismatch", "The IDE Script debug bootstrap is incompatible.");
                }

                var transport = new AuthenticatedIdeScriptDebugClientTransport(
                    new NamedPipeClientTransport(debugBootstrap.Endpoint),
                    debugBootstrap.SessionId,
                    debugBootstrap.Nonce);
                // The debugger is attached to the VM before waiting, so the wait below and the
                // finally block both work on this same instance.
                debugger = new RemoteDebugger(transport);
                vm.Debugger = debugger;
                // Waits up to 10 seconds or until cancellation. A false return is reported as
                // deadline_exceeded, and the script is not executed.
                if (!debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(10), cancellationToken))
                {
                    return Failure(request.InvocationId, "deadline_exceeded", "Studio did not initialise the IDE Script debugger.");
                }
            }

            var result = vm.Execute(new TelsarenClosure(compilation.Function));
            // Ok maps to success and keeps the compile diagnostics, which at this point can only
            // be type-check warnings. RuntimeError adds runtime details, and any other outcome is
            // a generic operation_failed.
            var executionResult = result switch
            {
                InterpretResult.Ok => new ExtensionHostExecuteResult(
                    1,
                    request.InvocationId,
                    "success",
                    null,
                    "")
                {
                    Diagnostics = compilation.Diagnostics
                },
                InterpretResult.RuntimeError => RuntimeFailure(request, vm, compilation.Diagnostics),
                _ => Failure(request.InvocationId, "operation_failed", "The Studio script did not complete.")
            };

            // The debugger's exit code is the VM's ExitCode only on Ok and 1 otherwise; an error
            // message is passed only for a runtime error.
            debugger?.NotifyTerminated(
                exitCode: result == InterpretResult.Ok ? vm.ExitCode : 1,
                error: result == InterpretResult.RuntimeError ? vm.LastError?.DiagnosticMessage : null);
            return executionResult;
        }
        catch (Exception)
        {
            // Exceptions from VM setup, compilation, debugger connection or execution all collapse
            // into this one message, and no exception detail is returned.
            return Failure(request.InvocationId, "operation_failed", "The Extension Host could not execute the Studio script.");
        }
        finally
        {
            debugger?.Dispose();
        }
    }

    /// <summary>
    /// Phases run in order and stop at the first one reporting errors, so the result holds only
    /// that phase's errors, plus type-check warnings when the failure comes at the type check or
    /// emit step. Only parser errors carry a length (the offending token's lexeme length); lexer,
    /// type and emitter errors get length 0.
    /// </summary>
    private static CompilationOutcome Compile(string source, string sourceName, IBuiltInApiCatalog catalog)
    {
        var diagnostics = ImmutableArray.CreateBuilder<ExtensionHostDiagnostic>();
        var lexer = new Lexer(source, sourceName);
        var tokens = lexer.Tokenize();
        if (lexer.HasErrors)
        {
            diagnostics.AddRange(lexer.Errors.Select(error => Diagnostic("Compile Error", "error", error.Message, error.Location)));
            return new CompilationOutcome(null, diagnostics.ToImmutable());
        }

        var parser = new Parser(tokens);
        var statements = parser.Parse();
        if (parser.HasErrors)
        {
            diagnostics.AddRange(parser.Errors.Select(error =>
                Diagnostic("Compile Error", "error", error.Message, error.Location, error.Token.Lexeme.Length)));
            return new CompilationOutcome(null, diagnostics.ToImmutable());
        }

        var typeChecker = new TypeChecker(catalog);
        var typeResult = typeChecker.Check(statements);
        // Warnings are collected before the error check so they still reach the caller when the
        // type check fails.
        if (typeResult.HasWarnings)
        {
            diagnostics.AddRange(typeResult.Warnings.Select(warning =>
                Diagnostic("Warning", "warning", warning.Message, warning.Location, warning.Length)));
        }
        if (typeResult.HasErrors)
        {
            diagnostics.AddRange(typeResult.Errors.Select(error => Diagnostic("Type Error", "error", error.Message, error.Location)));
            return new CompilationOutcome(null, diagnostics.ToImmutable());
        }

        var emitter = new BytecodeEmitter(typeResult, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        if (emitter.HasErrors)
        {
            diagnostics.AddRange(emitter.Errors.Select(error => Diagnostic("Compile Error", "error", error.Message, error.Location)));
            return new CompilationOutcome(null, diagnostics.ToImmutable());
        }

        return new CompilationOutcome(function, diagnostics.ToImmutable());
    }

    /// <summary>
    /// Copies the compile diagnostics and appends one runtime error entry, then converts the VM's
    /// last error call stack into stack frames. If LastError is null, a fixed message and
    /// SourceLocation.None are used instead.
    /// </summary>
    private static ExtensionHostExecuteResult RuntimeFailure(
        ExtensionHostExecuteRequest request,
        VM.VM vm,
        ImmutableArray<ExtensionHostDiagnostic> compileDiagnostics)
    {
        var runtimeError = vm.LastError;
        var diagnostics = compileDiagnostics.ToBuilder();
        diagnostics.Add(Diagnostic(
            "Runtime Error",
            "error",
            runtimeError?.DiagnosticMessage ?? "The IDE Script failed at runtime.",
            runtimeError?.Location ?? SourceLocation.None));
        var stack = vm.LastErrorCallStack
            .Select(frame => new ExtensionHostStackFrame(
                frame.Name,
                frame.Location.File,
                frame.Location.Line,
                frame.Location.Column))
            .ToImmutableArray();
        return new ExtensionHostExecuteResult(
            1,
            request.InvocationId,
            "runtime_error",
            "operation_failed",
            runtimeError?.DiagnosticMessage ?? "The IDE Script failed at runtime.")
        {
            Diagnostics = diagnostics.ToImmutable(),
            StackFrames = stack
        };
    }

    private static ExtensionHostDiagnostic Diagnostic(
        string phase,
        string severity,
        string message,
        SourceLocation location,
        int length = 0)
    {
        // A negative length is clamped to zero, for example -3 becomes 0; the default of 0 marks a
        // diagnostic with no span.
        return new ExtensionHostDiagnostic(
            phase,
            severity,
            message,
            location.File,
            location.Line,
            location.Column,
            Math.Max(0, length));
    }

    private static ExtensionHostExecuteResult Failure(string invocationId, string code, string message)
    {
        // Every early failure uses the status "failed" and keeps the specific reason in the code
        // argument, for example deadline_exceeded or protocol_mismatch.
        return new ExtensionHostExecuteResult(
            1,
            invocationId,
            "failed",
            code,
            message);
    }

    /// <summary>
    /// Function is null exactly when some compile phase reported errors.
    /// </summary>
    private sealed record CompilationOutcome(TelsarenFunction? Function, ImmutableArray<ExtensionHostDiagnostic> Diagnostics);
}
