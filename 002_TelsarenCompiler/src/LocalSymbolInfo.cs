/*
 * Maps a local name to a slot from ScopeStart on; ScopeEnd stays -1 until it is set elsewhere.
 */
namespace Telsaren.Compiler;

public struct LocalSymbolInfo
{
    public string Name;
    public int Slot;
    public int ScopeStart;
    public int ScopeEnd;

    public LocalSymbolInfo(string name, int slot, int scopeStart)
    {
        Name = name;
        Slot = slot;
        ScopeStart = scopeStart;
        ScopeEnd = -1;
    }
}
