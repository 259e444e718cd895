/*
 * Wraps a function together with upvalue slots sized by its UpvalueCount and keeps direct
 * references to the chunk's frozen code and constants. Generic type classes set through
 * SetLexicalGenericTypes are exposed as owned edges.
 */
using System.Collections.Generic;
namespace Telsaren.VM;

/// <summary>
/// Closure over an TelsarenFunction; caches the chunk's frozen code and constants and owns edges to
/// captured generic type classes.
/// </summary>
public class TelsarenClosure : TelsarenObject, IArcOwnedEdges {
    public TelsarenFunction Function { get; }
    public TelsarenUpvalue[] Upvalues { get; }
    /// <summary>
    /// Closures without generic types all share the empty array.
    /// </summary>
    private Value[] _genericEdges = System.Array.Empty<Value>();
    // Edges to the captured generic type classes; normal closures share the empty array.
    System.Collections.Generic.IReadOnlyList<Value> IArcOwnedEdges.OwnedEdges => _genericEdges;
    /// <summary>
    /// Zeroes the entries in place without changing the array length, and drops the type map.
    /// </summary>
    void IArcOwnedEdges.ClearOwnedEdges() { System.Array.Clear(_genericEdges); LexicalGenericTypes = null; }
    internal System.Collections.Generic.IReadOnlyDictionary<string, TelsarenClass>? LexicalGenericTypes { get; private set; }
    /// <summary>
    /// Rebuilds the edges as Value.Class of each map value; passing null resets them to the empty
    /// array.
    /// </summary>
    internal void SetLexicalGenericTypes(System.Collections.Generic.Dictionary<string, TelsarenClass>? types) { LexicalGenericTypes = types; _genericEdges = (types == null ? null : System.Linq.Enumerable.Select(types.Values, Value.Class).ToArray()) ?? System.Array.Empty<Value>(); }
    internal System.Collections.Generic.IReadOnlyList<Value> GenericTypeEdges => _genericEdges;
    public byte[]    CachedCode = null;
    public object[]  CachedConstants = null;
    public Telsaren.Compiler.Chunk  CachedChunk;
    public override TelsarenClass Class => null;

    public TelsarenClosure(TelsarenFunction function) {
        Function = function;
        Upvalues = new TelsarenUpvalue[function.UpvalueCount];
        CachedChunk = function.Chunk;

        // A frozen chunk is cached right away; otherwise CachedCode stays null until EnsureCached
        // runs.
        if (CachedChunk.IsFrozen) {
            CachedCode      = CachedChunk.FrozenCode;
            CachedConstants = CachedChunk.FrozenConstants;
            return;
        }
    }

    public void EnsureCached() {
        // Only CachedCode is tested, and FrozenCode and FrozenConstants are read at call time.
        if (CachedCode == null) { CachedCode = CachedChunk.FrozenCode; CachedConstants = CachedChunk.FrozenConstants; }
    }

    public override string ToString() => Function.ToString();
}
