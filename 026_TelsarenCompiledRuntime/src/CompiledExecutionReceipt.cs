/*
 * Resolves generic type parameters against the running frame, builds closure captures, constructs
 * generic types with argument ownership transferred, and keeps numbered global slots in step with
 * _globals. Slots must be registered in index order, and slots sharing a runtime name share one
 * GlobalSlot object. Every path that stores or removes a global also updates the matching slot.
 */
using Telsaren.VM;
using Telsaren.Compiler;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution
{
    /// <summary>
    /// Only the top frame is consulted: first its method's own type parameters, matched
    /// case-insensitively, then lexical parameters captured by its callable. A name matching an own
    /// parameter that has no argument at that index throws instead of falling back to the lexical
    /// captures.
    /// </summary>
    public TelsarenClass GenericType(string parameter)
    {
        Check();
        if (_frames.Count > 0)
        {
            Frame frame = _frames[^1];
            for (int index = 0; index < frame.Method.TypeParameters.Count; index++)
            {
                if (frame.Method.TypeParameters[index].Equals(parameter, StringComparison.OrdinalIgnoreCase))
                {
                    if (frame.TypeArguments is { } arguments && index < arguments.Length)
                    {
                        return arguments[index];
                    }

                    throw Error($"No runtime type argument is available for generic type parameter '{parameter}'.");
                }
            }
            if (frame.Method.LexicalTypeParameters.Contains(parameter, StringComparer.OrdinalIgnoreCase) &&
                frame.Callable?.LexicalGenericTypes?.TryGetValue(parameter, out TelsarenClass? captured) == true)
            {
                return captured;
            }
        }

        throw Error($"No runtime type argument is available for generic type parameter '{parameter}'.");
    }

    /// <summary>
    /// Returns null unless the target is a closure with lexical type parameters and a creating
    /// frame exists. Each parameter is taken from the creator's own type arguments, or else from
    /// the creator's captured lexical types, and unresolved names are left out. For example, a
    /// closure over T created inside a method called with T = Integer captures {T: Integer}.
    /// </summary>
    private IReadOnlyDictionary<string, TelsarenClass>? CaptureLexicalGenericTypes(CompiledMethod target)
    {
        if (target.Kind != CompiledMethodKind.Closure ||
            target.LexicalTypeParameters.Count == 0 ||
            _frames.Count == 0)
        {
            return null;
        }

        Frame creator = _frames[^1];
        Dictionary<string, TelsarenClass>? captured = null;
        foreach (string parameter in target.LexicalTypeParameters)
        {
            int ownIndex = -1;
            for (int index = 0; index < creator.Method.TypeParameters.Count; index++)
            {
                if (creator.Method.TypeParameters[index].Equals(parameter, StringComparison.OrdinalIgnoreCase))
                {
                    ownIndex = index;
                    break;
                }
            }

            TelsarenClass? value = null;
            if (ownIndex >= 0)
            {
                if (creator.TypeArguments is { } arguments &&
                    ownIndex < arguments.Length)
                {
                    value = arguments[ownIndex];
                }
            }
            else if (creator.Method.LexicalTypeParameters.Contains(
                parameter, StringComparer.OrdinalIgnoreCase))
            {
                creator.Callable?.LexicalGenericTypes
                    ?.TryGetValue(parameter, out value);
            }

            if (value is not null)
            {
                (captured ??= new(StringComparer.OrdinalIgnoreCase))[parameter] = value;
            }
        }

        return captured;
    }

    /// <summary>
    /// The two entry points differ only in the sourceCall flag passed on to Construct.
    /// </summary>
    public Value ConstructGenericTransferredOwned(TelsarenClass type, Value[] arguments) =>
        ConstructGenericCore(type, arguments, false);

    public Value ConstructSourceGenericTransferredOwned(TelsarenClass type, Value[] arguments) =>
        ConstructGenericCore(type, arguments, true);

    /// <summary>
    /// Until validation passes, transferred stays false, so any throw releases the arguments. The
    /// value-type path never sets it, so those arguments are also released after the native
    /// constructor returns. Once transferred is set, the chosen constructor path takes the
    /// arguments.
    /// </summary>
    private Value ConstructGenericCore(TelsarenClass type, Value[] arguments, bool sourceCall)
    {
        bool transferred = false;
        try
        {
            Check();
            if (!ReferenceEquals(type, RequireClass(type.Name)))
            {
                throw Error("Generic constructor type must belong to this execution.", ErrorCategory.General);
            }
            if (type.IsValueTypeSentinel)
            {
                if (!_natives.ContainsKey(NativeKey(type.Name, "Constructor",
                    arguments.Length, NativeMemberKind.SharedMethod)))
                {
                    throw Error($"Value type '{type.Name}' has no constructor accepting {arguments.Length} argument(s).");
                }
                return InvokeNativeOwned(type.Name, "Constructor",
                    NativeMemberKind.SharedMethod, default, arguments);
            }

            if (type.IsModule) throw Error($"Cannot instantiate module '{type.Name}'.");
            if (type.IsEnum) throw Error($"Cannot instantiate enum '{type.Name}'.");
            if (type.IsInterface) throw Error($"Cannot instantiate interface '{type.Name}'.");
            if (type.IsAbstract) throw Error($"Cannot instantiate abstract class '{type.Name}'.");
            transferred = true;
            // Names in the native catalogue, plus HashSet, are built natively; every other class
            // goes through Construct.
            return CompiledNativeCatalogue.Contains(type.Name) ||
                type.Name == "HashSet"
                ? ConstructNativeTransferredOwned(type, arguments)
                : Construct(type, arguments, true, "Constructor", null,
                    sourceCall);
        }
        finally
        {
            if (!transferred)
            {
                ReleaseArguments(arguments);
                Drain();
            }
        }
    }

    /// <summary>
    /// Indices must arrive as 0, 1, 2 and so on; calling with 3 while two slots exist throws. A
    /// runtime name that already has a slot reuses that object, so several indices can share one
    /// slot. A new slot starts defined only if the global already exists.
    /// </summary>
    public void RegisterGlobalSlot(int index, string identity, string runtimeName)
    {
        Check();
        if (index != _globalSlots.Count)
        {
            throw new InvalidOperationException("Invalid generated global slot order.");
        }
        RegisterGlobalBinding(identity, runtimeName);
        if (!_globalSlotsByName.TryGetValue(runtimeName, out GlobalSlot? slot))
        {
            slot = new GlobalSlot(runtimeName);
            slot.Defined = _globals.TryGetValue(runtimeName, out slot.Value);
            _globalSlotsByName.Add(runtimeName, slot);
        }
        _globalSlots.Add(slot);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public Value ReadGlobalSlotOwned(int index)
    {
        Check();
        GlobalSlot slot = _globalSlots[index];
        if (!slot.Defined)
        {
            throw Error("Global has not been initialised.", ErrorCategory.General);
        }
        return CopyOwned(slot.Value);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void SetGlobalSlot(int index, Value borrowed)
    {
        // The new value is copied and stored in both _globals and the slot before the previous
        // value is released, so assigning a global to itself keeps it alive.
        Check();
        ObjectDisposedException.ThrowIf(_disposing, this);
        GlobalSlot slot = _globalSlots[index];
        if (!slot.Defined)
        {
            throw Error("Global has not been initialised.", ErrorCategory.General);
        }
        Value previous = slot.Value, owned = CopyOwned(borrowed);
        _globals[slot.Name] = owned;
        slot.Value = owned;
        ReleaseValue(previous);
    }

    private void StoreGlobalOwned(string name, Value owned)
    {
        _globals[name] = owned;
        UpdateGlobalSlot(name, owned, true);
    }

    /// <summary>
    /// Names without a slot are ignored.
    /// </summary>
    private void UpdateGlobalSlot(string name, Value value, bool defined)
    {
        if (_globalSlotsByName.TryGetValue(name, out GlobalSlot? slot))
        {
            slot.Value = value;
            slot.Defined = defined;
        }
    }

    /// <summary>
    /// The slot, if any, is marked undefined and cleared; the removed value goes to the caller
    /// through the out parameter and is not released here.
    /// </summary>
    private bool RemoveGlobal(string name, out Value value)
    {
        if (!_globals.Remove(name, out value))
        {
            return false;
        }
        UpdateGlobalSlot(name, default, false);
        return true;
    }
}
