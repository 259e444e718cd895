/*
 * Holds one local variable's name, scope depth and flags; a new local starts uncaptured.
 */
namespace Telsaren.Compiler;

public struct Local
{
    public string Name;
    public int Depth;
    public bool IsCaptured;
    public bool IsConst;

    public Local(string name, int depth, bool isConst = false)
    {
        Name = name;
        Depth = depth;
        IsCaptured = false;
        IsConst = isConst;
    }
}
