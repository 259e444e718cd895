using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Gathers the values of a script Array that a native builds element by element. Build hands the
/// elements to a new Array; a builder disposed without Build releases what it gathered.
/// </summary>
internal sealed class NativeArrayBuilder(ITelsarenExecution execution) : IDisposable
{
    private readonly List<Value> _values = [];
    private bool _built;

    public void Add(Value value) => _values.Add(value);

    public Value Build()
    {
        _built = true;
        return execution.CreateArray(_values.ToArray());
    }

    public void Dispose()
    {
        if (_built) return;
        foreach (var value in _values)
            execution.ReleaseValue(value);
        _values.Clear();
    }
}
