namespace Telsaren.Compiler;

/// <summary>
/// Per-loop bookkeeping: offsets of exit and continue jumps that get patched once the target is
/// known.
/// </summary>
public class LoopContext
{
    public int StartOffset { get; }
    public int ScopeDepth { get; }
    public LoopKind Kind { get; }
    public List<int> ExitJumps { get; } = [];
    public List<int> ContinueJumps { get; } = [];

    /// <summary>
    /// True when continue uses a forward jump; false when it jumps
    /// backward directly.
    /// </summary>
    public bool ContinueUsesForwardJump { get; set; }

    public LoopContext(int startOffset, int scopeDepth, LoopKind kind)
    {
        StartOffset = startOffset;
        ScopeDepth = scopeDepth;
        Kind = kind;
    }
}
