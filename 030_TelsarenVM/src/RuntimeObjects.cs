namespace Telsaren.VM;

/// <summary>Type tag of a runtime <see cref="Value"/>; Nothing must stay the default (zero).</summary>
public enum TelsarenType : byte
{
    Nothing,
    Boolean,
    Integer,
    Integer32,
    UInteger32,
    Double,
    Decimal,
    Currency,
    Duration,
    DateTime,
    Colour,
    String,
    Object,
    Array,
    Dictionary,
    Function,
    Closure,
    NativeFunction,
    Class,
    BoundMethod,
    Ref,
    Iterator,
    KeyValuePair,
    Task,
}

/// <summary>
/// Base of every heap value the VM tracks: its place in the ARC tracking list, its reference count
/// and its lifetime flags.
/// </summary>
public abstract class TelsarenObject
{
    internal TelsarenObject? ArcNext;
    internal TelsarenObject? ArcPrev;
    internal int _refCount;

    public int RefCount { get => _refCount; set => _refCount = value; }
    /// <summary>A permanent object is never freed: its count stays at one.</summary>
    public bool IsPermanent { get; set; }
    /// <summary>Set once the object's children have been released and it has left the tracking list.</summary>
    public bool IsFinalized { get; set; }

    public abstract TelsarenClass? Class { get; }
}

/// <summary>
/// An instance of a Telsaren class: one slot per field its class declares (the class's FieldSlots),
/// then slots for fields that natives add by name at run time. Callers retain and release the
/// values they store; the ARC releases every slot when the instance is freed.
/// </summary>
public class TelsarenInstance : TelsarenObject
{
    private readonly TelsarenClass _class;
    internal Value[] _fields;
    private int _fieldCount;
    private Dictionary<string, int>? _addedSlots;

    public TelsarenInstance(TelsarenClass klass)
    {
        ArgumentNullException.ThrowIfNull(klass);
        _class = klass;
        _fieldCount = klass.FieldCount;
        _fields = _fieldCount == 0 ? System.Array.Empty<Value>() : new Value[_fieldCount];
    }

    public override TelsarenClass Class => _class;
    public string ClassName => _class.Name;
    public int FieldCount => _fieldCount;

    /// <summary>The runtime error an exception instance was made from, when the VM made it.</summary>
    public RuntimeError? ExceptionProvenance { get; set; }

    public Value GetFieldByIndex(int slot) => (uint)slot < (uint)_fieldCount ? _fields[slot] : Value.NothingValue;

    public bool TryGetFieldByIndex(int slot, out Value value)
    {
        if ((uint)slot < (uint)_fieldCount)
        {
            value = _fields[slot];
            return true;
        }
        value = Value.NothingValue;
        return false;
    }

    public void SetFieldByIndex(int slot, Value value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        EnsureSlot(slot);
        _fields[slot] = value;
    }

    public bool TryGetField(string name, out Value value)
    {
        if (TryGetSlot(name, out var slot) && slot < _fieldCount)
        {
            value = _fields[slot];
            return true;
        }
        value = Value.NothingValue;
        return false;
    }

    /// <summary>A field the instance does not hold reads as Nothing.</summary>
    public Value GetField(string name) => TryGetField(name, out var value) ? value : Value.NothingValue;

    public void SetField(string name, Value value)
    {
        if (!TryGetSlot(name, out var slot))
        {
            _addedSlots ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            slot = System.Math.Max(_fieldCount, _class.FieldCount);
            _addedSlots[name] = slot;
        }
        SetFieldByIndex(slot, value);
    }

    /// <summary>Every field the instance holds, by name, in slot order.</summary>
    public IEnumerable<(string Name, Value Value)> EnumerateFields()
    {
        var names = new string?[_fieldCount];
        foreach (var (name, slot) in _class.FieldSlots)
            if (slot < names.Length) names[slot] = name;
        if (_addedSlots != null)
            foreach (var (name, slot) in _addedSlots)
                if (slot < names.Length) names[slot] = name;
        for (int i = 0; i < names.Length; i++)
            if (names[i] != null) yield return (names[i]!, _fields[i]);
    }

    private bool TryGetSlot(string name, out int slot) =>
        _class.FieldSlots.TryGetValue(name, out slot) || (_addedSlots != null && _addedSlots.TryGetValue(name, out slot));

    private void EnsureSlot(int slot)
    {
        if (slot < _fieldCount) return;
        if (slot >= _fields.Length)
            System.Array.Resize(ref _fields, System.Math.Max(slot + 1, _fields.Length * 2));
        _fieldCount = slot + 1;
    }

    public override string ToString() => _class.Name;
}

/// <summary>A captured variable: open while it points at a stack slot, closed once it holds its own copy.</summary>
public sealed class TelsarenUpvalue : TelsarenObject
{
    /// <summary>The stack slot of an open upvalue.</summary>
    public int Location;
    /// <summary>The saved fibre stack an open upvalue points into; null for the live VM stack.</summary>
    public Value[]? Storage;
    public Value Closed;
    public bool IsClosed;
    /// <summary>The next open upvalue, in descending slot order.</summary>
    public TelsarenUpvalue? Next;

    public TelsarenUpvalue(int location) => Location = location;

    public override TelsarenClass? Class => null;

    public void Close(Value value)
    {
        Closed = value;
        IsClosed = true;
        Storage = null;
    }
}

/// <summary>A by-reference box around one value.</summary>
public class TelsarenRef : TelsarenObject
{
    public Value Value;

    public TelsarenRef(Value value) => Value = value;

    public override TelsarenClass? Class => null;
}

/// <summary>
/// The state of an iteration over a collection: the enumerator a native made, the source it keeps
/// alive and the current item, which the iterator owns.
/// </summary>
public sealed class TelsarenIterator : TelsarenObject
{
    private readonly object _owner;
    private readonly IEnumerator<Value> _enumerator;

    public Value Source;
    public Value Current;

    /// <param name="owner">The VM or execution whose retain and release the current item goes through.</param>
    public TelsarenIterator(object owner, IEnumerator<Value> enumerator, Value source)
    {
        _owner = owner;
        _enumerator = enumerator;
        Source = source;
    }

    public override TelsarenClass? Class => null;

    /// <summary>Advances to the next item; the item read before is released.</summary>
    public bool MoveNext()
    {
        var previous = Current;
        var moved = _enumerator.MoveNext();
        Current = moved ? _enumerator.Current : Value.NothingValue;
        Retain(Current);
        Release(previous);
        return moved;
    }

    private void Retain(Value value)
    {
        if (_owner is VM vm) vm.RetainValue(value);
        else if (_owner is ITelsarenExecution execution) execution.RetainValue(value);
    }

    private void Release(Value value)
    {
        if (_owner is VM vm) vm.ReleaseValue(value);
        else if (_owner is ITelsarenExecution execution) execution.ReleaseValue(value);
    }
}

/// <summary>One key and value of a dictionary, as For Each hands it out.</summary>
public sealed class TelsarenKeyValuePair : TelsarenObject
{
    public Value Key;
    public Value Val;

    public TelsarenKeyValuePair(Value key, Value val)
    {
        Key = key;
        Val = val;
    }

    public override TelsarenClass? Class => null;

    public override string ToString() => $"[{Key}, {Val}]";
}

/// <summary>
/// A Telsaren Task: it settles once, as completed with a result, faulted with an error or
/// cancelled, and then runs the continuations registered with OnCompleted.
/// </summary>
public class TelsarenTask : TelsarenObject
{
    private readonly TelsarenClass? _class;

    public TelsarenTask(TelsarenClass? type = null) => _class = type;

    public override TelsarenClass? Class => _class;

    public TaskState State { get; private set; } = TaskState.Running;
    public bool IsCompleted => State != TaskState.Running;
    public Value Result;
    public RuntimeError? Error { get; private set; }
    /// <summary>The fibre that runs the task's body, when Task.Run made it.</summary>
    public TelsarenFibre? Fibre;
    /// <summary>The exception value the task failed with; the task holds a reference to it.</summary>
    internal Value OwnedFailureException;
    public Value ExceptionValue => OwnedFailureException;
    /// <summary>
    /// True once something awaits the task or takes its outcome; a fault that nothing has observed
    /// when the task is released reaches Application.UnobservedTaskException.
    /// </summary>
    public bool IsObserved { get; set; }
    protected List<Action<TelsarenTask>>? Continuations;

    public void Complete(Value result)
    {
        if (IsCompleted) return;
        Result = result;
        Settle(TaskState.Completed);
    }

    public void Fault(RuntimeError? error)
    {
        if (IsCompleted) return;
        Error = error;
        Settle(TaskState.Faulted);
    }

    public void Cancel()
    {
        if (IsCompleted) return;
        Settle(TaskState.Cancelled);
    }

    /// <summary>Runs the continuation when the task settles, or at once when it already has.</summary>
    public void OnCompleted(Action<TelsarenTask> continuation)
    {
        IsObserved = true;
        if (IsCompleted)
        {
            continuation(this);
            return;
        }
        (Continuations ??= new()).Add(continuation);
    }

    private void Settle(TaskState state)
    {
        State = state;
        var continuations = Continuations;
        Continuations = null;
        if (continuations == null) return;
        foreach (var continuation in continuations) continuation(this);
    }
}
