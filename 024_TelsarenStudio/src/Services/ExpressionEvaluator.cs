using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Result of evaluating an expression in a paused debug frame.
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
    public static EvalResult Fail(string error) => new(false, default, error);
}

/// <summary>
/// Evaluates an expression in a paused debug frame.
/// Saves/restores global state since frame locals are injected as temporary globals.
/// </summary>
public static class ExpressionEvaluator
{
    /// <summary>
    /// Evaluate an expression string in the context of a paused debug frame.
    /// The VM must be paused when this is called.
    /// </summary>
    public static EvalResult Evaluate(VM.VM vm, int frameIndex, string expression)
    {
        // Lex the expression
        var lexer = new Lexer(expression, "<source>");
        var tokens = lexer.Tokenize();
        if (lexer.HasErrors)
            return EvalResult.Fail(lexer.Errors[0].Message);

        // Parse as a single expression
        var parser = new Parser(tokens);
        Expression expr;
        try
        {
            expr = parser.ParseSingleExpression();
        }
        catch
        {
            // Parser exceptions become a generic failure rather than escaping into the debugger
            // UI.
            return EvalResult.Fail("Parse error");
        }
        if (parser.HasErrors)
            return EvalResult.Fail(parser.Errors[0].Message);

        // Compile expression to bytecode
        var emitter = new BytecodeEmitter(null);
        TelsarenFunction? compiled;
        try
        {
            compiled = emitter.CompileExpression(expr);
        }
        catch
        {
            return EvalResult.Fail("Compile error");
        }
        if (emitter.HasErrors)
            return EvalResult.Fail(emitter.Errors[0].Message);

        // Inject locals as temp globals
        var locals = vm.GetLocals(frameIndex);
        var injectedNames = new List<string>();
        var savedGlobals = new Dictionary<string, Value>(StringComparer.OrdinalIgnoreCase);

        foreach (var local in locals)
        {
            // A local whose name already exists as a global keeps the old value so it can be put
            // back; names compare ignoring case.
            if (!injectedNames.Contains(local.Name, StringComparer.OrdinalIgnoreCase) && vm.TryGetGlobal(local.Name, out var existing))
                savedGlobals[local.Name] = existing; // Save shadowed value
            vm.DefineGlobal(local.Name, local.Value);
            // Every injected name is recorded, shadowing or not, so restore either reinstates or
            // removes it.
            injectedNames.Add(local.Name);
        }

        // Detach the debugger while evaluating so no breakpoints or stepping fire
        var debugger = vm.Debugger;
        // Restored on both the success and the exception path; leaving it null would silently stop
        // all later breakpoints.
        vm.Debugger = null;
        Value result;
        try
        {
            // Freeze the expression template before wrapping in a closure.
            compiled.FreezeRecursive();
            var closure = new TelsarenClosure(compiled);
            result = vm.CallFromNative(Value.Closure(closure), Array.Empty<Value>());
        }
        catch (Exception ex)
        {
            vm.Debugger = debugger;
            // Globals go back before the error is returned, so a failed evaluation leaves no
            // injected locals behind.
            RestoreGlobals(vm, injectedNames, savedGlobals);
            return EvalResult.Fail(ex.Message);
        }

        vm.Debugger = debugger;

        // Restore globals
        RestoreGlobals(vm, injectedNames, savedGlobals);
        return EvalResult.Ok(result);
    }

    /// <summary>
    /// Names with a saved original get it back; all others were created by injection and are
    /// removed.
    /// </summary>
    private static void RestoreGlobals(VM.VM vm, List<string> injectedNames, Dictionary<string, Value> savedGlobals)
    {
        foreach (var name in injectedNames)
        {
            if (savedGlobals.TryGetValue(name, out var original))
                vm.DefineGlobal(name, original);
            else
                vm.RemoveGlobal(name);
        }
    }
}
