/*
 * These types hold runtime values for generated code under a reference-counting ownership model
 * run by a CompiledExecution. Each holder checks access through the execution before it touches
 * its slots and refuses use after finalization. Stores go through the execution's retain, release
 * or replace helpers, so counts stay balanced. Holders that implement IArcOwnedEdges expose the
 * values they own as OwnedEdges and can drop them all at once with ClearOwnedEdges.
 * CompiledOwnedValue wraps one owned value and removes itself from the execution's roots when it
 * is transferred or disposed, whichever comes first.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public delegate Value CompiledMethodBody(CompiledExecution execution, Value receiver, ReadOnlySpan<Value> arguments);
public delegate Task<Value> CompiledAsyncBody(CompiledExecution execution, CompiledAsyncFrame frame, Value[] arguments);

public enum CompiledMethodKind { Global, Instance, Shared, Constructor, Destructor, Closure }
public enum CompiledControlFlowKind { Normal, Return, Continue, Exit }
public enum CompiledInstrumentation { None, Debug, Profile }
public enum NativeMemberKind { Global, InstanceMethod, SharedMethod, InstanceProperty, SharedProperty, InstancePropertySetter, SharedPropertySetter }

/// <summary>Owned value slots held by generated state.</summary>
public sealed class CompiledOwnedState : TelsarenRef, IArcOwnedEdges
{
    private readonly Value[] _slots;

    internal CompiledExecution Execution { get; }
    public int Count => _slots.Length;

    public IReadOnlyList<Value> OwnedEdges { get; }

    internal CompiledOwnedState(CompiledExecution execution, int count)
        : base(Value.NothingValue)
    {
        Execution = execution;
        _slots = new Value[count];
        // OwnedEdges wraps the same array rather than a copy, so values written later by Set show
        // through it at once.
        OwnedEdges = Array.AsReadOnly(_slots);
    }

    public Value Borrow(int index)
    {
        Execution.CheckStateAccess();
        if (IsFinalized) throw new InvalidOperationException("Generated state has been released.");
        return _slots[index];
    }

    public void Set(int index, Value borrowed)
    {
        Execution.CheckStateAccess();
        if (IsFinalized) throw new InvalidOperationException("Generated state has been released.");
        Execution.ReplaceOwned(ref _slots[index], borrowed);
    }

    /// <summary>
    /// Zeroes the slots directly instead of going through ReplaceOwned, so no release is issued
    /// from here.
    /// </summary>
    public void ClearOwnedEdges() => Array.Clear(_slots);
}

/// <summary>Generated-instance native owner with ordered slots.</summary>
public sealed class CompiledInstance : TelsarenInstance, IArcOwnedEdges
{
    private List<Value>? _nativeSlots;

    internal CompiledExecution Execution { get; }
    public IReadOnlyList<Value> OwnedEdges => _nativeSlots ?? (IReadOnlyList<Value>)Array.Empty<Value>();

    internal CompiledInstance(CompiledExecution execution, TelsarenClass type) : base(type)
    {
        Execution = execution;
    }

    public Value BorrowNative(int index)
    {
        Execution.CheckStateAccess();
        // Reads stay allowed on a finalized instance while the execution is finalising, so
        // finalisers can still inspect native slots; SetNative has no such exception.
        if (IsFinalized && !Execution.IsFinalising)
            throw new InvalidOperationException("Native owner has been released.");
        // Indices are capped at 65535 (ushort.MaxValue), which bounds how far the list can later
        // be padded.
        if (index is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(index));

        // The list only grows on write, so an index past its current length reads as Nothing
        // rather than throwing.
        return _nativeSlots is not null && index < _nativeSlots.Count
            ? _nativeSlots[index]
            : Value.NothingValue;
    }

    public void SetNative(int index, Value borrowed)
    {
        Execution.CheckStateAccess();
        if (IsFinalized) throw new InvalidOperationException("Native owner has been released.");
        if (index is < 0 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(index));

        _nativeSlots ??= new List<Value>();
        // Pads with Nothing up to the target index. For example, SetNative(3, v) on an empty list
        // adds four entries for indices 0 to 3, then overwrites index 3.
        while (_nativeSlots.Count <= index)
            _nativeSlots.Add(Value.NothingValue);

        // Retaining the new value before releasing the old one keeps it alive when borrowed is the
        // same value already in the slot.
        Execution.RetainValue(borrowed);
        var old = _nativeSlots[index];
        _nativeSlots[index] = borrowed;
        Execution.ReleaseValue(old);
    }

    public void ClearOwnedEdges() => _nativeSlots?.Clear();
}

/// <summary>Generated task with an owning frame and error edges.</summary>
public sealed class CompiledTask : TelsarenTask, IArcOwnedEdges
{
    /// <summary>
    /// Slot 0 holds the owning frame and slot 1 the error exception, so both count as owned edges.
    /// </summary>
    private readonly Value[] _frame = new Value[2];
    private Value[] _errorFields = [];

    internal CompiledExecution Execution { get; }
    internal SourceLocation OriginSource { get; }
    internal string OriginMethod { get; }

    internal CompiledTask(CompiledExecution execution, TelsarenClass? type = null) : base(type)
    {
        Execution = execution;
        // Origin location and method name are captured from the execution at the moment the task
        // is constructed.
        OriginSource = execution.CurrentLocation;
        OriginMethod = execution.GetCurrentMethodName();
    }

    public void SetFrame(Value borrowed)
    {
        Execution.CheckStateAccess();
        if (IsFinalized) throw new InvalidOperationException("Task has been released.");
        Execution.ReplaceOwned(ref _frame[0], borrowed);
    }

    internal Value ErrorException => _frame[1];

    internal void SetErrorEdge(Value exception, Value[] fields)
    {
        Execution.ReplaceOwned(ref _frame[1], exception);
        // Each field is passed through CopyOwned, so the task holds its own references alongside
        // the exception.
        _errorFields = fields.Select(Execution.CopyOwned).ToArray();
    }

    internal void DetachFrame()
    {
        Execution.AssertOwner();
        Execution.ReleaseOwned(ref _frame[0]);
    }

    /// <summary>
    /// Builds a fresh array on every read, in this order: frame, error exception, then error
    /// fields.
    /// </summary>
    public IReadOnlyList<Value> OwnedEdges =>
        _frame.Concat(_errorFields).ToArray();

    public void ClearOwnedEdges()
    {
        Array.Clear(_frame);
        Array.Clear(_errorFields);
        // Continuations are dropped as well, together with the slot contents.
        Continuations = null;
    }
}

public sealed class CompiledOwnedValue : IDisposable
{
    private readonly CompiledExecution _execution;
    private Value _value;
    private bool _owns = true;

    internal CompiledOwnedValue(CompiledExecution execution, Value owned)
    {
        _execution = execution;
        _value = owned;
    }

    public Value Borrowed
    {
        get
        {
            _execution.AssertOwner();
            ObjectDisposedException.ThrowIf(!_owns, this);
            return _value;
        }
    }

    /// <summary>Transfers ownership of the value to the caller.</summary>
    public Value Transfer()
    {
        _execution.AssertOwner();
        ObjectDisposedException.ThrowIf(!_owns, this);
        // The flag is cleared before the value is handed out, so a later Dispose returns early and
        // does not release a value the caller now owns.
        _owns = false;
        _execution.RemoveRoot(this);
        // TakeOwned receives the field by reference and returns the value.
        return _execution.TakeOwned(ref _value);
    }

    public void Dispose()
    {
        _execution.AssertOwner();
        // A second Dispose, or a Dispose after Transfer, returns here without releasing anything
        // again.
        if (!_owns) return;
        _owns = false;
        _execution.RemoveRoot(this);
        _execution.ReleaseOwned(ref _value);
    }
}
