/*
 * Supports the VM's native boundary with default values by type name, fixed-width integer
 * arithmetic and conversions, overload selection that widens fixed-width integer arguments, and
 * registry adapters that give native bodies an ITelsarenExecution. NativeCallbackQueue wraps
 * NativeCompletionQueue: each posted callback runs on the target only if the queue is still open,
 * and closing it runs the discard of every delivery still pending. NativeIntegralArguments prices
 * each candidate signature through IntegralValues.Widen and then rewrites only the arguments whose
 * type changes. The file also builds exception class metadata and provides the hash comparer for
 * string keys.
 */
namespace Telsaren.VM;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.WorkerProtocol;
/// <summary>
/// Keeps the caller's edges array without copying it, and OwnedEdges is a read-only wrapper over
/// that same array.
/// </summary>
internal sealed class IntrospectionDescriptor : TelsarenInstance, IArcOwnedEdges
{
    private readonly Value[]_edges;
    public IReadOnlyList<Value>OwnedEdges{get;}

    public IntrospectionDescriptor(TelsarenClass type, Value[]edges)
    :base(type)
    {
        _edges=edges;
        // Array.AsReadOnly wraps rather than copies, so ClearOwnedEdges later shows through
        // OwnedEdges without reassigning the property.
        OwnedEdges=Array.AsReadOnly(_edges);
    }

    /// <summary>
    /// Resets each slot to default(Value) but keeps the length, so OwnedEdges.Count is unchanged
    /// after clearing.
    /// </summary>
    public void ClearOwnedEdges()=>Array.Clear(_edges);
}
public static class ExecutionValueDefaults
{
    /// <summary>
    /// For an enum with at least one declared field, the default is the value of the first entry
    /// that DeclaredFields enumerates. A fieldless enum passes null and falls through to
    /// NothingValue, unless its name matches a built-in type name.
    /// </summary>
    public static Value Create(ITelsarenExecution execution,TelsarenClass type)=>Create(
    execution,
    type.Name,
    type.IsEnum&&
    type.DeclaredFields.Count>0?type.DeclaredFields.First().Value:null
    );

    /// <summary>
    /// Matching uses ToUpperInvariant, so "integer32" and "Integer32" both give Int32(0), and
    /// "Number" and "Integer" share Value.Int(0). "Array" asks the execution for a new empty array
    /// on each call. Any other name gives enumDefault if one was supplied, otherwise NothingValue.
    /// </summary>
    public static Value Create(ITelsarenExecution execution,string typeName,Value?enumDefault=null)=>typeName.ToUpperInvariant()switch
    {
        "INTEGER32"=>Value.Int32(0),
        "UINTEGER32"=>Value.UInt32(0),
        "NUMBER"or"INTEGER"=>Value.Int(0),
        "DOUBLE"=>Value.Dbl(0),
        "DECIMAL"=>Value.DecimalDefault,
        "STRING"=>Value.Str(""),
        "BOOLEAN"=>Value.False,
        "DATETIME"=>Value.DateTimeDefault,
        "COLOUR"=>Value.ColourDefault,
        "CURRENCY"=>Value.CurrencyDefault,
        "DURATION"=>Value.DurationDefault,
        "ARRAY"=>execution.CreateArray(ReadOnlySpan<Value>.Empty),
        _=>enumDefault??Value.NothingValue
    };
}
public static class IntegralValues
{
    /// <summary>
    /// Only fixed-width integers are changed, and only for the targets Integer, Double and Decimal,
    /// compared case-insensitively. Every other target, such as "Object" or "Integer32", returns
    /// the value unchanged. Overload costing detects widening by checking whether the returned Type
    /// differs from the input.
    /// </summary>
    public static Value Widen(Value value,string target)
    {
        if(!value.IsFixedWidthInteger){
            return value;
        }
        else if(target.Equals("Integer",StringComparison.OrdinalIgnoreCase)){
            return Value.Int(value.AsIntegral);
        }
        else if(target.Equals("Double",StringComparison.OrdinalIgnoreCase)){
            return Value.Dbl(value.AsIntegral);
        }
        else if(target.Equals("Decimal",StringComparison.OrdinalIgnoreCase)){
            return Value.Decimal(value.AsIntegral);
        }
        else{
            return value;
        }
    }
    /// <summary>
    /// Keeps only the low 32 bits without an overflow check. For example, bits 4294967297 gives
    /// UInt32 1 when unsigned, and 4294967295 gives Int32 -1 when signed.
    /// </summary>
    public static Value FromBits(long bits,bool unsigned)
    =>unsigned?Value.UInt32(unchecked((uint)bits)):Value.Int32(unchecked((int)bits));

    public static Value Binary(TokenType op,Value left,Value right)
    {
        long a=left.AsIntegral,
        b=right.AsIntegral;

        // When both operands are Int32, or both are UInt32, IntegralTypes.Apply computes the
        // result and FromBits wraps it back to that 32-bit type. Any mixed pairing, such as Int32
        // plus Integer, falls through to 64-bit arithmetic that returns Value.Int.
        if(left.Type==right.Type&&left.IsFixedWidthInteger)
        {
            return FromBits(IntegralTypes.Apply(op,a,b,left.IsUInt32),left.IsUInt32);
        }

        // Backslash is long integer division and Mod is the long remainder, so a zero right
        // operand raises DivideByZeroException. Operators outside these five are rejected only on
        // this mixed path.
        return op switch{
            TokenType.Plus=>Value.Int(a+b),
            TokenType.Minus=>Value.Int(a-b),
            TokenType.Star=>Value.Int(a*b),
            TokenType.Backslash=>Value.Int(a/b),
            TokenType.Mod=>Value.Int(a%b),
            _=>throw new ArgumentException("Unsupported integral operator.",nameof(op)),
        };
    }
    /// <summary>
    /// Integral inputs go through a checked cast, so -1 converted to unsigned raises
    /// OverflowException. Doubles that are NaN or infinite also raise OverflowException. Finite
    /// doubles and decimals are truncated toward zero before the checked cast, so 3.9 becomes 3 and
    /// -2.7 becomes -2.
    /// </summary>
    public static Value ConvertChecked(Value value,bool unsigned)
    {
        if(value.IsIntegral){
            return unsigned?Value.UInt32(checked((uint)value.AsIntegral)):Value.Int32(checked((int)value.AsIntegral));
        }

        if(value.IsDouble&&!double.IsFinite(value.AsDouble))throw new OverflowException(
        "Non-finite values cannot be converted to a fixed-width integer.");

        decimal n;
        if(!value.IsDecimal)
        {
            // Reaching this line with something other than a finite double means the value is
            // neither numeric kind handled here, so an InvalidCastException names the requested
            // target type.
            if(!value.IsDouble||!double.IsFinite(value.AsDouble))throw new InvalidCastException(
            $"Cannot convert {value.TypeName} to {(unsigned?"UInteger32":"Integer32")}.");

            // Truncating before the decimal cast keeps the fractional part out of range checks. A
            // double beyond decimal's range makes the cast itself raise OverflowException.
            n=(decimal)Math.Truncate(value.AsDouble);
        }
        else n=decimal.Truncate(value.AsDecimal);
        return unsigned?Value.UInt32(checked((uint)n)):Value.Int32(checked((int)n));
    }
}
public interface ITelsarenExecution
{
    void AssertOwner();
    string GetCurrentMethodName();
    TelsarenClass FindRuntimeClass(string name);
    Value CreateIntrospectionDescriptor(string typeName,ReadOnlySpan<Value>ownedEdges=default);
    RuntimeMetadataCatalog MethodCatalog{get;}
    IReadOnlyList<ExecutionMethodMetadata>GetRuntimeMethods(
    TelsarenClass type,
    bool shared,
    bool declaredOnly
    );

    IReadOnlyList<ExecutionMethodMetadata>GetRuntimeNativeSharedMethods(
    TelsarenClass type
    );
    Value InvokeMetadataMethodOwned(ExecutionMethodMetadata method,Value receiver,ReadOnlySpan<Value>arguments);
    Value ReadMetadataPropertyOwned(Value receiver,string name);
    void WriteMetadataProperty(Value receiver,string name,Value value);
    bool SatisfiesMetadataType(Value value,string typeName);
    void SetMetadataField(TelsarenInstance instance,string name,Value value,bool shared);
    Value InvokeOwned(Value callable,ReadOnlySpan<Value>arguments);
    Value InvokeEventHandlerOwned(Value source,Value handler,ReadOnlySpan<Value>arguments);
    IExecutionNativeCallbacks CreateNativeCallbacks(Action?cleanup=null);
    /// <summary>
    /// These members have default bodies, so implementers only override them when needed: no
    /// callable signature is reported, and the two callback invokers forward to InvokeOwned and
    /// InvokeEventHandlerOwned.
    /// </summary>
    ExecutionCallableSignature?GetCallableSignature(Value callable)=>null;
    Value InvokeCallbackOwned(Value callable,ReadOnlySpan<Value>arguments)=>InvokeOwned(callable,arguments);
    Value InvokeMemberOwned(Value receiver,string name,ReadOnlySpan<Value>arguments);
    Value InvokeEventCallbackOwned(Value source,Value handler,ReadOnlySpan<Value>arguments)
    =>InvokeEventHandlerOwned(source,handler,arguments);

    Value ConstructOwned(TelsarenClass type,ReadOnlySpan<Value>arguments);
    Value CreateNativeInstance(string typeName);
    ILocalisationProvider LocalisationProvider{get;}
    string ResourceRootDirectory{get;}
    WorkerRuntimeConfiguration WorkerRuntimeConfiguration{get;}
    string AppName{get;}
    string AppBundleIdentifier{get;}
    string[]AppSupportedLocaleIdentifiers{get;}
    int AppMajorVersion{get;}
    int AppMinorVersion{get;}
    int AppPatchVersion{get;}
    Func<bool>IsDarkModeProvider{get;}
    string TelsarenVersion{get;}
    bool IsDebuggerAttached{get;}
    long TotalAllocationCount{get;}

    IBlockingOperationScheduler BlockingOperationScheduler{get;}
    IExecutionMemoryBlockBridge BufferBridge{get;}
    void Quit(int exitCode);
    void RegisterNativeFinalizer(TelsarenInstance instance,Action<ITelsarenExecution,TelsarenInstance>finalizer);
    IExecutionNativeOperation BeginNativeOperation(ReadOnlySpan<Value>inputs=default,
    Action?cleanup=null);

    Value CreateCompletedTask(Value result);
    CancellationToken GetCancellationToken(Value token);
    Value CreateCancellationToken(CancellationToken token);
    void DiscardError(Exception error);
    Value CreateArray(ReadOnlySpan<Value>values);
    Value CreateDictionary(int capacity,bool caseSensitive);
    Value CreateSplitArray(string source,string separator);
    Value CreateIterator(IEnumerator<Value>enumerator,Value source);
    Value CreateKeyValuePair(Value key,Value value);
    void RetainValue(Value value);
    void ReleaseValue(Value value);
    void SetByRefValueFromNative(Value reference,Value value);
    string StringifyValue(Value value);
    void SendOutput(string text);
    void SendErrorOutput(string text);
    string ReadInput();
}
public sealed class VmNativeRegistry(VM vm):IExecutionPluginRegistry,IExecutionNativeRegistry
{
    public VM Vm=>vm;
    /// <summary>
    /// Reads vm.NativeExecution on every access rather than caching it.
    /// </summary>
    public ITelsarenExecution Execution=>vm.NativeExecution;
    public bool IsGlobalDefined(string name)=>vm.TryGetGlobal(name,out _);
    public void RegisterPluginClass(TelsarenClass type)=>vm.RegisterBuiltInClass(type);
    public void RegisterNativeConstructorWithSignature(
    string type,
    string signature,
    int arity,
    ExecutionNativeFn body
    )=>vm.RegisterNativeConstructorWithSignature(type,signature,arity,Adapt(body));

    public void RegisterNativeMethodWithSignature(
    string type,
    string name,
    string signature,
    int arity,
    ExecutionNativeFn body
    )=>vm.RegisterNativeMethodWithSignature(type,name,signature,arity,Adapt(body));

    public void RegisterNativeSharedMethodWithSignature(
    string type,
    string name,
    string signature,
    int arity,
    ExecutionNativeFn body
    )=>vm.RegisterNativeSharedMethodWithSignature(type,name,signature,arity,Adapt(body));

    public void RegisterNativeSharedPropertySetter(string type,string name,ExecutionNativeFn body)
    =>vm.RegisterNativeSharedPropertySetter(type,name,Adapt(body));

    /// <summary>
    /// The adapter takes NativeExecution from the VM passed at call time, not from the captured vm.
    /// A body invoked by a different VM instance therefore receives that VM's execution.
    /// </summary>
    private NativeFn Adapt(ExecutionNativeFn body)
    =>(executionVm,args)=>body(executionVm.NativeExecution,args);
    public void DefineNative(string name,int arity,ExecutionNativeFn body)
    =>vm.DefineNative(name,arity,Adapt(body));
    public void RegisterNativeMethod(string type,string name,int arity,ExecutionNativeFn body)
    =>vm.RegisterNativeMethod(type,name,arity,Adapt(body));
    public void RegisterNativeSharedMethod(string type,string name,int arity,ExecutionNativeFn body)
    =>vm.RegisterNativeSharedMethod(type,name,arity,Adapt(body));
    public void RegisterNativeProperty(string type,string name,ExecutionNativeFn getter)
    =>vm.RegisterNativeProperty(type,name,Adapt(getter));
    public void RegisterNativeSharedProperty(string type,string name,ExecutionNativeFn getter)
    =>vm.RegisterNativeSharedProperty(type,name,Adapt(getter));
    public void RegisterNativePropertySetter(string type,string name,ExecutionNativeFn setter)
    =>vm.RegisterNativePropertySetter(type,name,Adapt(setter));
    public void RegisterNativeIndexGetter(string type,ExecutionNativeFn getter)
    =>vm.RegisterNativeIndexGetter(type,Adapt(getter));
    public void RegisterNativeIndexSetter(string type,ExecutionNativeFn setter)
    =>vm.RegisterNativeIndexSetter(type,Adapt(setter));
}
/// <summary>
/// The post function decides where and when callbacks run. The closed delegate receives this
/// instance once, when it is disposed.
/// </summary>
internal sealed class NativeCallbackQueue(
ITelsarenExecution execution,
Func<Action,bool>post,
Action?cleanup,
Action<NativeCallbackQueue>closed
):IExecutionNativeCallbacks
{
    private readonly ITelsarenExecution _execution=execution;
    private readonly NativeCompletionQueue _queue=new(post);
    private readonly Action?_cleanup=cleanup;
    private readonly Action<NativeCallbackQueue>_closed=closed;
    private bool _disposed;

    /// <summary>
    /// The wrapped callback performs the owner check before running. Post returns false when the
    /// queue is already closed or the post function refuses, and in either case the discard action
    /// runs instead.
    /// </summary>
    public bool Post(Action<ITelsarenExecution>callback,Action?discard=null)
    =>_queue.Post(()=>{
        _execution.AssertOwner();
        callback(_execution);
    },discard);

    /// <summary>
    /// After the owner check, a second call returns at once. The queue is closed first, which
    /// discards pending deliveries, and then cleanup runs with its exceptions swallowed. The
    /// finally block calls the closed delegate even if cleanup fails.
    /// </summary>
    public void Dispose()
    {
        _execution.AssertOwner();
        if(_disposed)return;

        _disposed=true;
        _queue.Close();
        try{_cleanup?.Invoke();}
        catch{}
        finally{_closed(this);}
    }
}
public static class NativeIntegralArguments
{
    /// <summary>
    /// Flags are read bitwise. Value 4 requires a by-ref argument, value 2 on the last flag makes
    /// that parameter repeat, and a parameter is counted as required only when neither bit 1 nor
    /// bit 2 is set.
    /// </summary>
    public sealed record Signature(string[]Types,byte[]Flags);
    /// <summary>Widening only ever changes fixed-width integers, so only they need an overload lookup.</summary>
    public static bool NeedsWidening(ReadOnlySpan<Value>arguments,int offset)
    {
        // Arguments before offset are ignored, both here and in Widen.
        for(var i=offset;i<arguments.Length;i++)
        if(arguments[i].IsFixedWidthInteger)return true;
        return false;
    }
    /// <summary>
    /// Picks the matching signature with the lowest cost. It returns null when none match, when two
    /// different type lists tie, or when the chosen signature needs no conversion. Otherwise it
    /// returns a full copy of arguments with the widened values substituted.
    /// </summary>
    public static Value[]?Widen(
    ReadOnlySpan<Value>arguments,
    int offset,
    IEnumerable<Signature>signatures
    )
    {
        Signature?selected=null;
        var selectedCost=int.MaxValue;
        var ambiguous=false;
        var count=arguments.Length-offset;
        foreach(var signature in signatures)
        {
            var repeating=signature.Flags.Length>0&&
            (signature.Flags[signature.Flags.Length-1]&2)!=0;
            // For example, flags [0, 1] give one required parameter, so one or two arguments fit a
            // non-repeating signature and three are rejected at the next check.
            var requiredCount=signature.Flags.Count(flag=>(flag&3)
            ==0);
            if(count<requiredCount||!repeating&&count>signature.Types.Length)continue;

            var cost=0;
            var matches=true;
            for(var i=0;i<count;i++)
            {
                // With repeating on, extra arguments all map to the last parameter. For two types,
                // argument index 4 uses index 1.
                var parameterIndex=repeating?Math.Min(i,signature.Types.Length-1):i;
                var typeName=signature.Types[parameterIndex];
                var argument=arguments[offset+i];
                // A by-ref parameter matches only a ref whose target value is assignable to the
                // parameter type, and it adds nothing to the cost.
                if((signature.Flags[parameterIndex]&4)!=0)
                {
                    if(!argument.IsRef||!RuntimeValueTypes.IsAssignable(argument.AsRef.Value,typeName))
                    {
                        matches=false;break;
                    }
                    continue;
                }
                var converted=IntegralValues.Widen(argument,typeName);
                // Widening costs 1 to Integer and 2 to Double or Decimal. An Object parameter
                // costs 3 for a fixed-width integer and 2 for anything else, and an exact typed
                // match costs 0. For an Int32 argument, the overloads (Integer), (Double) and
                // (Object) cost 1, 2 and 3, so (Integer) wins.
                if(converted.Type!=argument.Type)cost+=converted.IsInt?1:2;
                else if(!RuntimeValueTypes.IsAssignable(argument,typeName)&&
                !RuntimeValueTypes.IsNothingAllowed(argument,typeName))
                {
                    matches=false;break;
                }
                else if(typeName.Equals("Object",StringComparison.OrdinalIgnoreCase))
                {
                    cost+=argument.IsFixedWidthInteger?3:2;
                }
            }
            if(!matches||cost>selectedCost)continue;
            // A tie is ambiguous only if the type lists differ, compared case-insensitively; on an
            // identical tie the earlier signature stays selected. A strictly cheaper signature
            // later clears any ambiguity found so far.
            if(cost==selectedCost)
            {
                if(selected!=null&&
                !selected.Types.AsSpan().SequenceEqual(signature.Types,StringComparer.OrdinalIgnoreCase))
                ambiguous=true;
            }
            else{selected=signature;selectedCost=cost;ambiguous=false;}
        }
        if(selected==null||ambiguous)return null;
        Value[]? r=null;
        // The second pass recomputes each conversion for the chosen signature. The copy of the
        // whole span, including arguments before offset, is made only when the first argument
        // actually changes.
        for(var i=0;i<count;i++)
        {
            var repeating=(selected.Flags[selected.Flags.Length-1]&
            2)!=0;
            var index=repeating?Math.Min(i,selected.Types.Length-1):i;
            if((selected.Flags[index]&4)!=0)continue;
            var converted=IntegralValues.Widen(arguments[offset+i],selected.Types[index]);
            if(converted.Type==arguments[offset+i].Type)continue;
            r??=[.. arguments];r[offset+i]=converted;
        }
        return r;
    }
    /// <summary>
    /// In setter mode only properties are yielded, each as a single required parameter of the
    /// property's type. Otherwise only methods are yielded, with their parameter types and flags.
    /// As an iterator, the name is unmangled only when enumeration starts.
    /// </summary>
    public static IEnumerable<Signature>FromMembers(
    IEnumerable<RuntimeMetadataCatalog.Member>members,
    string name,
    bool shared,
    bool setter
    )
    {
        name=TelsarenClass.UnmangleMethodName(name);
        foreach(var member in members)
        {
            if(!member.Name.Equals(name,StringComparison.OrdinalIgnoreCase)||
            member.IsShared!=shared)continue;
            if(setter&&member.Kind==MemberDescriptorKind.Property)
            yield return new Signature([member.TypeName],[0]);
            else if(!setter&&member.Kind==MemberDescriptorKind.Method)
            yield return new Signature(
            [.. member.Parameters.Select(parameter=>parameter.TypeName)],
            [.. member.Parameters.Select(parameter=>parameter.Flags)]
            );
        }
    }
}
internal sealed class NativeCompletionQueue(Func<Action,bool>post)
{
    /// <summary>
    /// Reference equality is needed because Delivery is a record: two deliveries with the same
    /// discard delegate would otherwise compare equal and collide in the set.
    /// </summary>
    private readonly object _gate=new();private readonly HashSet<Delivery>_pending=new(
    ReferenceEqualityComparer.Instance
    );
    private bool _closed;
    /// <summary>
    /// Each delivery stays in _pending until either the posted wrapper or a discard path removes
    /// it. Whichever removes it first wins, so at most one of action and discard runs for a
    /// delivery.
    /// </summary>
    internal bool Post(Action action,Action?discard=null)
    {
        var delivery=new Delivery(discard);
        bool closed;
        lock(_gate)
        {
            closed=_closed;
            if(!closed)_pending.Add(delivery);
        }
        if(closed)
        {
            Discard(discard);
            return false;
        }
        try
        {
            // Only the removal runs under the lock and action runs outside it. A wrapper that
            // arrives after Close, or after a failed post, finds nothing to remove and returns.
            if(post(()=>{
                lock(_gate)
                if(!_pending.Remove(delivery))return;
                action();
            }))return true;
        }
        catch{RemoveAndDiscard(delivery);throw;}
        RemoveAndDiscard(delivery);
        return false;
    }
    /// <summary>
    /// Pending deliveries are snapshotted and cleared under the lock, and their discards run
    /// outside it. A discard that calls Post then sees the queue closed and gets false.
    /// </summary>
    internal void Close()
    {
        Delivery[]pending;
        lock(_gate)
        {
            if(_closed)return;
            _closed=true;
            pending=[.. _pending];
            _pending.Clear();
        }
        foreach(var delivery in pending)Discard(delivery.Discard);
    }
    private void RemoveAndDiscard(Delivery delivery)
    {
        bool removed;
        lock(_gate)removed=_pending.Remove(delivery);
        if(removed)Discard(delivery.Discard);
    }
    private static void Discard(Action?discard)
    {
        // Exceptions from a discard are swallowed, so one failing discard does not stop Close from
        // discarding the rest.
        try{discard?.Invoke();}catch{}
    }
    private sealed record Delivery(Action?Discard);
}
internal static class RuntimeExceptionMetadata
{
    /// <summary>
    /// The class inherits from the parent before its own fields are added. Only the names in the
    /// switch get fields of their own, all with zero, empty or Nothing defaults; any other name
    /// gets none.
    /// </summary>
    internal static TelsarenClass CreateClass(string name,TelsarenClass?parent=null)
    {
        var result=new TelsarenClass(name,null);
        if(parent!=null)result.InheritFrom(parent);
        switch(name)
        {
            case "Exception":result.AddDeclaredField("Message",Value.Str(""));break;
            case "RuntimeException":result.AddDeclaredField("StackFrames",Value.NothingValue);break;
            case "NetworkException":
            result.AddDeclaredField("Code",Value.Int(0));
            result.AddDeclaredField("URL",Value.Str(""));break;
            case "SocketException"or"SerialException":
            result.AddDeclaredField("Code",Value.Int(0));break;
            case "ShellException":
            result.AddDeclaredField("ExitCode",Value.Int(0));break;
            case "DatabaseException":
            result.AddDeclaredField("ErrorCode",Value.Int(0));
            result.AddDeclaredField("IsConnectionFailure",Value.False);
            result.AddDeclaredField("ProviderCode",Value.Str(""));
            result.AddDeclaredField("Query",Value.Str(""));break;
            case "AggregateException":
            result.AddDeclaredField("InnerExceptions",Value.NothingValue);break;
            case "StackFrame":
            result.AddDeclaredField("Name",Value.Str(""));
            result.AddDeclaredField("FileName",Value.Str(""));
            result.AddDeclaredField("LineNumber",Value.Int(0));break;
        }
        return result;
    }
    /// <summary>
    /// Computed once. Each ErrorCategory is mapped to its exception type name, duplicates are
    /// removed case-insensitively keeping the first, and the exact name "RuntimeException" is
    /// excluded.
    /// </summary>
    internal static IReadOnlyList<string>RuntimeNames{get;}=Array.AsReadOnly(Enum.GetValues<ErrorCategory>()
    .Select(RuntimeError.GetExceptionTypeName)
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .Where(name=>name!="RuntimeException")
    .ToArray());
}

/// <summary>
/// IEqualityComparer{Value} used by the HashSet and Dictionary native classes.
/// Captures whether case-sensitivity is on, so string keys honour the flag.
/// </summary>
public sealed class HashableValueComparer:IEqualityComparer<Value>
{
    /// <summary>
    /// The HashSet and Dictionary instances are separate objects even with the same setting, so
    /// ForHashSet(true) and ForDictionary(true) never return the same comparer.
    /// </summary>
    static readonly HashableValueComparer
    HashSetCaseInsensitive=new(false),HashSetCaseSensitive=new(true),
    DictionaryCaseInsensitive=new(false),
    DictionaryCaseSensitive=new(true);

    private HashableValueComparer(bool caseSensitive)
    {IsCaseSensitive=caseSensitive;}
    public bool IsCaseSensitive{get;}
    public static HashableValueComparer ForHashSet(bool caseSensitive)
    =>caseSensitive?HashSetCaseSensitive:HashSetCaseInsensitive;
    public static HashableValueComparer ForDictionary(bool caseSensitive)
    =>caseSensitive?DictionaryCaseSensitive:DictionaryCaseInsensitive;
    public bool Equals(Value x,Value y)
    {
        // Case sensitivity changes only the case where x is a string, which then equals only a
        // string with ordinally identical text. All other pairs defer to Value.Equals.
        if(IsCaseSensitive&&x.IsString)
        return y.IsString&&string.Equals(x.AsString,y.AsString,StringComparison.Ordinal);
        return x.Equals(y);
    }
    public int GetHashCode(Value value)
    {
        // Ordinal hashing for strings keeps hashes consistent with the ordinal comparison in
        // Equals. Numbers hash by AsNumber rather than by the Value wrapper.
        if(IsCaseSensitive&&value.IsString)
        return value.AsString.GetHashCode(StringComparison.Ordinal);
        if(value.IsNumber)return value.AsNumber.GetHashCode();
        return value.GetHashCode();
    }
}
