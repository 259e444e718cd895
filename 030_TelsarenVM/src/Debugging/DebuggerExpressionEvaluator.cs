
/*
 * Evaluates a debugger expression against one VM call frame, compiling the text anew on every call
 * and running it under a side-effect policy that defaults to allowing side effects.
 */
namespace Telsaren.VM.Debugging;

internal sealed class DebuggerUnsafeExpressionException : Exception
{
    public DebuggerUnsafeExpressionException(string message)
        : base(message)
    {
    }
}

public static class DebuggerExpressionEvaluator
{
    public static DebuggerEvalResult Evaluate(VM vm, int frameIndex, string expression, DebuggerEvaluationPolicy policy = DebuggerEvaluationPolicy.AllowSideEffects)
    {
        var compiled = DebuggerCompiledExpression.Compile(expression);
        return compiled.Evaluate(vm, frameIndex, policy);
    }
}
