/*
 * Holds the state of one closure invocation: instruction position, stack base, argument count and
 * optional generic type arguments. It also copies the closure's cached chunk, bytecode and
 * constants so they can be read straight from the frame.
 */
namespace Telsaren.VM;

public struct CallFrame
{
    public TelsarenClosure Closure;
    public int IP;
    public int BP;
    public int ArgCount;
    public Telsaren.Compiler.Chunk Chunk;
    public byte[] Code;
    public object[] Constants;
    public TelsarenClass[]? GenericTypeArguments;
    public bool HasReturnOverride;
    public Value ReturnOverrideValue;

    /// <summary>
    /// Execution starts at the first byte of the cached code because IP is set to zero. The return
    /// override stays off unless the caller passes one.
    /// </summary>
    public CallFrame(TelsarenClosure closure, int bp, int argCount = 0, TelsarenClass[]? genericTypeArguments = null, bool hasReturnOverride = false, Value returnOverrideValue = default)
    {
        Closure = closure;
        IP = 0;
        BP = bp;
        ArgCount = argCount;
        Chunk = closure.CachedChunk;
        Code = closure.CachedCode;
        Constants = closure.CachedConstants;
        GenericTypeArguments = genericTypeArguments;
        HasReturnOverride = hasReturnOverride;
        ReturnOverrideValue = returnOverrideValue;
    }
}
