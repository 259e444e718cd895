using Telsaren.Compiler;

namespace Telsaren.VM.Debugging;

/// <summary>
/// Evaluates arbitrary Telsaren expressions in the context of a paused VM frame.
/// Injects locals as temporary globals, executes, then restores.
/// </summary>
internal static class ExpressionEvaluator
{
    public static EvalResult Evaluate(VM vm, int frameIndex, string expression)
    {
        // 1. Lex
        var lexer = new Lexer(expression, "<source>");
        var tokens = lexer.Tokenize();
        if (lexer.HasErrors)
            return EvalResult.Fail(lexer.Errors[0].Message);

        // 2. Parse as expression
        var parser = new Parser(tokens);
        Expression ast;
        try
        {
            ast = parser.ParseSingleExpression();
        }
        catch
        {
            // Any exception from parsing becomes a generic message; collected parser errors are
            // checked only when parsing returns normally.
            return EvalResult.Fail("Parse error");
        }
        if (parser.HasErrors)
            return EvalResult.Fail(parser.Errors[0].Message);

        // 3. Compile without type info
        var emitter = new BytecodeEmitter((TypeCheckResult?)null);
        TelsarenFunction function;
        try
        {
            function = emitter.CompileExpression(ast);
        }
        catch
        {
            return EvalResult.Fail("Compile error");
        }
        if (emitter.HasErrors)
            return EvalResult.Fail(emitter.Errors[0].Message);

        // 4. Save + inject locals as temporary globals
        var locals = vm.GetLocals(frameIndex);
        // Case-insensitive comparer, so two locals whose names differ only in case map to one
        // saved entry; the first global found under that name is the one restored.
        var savedGlobals = new Dictionary<string, Value>(StringComparer.OrdinalIgnoreCase);
        var injectedNames = new List<string>();

        // If several locals share a name, the later one's value wins as the global, but the save
        // happens before the first overwrite, so the original global is still what gets restored.
        foreach (var local in locals)
        {
            // Save existing global (if any) to restore later
            if (!injectedNames.Contains(local.Name, StringComparer.OrdinalIgnoreCase) && vm.TryGetGlobal(local.Name, out var existing))
                savedGlobals[local.Name] = existing;

            vm.DefineGlobal(local.Name, local.Value);
            injectedNames.Add(local.Name);
        }

        // 5. Execute: wrap in TelsarenClosure and CallFromNative (no callback frame, no stack rewind on error)
        var savedDebugger = vm.Debugger;
        vm.Debugger = null; // no breakpoints during evaluation

        Value result;
        try
        {
            function.FreezeRecursive();
            var closure = new TelsarenClosure(function);
            result = vm.CallFromNative(Value.Closure(closure), Array.Empty<Value>());
        }
        catch (Exception ex)
        {
            vm.Debugger = savedDebugger;
            RestoreGlobals(vm, injectedNames, savedGlobals);

            return EvalResult.Fail(ex.Message);
        }

        // Restore happens on both the success and the exception path; the debugger comes back
        // before the globals, matching the catch block.
        vm.Debugger = savedDebugger;
        RestoreGlobals(vm, injectedNames, savedGlobals);

        return EvalResult.Ok(result);
    }

    private static void RestoreGlobals(VM vm, List<string> injectedNames, Dictionary<string, Value> savedGlobals)
    {
        // Every injected name is either reset to its saved value or removed, so globals that did
        // not exist before evaluation do not outlive it.
        foreach (var name in injectedNames)
        {
            if (savedGlobals.TryGetValue(name, out var original))
                vm.DefineGlobal(name, original);
            else
                vm.RemoveGlobal(name);
        }
    }
}

/// <summary>
/// Result of expression evaluation: success with value, or failure with error message.
/// </summary>
public readonly struct EvalResult
{
    public bool Success { get; }
    public Value Value { get; }
    public string? Error { get; }

    private EvalResult(bool success, Value value, string? error)
    {
        Success = success;
        Value = value;
        Error = error;
    }

    public static EvalResult Ok(Value value) => new(true, value, null);
    /// <summary>
    /// A failed result carries default(Value), so callers must check Success before reading Value.
    /// </summary>
    public static EvalResult Fail(string error) => new(false, default, error);
}
