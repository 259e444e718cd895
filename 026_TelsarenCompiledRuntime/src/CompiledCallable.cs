/*
 * Represents a compiled method bound to a receiver or closed over captured values. It records
 * every value it keeps alive in an owned-edge list for the IArcOwnedEdges contract. The
 * constructor copies the captures and builds that list from the method's closure-edge map and any
 * lexical generic classes. ClearOwnedEdges later drops all of these references at once.
 */
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

internal sealed class CompiledCallable : TelsarenRef, IArcOwnedEdges, IExecutionCallableValue
{
    private readonly Value[] _edges;
    
    private Value _receiver;
    private Value _me;
    internal CompiledExecution Execution { get; }
    internal CompiledMethod Method { get; }
    internal IReadOnlyDictionary<string, TelsarenClass>? LexicalGenericTypes { get; private set; }
    internal Value Receiver => _receiver;
    internal Value LexicalMe => _me;

    private readonly Value[] _captures;

    internal Value Capture(int index) => _captures[index];
    internal int CaptureCount { get; }

    public IReadOnlyList<Value> OwnedEdges { get; }

    internal CompiledCallable(CompiledExecution execution, CompiledMethod method, Value receiver, ReadOnlySpan<Value> captures, IReadOnlyDictionary<string, TelsarenClass>? lexicalGenericTypes, Value lexicalMe)
        : base(Value.NothingValue)
    {
        Execution = execution;
        Method = method;
        CaptureCount = captures.Length;
        LexicalGenericTypes = lexicalGenericTypes;
        _captures = captures.ToArray();
        _receiver = receiver;
        _me = lexicalMe;
        var edges = new List<Value>();
        var closureEdges = method.ClosureEdges;
        if (closureEdges is not null)
        {
            // Every capture index must be below CaptureCount, and the number of non-negative
            // entries must equal CaptureCount. For example, two captures with edges [-2, 0] fail
            // because only one entry is non-negative.
            if (closureEdges.Any(edge => edge >= CaptureCount) || closureEdges.Count(edge => edge >= 0) != CaptureCount)
            {
                throw new ArgumentException("Closure capture count is inconsistent.", nameof(captures));
            }

            foreach (var edge in closureEdges)
            {
                // An edge of -1 selects the lexical me, -2 selects the receiver, and any other
                // value is a capture index. For example, edges [-2, 0, 1] produce receiver,
                // captures[0], captures[1].
                edges.Add(edge == -1 ? lexicalMe
                    : edge == -2 ? receiver
                    : captures[edge]);
            }

            // Without a -1 edge the closure has no lexical me of its own, so the receiver takes
            // that role.
            if (!closureEdges.Contains(-1)) _me = receiver;
        }
        else
        {
            // With no closure map, the receiver becomes the lexical me and the first edge,
            // followed by all captures in order.
            _me = receiver;
            edges.Add(receiver);
            edges.AddRange(_captures);
        }

        if (lexicalGenericTypes is not null)
        {
            foreach (var generic in lexicalGenericTypes.Values)
                edges.Add(Value.Class(generic));
        }

        _edges = edges.ToArray();
        OwnedEdges = Array.AsReadOnly(_edges);
    }

    public void ClearOwnedEdges()
    {
        // Both arrays are cleared in place, so OwnedEdges, which wraps _edges, then reads only
        // default values.
        Array.Clear(_edges);
        Array.Clear(_captures);

        _receiver = default;
        _me = default;
        LexicalGenericTypes = null;
    }

	public  string DisplayString
	{
		 get
		{
			// An Instance-kind method displays as "bound"; every other kind displays as "closure".
			return $"<{(Method.Kind == CompiledMethodKind.Instance ? "bound" : "closure")} {TelsarenClass.UnmangleMethodName(Method.RuntimeName)}>";
		}
	}
	
    public override string ToString() => DisplayString;
}
