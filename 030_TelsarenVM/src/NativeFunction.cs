/*
 * Wraps a host delegate as a heap object with a name and argument count; it has no class and
 * prints as its name.
 */
using Telsaren.Compiler;

namespace Telsaren.VM;

public class NativeFunction : TelsarenObject
{
    public string Name { get; }
    public int Arity { get; }
    public NativeFn Function { get; }
    public override TelsarenClass? Class => null;

    public NativeFunction(string name, int arity, NativeFn function)
    {
        Name = name;
        Arity = arity;
        Function = function;
    }

    public override string ToString() => $"<native fn {Name}>";
}
