/*
 * Pairs a receiver value with a closure so the method can later be called on that receiver; it
 * reports no class.
 */
namespace Telsaren.VM;

public class TelsarenBoundMethod : TelsarenObject
{
    public Value Receiver { get; }
    public TelsarenClosure Method { get; }
    public override TelsarenClass? Class => null;

    public TelsarenBoundMethod(Value receiver, TelsarenClosure method)
    {
        Receiver = receiver;
        Method = method;
    }

    public override string ToString() => "<bound " + Method.Function.Name + ">";
}
