/*
 * Dispatches calls from compiled code to native entries, plugin natives and source method bodies,
 * and manages owned values, globals, roots and plugin registration for one execution. Call-site
 * caches keyed by integer site index remember the resolved target and are checked on each call
 * against the receiver class, arity, case-insensitive name, class hierarchy and the native and
 * dispatch version counters. Methods ending in TransferredOwned take ownership of the values
 * passed in, so every early failure path releases them and calls Drain before rethrowing. Borrowed
 * values are copied with CopyOwned before being stored, and a slot's old value is released only
 * after the new one is in place.
 */
using System.Runtime.CompilerServices;
using Telsaren.VM;
#pragma warning disable CA1861
namespace Telsaren.CompiledRuntime;
public sealed partial class CompiledExecution
{
    /// <summary>
    /// Resolves and caches the target for an object call site, returning false when the caller must
    /// use another path. The site array grows to at least site+1, eight or double its length; for
    /// example, length 0 and site 3 give 8. On a cache miss the stale entry is cleared first. A
    /// name without '/' that matches the base name of a source method returns false. Otherwise the
    /// class chain is searched for a native, and a source method is cached only for a '/' name that
    /// is not a plugin native. A found method under a plain name also returns false.
    /// </summary>
    private bool TryInvokeObjectNativeSiteOwned(int site, string name, Value receiver, ReadOnlySpan<Value> arguments, out Value result)
    { result=default; if(site<0)throw new ArgumentOutOfRangeException(nameof(site)); if(site>=_objectNativeSites.Length)Array.Resize(ref _objectNativeSites,Math.Max(checked(site+1),Math.Max(8,_objectNativeSites.Length*2))); var type=PropertyClass(receiver); var cached=_objectNativeSites[site]; if(cached is null||!ReferenceEquals(cached.Type,type)||cached.Arity!=arguments.Length||cached.NativeVersion!=_nativeVersion||cached.DispatchVersion!=_dispatchVersion||!string.Equals(cached.Name,name,StringComparison.OrdinalIgnoreCase)||!SameHierarchy(cached.Hierarchy,type)) { cached=_objectNativeSites[site]=null!; var table=GetDispatchTable(type,false); var method=FindDynamicMethod(type,false,name,arguments,null); if(method is null) { if(name.IndexOf('/')<0&&HasSourceBaseName(table,name)) return false; for(TelsarenClass? current=type;current is not null;current=current.Superclass) { var neutral=FindDynamicNative(current.Name,name,arguments.Length,false); if(neutral is not null) { if(!_natives.TryGetValue(NativeKey(current.Name,neutral,arguments.Length,NativeMemberKind.InstanceMethod),out var entry))entry=_natives[NativeKey(current.Name,neutral,-1,NativeMemberKind.InstanceMethod)]; cached=_objectNativeSites[site]=new(type,name,arguments.Length,_nativeVersion,_dispatchVersion,table.Hierarchy,current.Name,entry,null); break; } } } else if(name.IndexOf('/')>=0&&!_pluginNativeMethods.Contains(method.Identity)) { cached=_objectNativeSites[site]=new(type,name,arguments.Length,_nativeVersion,_dispatchVersion,table.Hierarchy,null,null,method); } if(cached is null||(cached.Method is null&&cached.Entry is null))return false; } if(cached.Entry is not null) { result=InvokeNativeEntryOwned(cached.Owner,NativeMemberKind.InstanceMethod,cached.Entry,receiver,arguments,true,true); return true; } var sourceMethod=cached.Method!; result=sourceMethod.ParameterTypes.Count==0&&sourceMethod.TypeParameters.Count==0&&!sourceMethod.HasParamArray&&arguments.IsEmpty? InvokeSourceZeroArgumentOwned(sourceMethod,receiver,null) : InvokeBody(sourceMethod,receiver,arguments,null,true,true,null,false,false,false,true,null,null); return true; }
    /// <summary>
    /// Compares the part of each runtime name before '/' with the given name, ignoring case. For
    /// example, "Add/2" has base "Add" and matches "add", and a runtime name with no '/' is
    /// compared whole.
    /// </summary>
    private static bool HasSourceBaseName(DispatchTable table,string name){foreach(var candidate in table.Methods) { var runtimeName=candidate.RuntimeName; var separator=runtimeName.IndexOf('/'); if(MemoryExtensions.Equals(separator<0?runtimeName.AsSpan():runtimeName.AsSpan(0,separator),name.AsSpan(),StringComparison.OrdinalIgnoreCase))return true; } return false; }
    /// <summary>
    /// Handles only mangled names, which contain '/'. The cache is filled only when the dispatch
    /// slot holds a plugin native instance method whose parameter count equals the argument count.
    /// The native entry must also be registered under that exact arity, because here there is no
    /// fallback to the arity -1 key. Any mismatch returns false without touching the cached entry.
    /// </summary>
    private bool TryInvokePluginNativeSiteOwned(int site,string name,Value receiver,ReadOnlySpan<Value> arguments,out Value result)
    { result=default; if(name.IndexOf('/')<0)return false; if(site<0)throw new ArgumentOutOfRangeException(nameof(site)); var type=PropertyClass(receiver); if(site>=_pluginNativeSites.Length)Array.Resize(ref _pluginNativeSites,Math.Max(checked(site+1),Math.Max(8,_pluginNativeSites.Length*2))); var cached=_pluginNativeSites[site]; if(cached is null||!ReferenceEquals(cached.Type,type)||cached.Arity!=arguments.Length||cached.NativeVersion!=_nativeVersion||cached.DispatchVersion!=_dispatchVersion||!string.Equals(cached.Name,name,StringComparison.OrdinalIgnoreCase)||!SameHierarchy(cached.Hierarchy,type)) { var table=GetDispatchTable(type,false); if(!table.Slots.TryGetValue(name,out var method)||!_pluginNativeMethods.Contains(method.Identity)||method.ParameterTypes.Count!=arguments.Length||method.Kind!=CompiledMethodKind.Instance||!_natives.TryGetValue(NativeKey(method.DeclaringType,method.RuntimeName,arguments.Length,NativeMemberKind.InstanceMethod),out var entry))return false; cached=_pluginNativeSites[site]=new(type,name,arguments.Length,_nativeVersion,_dispatchVersion,table.Hierarchy,method.DeclaringType,entry); } result=InvokeNativeEntryOwned(cached.Owner,NativeMemberKind.InstanceMethod,cached.Entry,receiver,arguments,true,true); return true; }
    /// <summary>
    /// Looks up the native by the receiver's VM type name and falls back to "Object" when the name
    /// is null or has no match. An exact-arity entry is preferred, otherwise the arity -1 entry is
    /// read. The result is keyed on receiver.Type and records no dispatch version or hierarchy.
    /// </summary>
    private NativeSite? ResolveNativeSite(Value receiver,string name,int arity)
    { string? declaring=VM.VM.GetValueTypeName(receiver); var native=declaring is null?null:FindDynamicNative(declaring,name,arity,false); if(native is null){declaring="Object";native=FindDynamicNative(declaring,name,arity,false);} if(native is null)return null; if(!_natives.TryGetValue(NativeKey(declaring,native,arity,NativeMemberKind.InstanceMethod),out var entry))entry=_natives[NativeKey(declaring,native,-1,NativeMemberKind.InstanceMethod)]; return new(receiver.Type,name,arity,_nativeVersion,declaring,entry); }
    /// <summary>
    /// The pure scalar path is allowed only when ARC needs no attention and no destructions are
    /// pending.
    /// </summary>
    public bool CanUsePureScalarBody(){Check();return !_arcAttention&&!_arc.HasPendingDestructions;}
    public Func<long,long,long>? GetIntegerBinary(string name){Check();return _integerBinaries.GetValueOrDefault(name);}
    /// <summary>
    /// Requires an Integer instance native of arity 1 with exactly this name before a primitive can
    /// be added. If any Integer instance native of arity 1 or -1 is named name+"/…", the name is
    /// overloaded. In that case any existing primitive is removed and the new one is not stored, so
    /// calls keep going through dispatch.
    /// </summary>
    public void RegisterIntegerBinary(string name,Func<long,long,long> operation){Check();ArgumentNullException.ThrowIfNull(operation);if(!_natives.ContainsKey(NativeKey("Integer",name,1,NativeMemberKind.InstanceMethod)))throw new InvalidOperationException("Register the matching Integer native before its primitive implementation.");foreach(var key in _natives.Keys){bool hasNative=key.Kind==NativeMemberKind.InstanceMethod&&key.Type.Equals("Integer",StringComparison.OrdinalIgnoreCase)&&key.Arity is -1 or 1;if(hasNative&&key.Name.StartsWith(name+"/",StringComparison.OrdinalIgnoreCase)){_integerBinaries.Remove(name);return;}}_integerBinaries[name]=operation;}
    public Func<double,Value>? GetDoubleUnary(string name){Check();return _doubleUnaries.GetValueOrDefault(name);}
    /// <summary>
    /// Mirrors RegisterIntegerBinary for Double with arity 0: the primitive is stored only when no
    /// Double instance native of arity 0 or -1 is named name+"/…".
    /// </summary>
    public void RegisterDoubleUnary(string name,Func<double,Value> operation){Check();ArgumentNullException.ThrowIfNull(operation);if(!_natives.ContainsKey(NativeKey("Double",name,0,NativeMemberKind.InstanceMethod)))throw new InvalidOperationException("Register the matching Double native before its primitive implementation.");foreach(var key in _natives.Keys){bool hasNative=key.Kind==NativeMemberKind.InstanceMethod&&key.Type.Equals("Double",StringComparison.OrdinalIgnoreCase)&&key.Arity is -1 or 0;if(hasNative&&key.Name.StartsWith(name+"/",StringComparison.OrdinalIgnoreCase)){_doubleUnaries.Remove(name);return;}}_doubleUnaries[name]=operation;}
    /// <summary>
    /// The primitive runs only when both operands are integers and a primitive is registered under
    /// primitiveName. Every other case falls back to dynamic dispatch under dispatchName, which
    /// receives both values. If Check fails, both transferred values are released before
    /// rethrowing.
    /// </summary>
    public Value InvokeIntegerBinaryTransferredOwned(string dispatchName,string primitiveName,Value receiver,Value argument){try{Check();}catch{ReleaseValue(receiver);ReleaseValue(argument);Drain();throw;} if(receiver.IsInt&&argument.IsInt&&_integerBinaries.TryGetValue(primitiveName,out var operation))return Value.Int(operation(receiver.AsInt,argument.AsInt)); return InvokeDynamicTransferredOwned(dispatchName,receiver,[argument],null);}
    /// <summary>
    /// A null type becomes the empty string in the key.
    /// </summary>
    private static NativeMemberKey NativeKey(string? type,string name,int arity,NativeMemberKind kind)=>new(kind,(type??"").ToString(),name,arity);
    /// <summary>
    /// Keeps one reusable buffer per nesting depth, so a native call made while another native's
    /// arguments are in use gets a separate array. A new depth allocates at least 4 slots, and an
    /// existing buffer is replaced only when it is shorter than count. The returned array may be
    /// longer than count.
    /// </summary>
    private Value[] RentNativeArguments(int count){if(_nativeArgumentDepth==_nativeArgumentBuffers.Count)_nativeArgumentBuffers.Add(new Value[Math.Max(4,count)]);else if(_nativeArgumentBuffers[_nativeArgumentDepth].Length<count)_nativeArgumentBuffers[_nativeArgumentDepth]=new Value[count];return _nativeArgumentBuffers[_nativeArgumentDepth++];}
    /// <summary>
    /// Retains the new value before releasing the old one, so assigning a slot the value it already
    /// holds never drops its count to zero in between.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public void ReplaceOwned(ref Value slot,Value borrowed){RetainValue(borrowed);var old=slot;slot=borrowed;ReleaseValue(old);}
    /// <summary>
    /// Moves the reference out and leaves Nothing behind, so the slot no longer counts as an owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public Value TakeOwned(ref Value slot){AssertOwner();var owned=slot;slot=Value.NothingValue;return owned;}
    /// <summary>
    /// Clears the slot before releasing, so any code run by the release sees the slot already
    /// empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public void ReleaseOwned(ref Value slot)=>ReleaseValue(TakeOwned(ref slot));
    private void ReleaseArguments(ReadOnlySpan<Value> arguments){for(int i=0;i<arguments.Length;i++)ReleaseValue(arguments[i]);}
    /// <summary>
    /// Arguments are always owned by the callee, and the receiver only when receiverTransferred is
    /// set. Failures before InvokeBody release what was transferred, while after that point
    /// InvokeBody receives the same transfer flag.
    /// </summary>
    public Value InvokeGeneratedTransferredOwned(string identity,Value receiver,Value[] arguments,bool receiverTransferred=false,TelsarenClass[]? typeArguments=null){CompiledMethod method;try{Check();method=RequireMethod(identity);}catch{if(receiverTransferred)ReleaseValue(receiver);ReleaseArguments(arguments);Drain();throw;} return InvokeBody(method,receiver,arguments,null,true,receiverTransferred,typeArguments,true,true,false,false,null,null);}
    public Value InvokeSourceGeneratedTransferredOwned(string identity,Value receiver,Value[] arguments,bool receiverTransferred=false,TelsarenClass[]? typeArguments=null)=>InvokeSourceGeneratedTransferredOwned(identity,receiver,(ReadOnlySpan<Value>)arguments,receiverTransferred,typeArguments);
    /// <summary>
    /// Uses the exact-argument fast path only for a non-async instance method called with a Nothing
    /// receiver. The method must have no param array, generic or lexical type parameters, or
    /// supplied type arguments, must match the argument count and must not be a plugin native.
    /// Everything else goes through InvokeBody.
    /// </summary>
    public Value InvokeSourceGeneratedTransferredOwned(string identity,Value receiver,ReadOnlySpan<Value> arguments,bool receiverTransferred=false,TelsarenClass[]? typeArguments=null) { CompiledMethod method; try{Check();method=RequireMethod(identity);}catch{if(receiverTransferred)ReleaseValue(receiver);ReleaseArguments(arguments);Drain();throw;} if(method.Kind==CompiledMethodKind.Instance&&receiver.IsNothing&&!method.IsAsync&&!method.HasParamArray&&method.TypeParameters.Count==0&&method.LexicalTypeParameters.Count==0&&typeArguments is null&&arguments.Length==method.ParameterTypes.Count&&!_pluginNativeMethods.Contains(method.Identity))return InvokeSourceExactOwned(method,receiver,arguments,null,null); return InvokeBody(method,receiver,arguments,null,true,receiverTransferred,typeArguments,false,false,false,true,null,null); }
    public Value InvokeSourceSuperTransferredOwned(string superclass,string name,Value receiver,Value[] arguments,TelsarenClass[]? typeArguments=null)=>InvokeSourceSuperTransferredOwned(superclass,name,receiver,(ReadOnlySpan<Value>)arguments,typeArguments);
    /// <summary>
    /// The transferred flag decides who releases: once a source method is found, InvokeBody owns
    /// the receiver and arguments. On the native fallback or the undefined-method error the finally
    /// block releases them. A zero-argument, non-generic, non-plugin source method takes the
    /// zero-argument path.
    /// </summary>
    public Value InvokeSourceSuperTransferredOwned(string superclass,string name,Value receiver,ReadOnlySpan<Value> arguments,TelsarenClass[]? typeArguments=null)
    { bool transferred=false;try{Check();var start=RequireClass(superclass);var method=FindDynamicMethod(start,false,name,arguments,null); if(method!=null){transferred=true;return arguments.Length==0&&typeArguments is null&&method.ParameterTypes.Count==0&&method.TypeParameters.Count==0&&!method.HasParamArray&&!_pluginNativeMethods.Contains(method.Identity)?InvokeSourceZeroArgumentOwned(method,receiver,null):InvokeBody(method,receiver,arguments,null,true,true,typeArguments,false,false,false,true,null,null);} for(TelsarenClass? current=start;current!=null;current=current.Superclass){string? objectName=FindDynamicNative(current.Name,name,arguments.Length,false); if(objectName!=null)return InvokeNativeOwned(current.Name,objectName,NativeMemberKind.InstanceMethod,receiver,arguments);} throw Error($"Undefined method '{TelsarenClass.UnmangleMethodName(name)}' on superclass.",ErrorCategory.General); } finally{if(!transferred){ReleaseValue(receiver);ReleaseArguments(arguments);Drain();}} }
    public Value InvokeSourceCallableTransferredOwned(Value callable,Value[] arguments,TelsarenClass[]? typeArguments=null,bool exactArguments=false)=>InvokeSourceCallableTransferredOwned(callable,(ReadOnlySpan<Value>)arguments,typeArguments,exactArguments);
    /// <summary>
    /// A native callable of this execution is checked against its arity, where a negative arity
    /// accepts any count, and its arguments are released afterwards in the finally block. A class
    /// value is constructed from a copied argument array. Otherwise the value must be an
    /// unfinalized compiled callable of this execution. The callable itself is always released on
    /// the execution that owns it, and that execution is drained too when it differs from this one.
    /// </summary>
    public Value InvokeSourceCallableTransferredOwned(Value callable,ReadOnlySpan<Value> arguments,TelsarenClass[]? typeArguments=null,bool exactArguments=false)
    { bool transferred=false;try{Check();if(!exactArguments&&callable.AsHeapObject is NativeCallable native&&ReferenceEquals(native.Execution,this)&&!native.IsFinalized){if(native.Arity>=0&&arguments.Length!=native.Arity)throw Error($"Expected {native.Arity} arguments but got {arguments.Length}.",ErrorCategory.General);return InvokeNativeCallableOwned(native,arguments);}if(callable.IsClass&&!exactArguments){transferred=true;return ConstructSourceGenericTransferredOwned(callable.AsClass,[.. arguments]);}if(!callable.IsRef||callable.AsHeapObject is not CompiledCallable callableObject||!ReferenceEquals(callableObject.Execution,this)||callableObject.IsFinalized)throw Error(exactArguments?"Can only call functions and bound methods.":"Can only call functions and classes.",ErrorCategory.General); transferred=true;var method=callableObject.Method; return method.Kind==CompiledMethodKind.Instance&&callableObject.Receiver.IsNothing&&callableObject.CaptureCount==0&&!method.IsAsync&&!method.HasParamArray&&method.TypeParameters.Count==0&&method.LexicalTypeParameters.Count==0&&typeArguments is null&&arguments.Length==method.ParameterTypes.Count&&!_pluginNativeMethods.Contains(method.Identity)? InvokeSourceExactOwned(method,callableObject.Receiver,arguments,callableObject,null) : InvokeBody(method,callableObject.Receiver,arguments,callableObject,true,false,typeArguments,false,true,exactArguments,true,null,null); } finally{var owner=(callable.AsHeapObject as CompiledCallable)?.Execution??(callable.AsHeapObject as NativeCallable)?.Execution??this;owner.ReleaseValue(callable);if(!ReferenceEquals(owner,this))owner.Drain();if(!transferred)ReleaseArguments(arguments);Drain();}
    }
    public Value InvokeNativeTransferredOwned(string type,string name,NativeMemberKind kind,Value receiver,Value[] arguments,bool receiverTransferred=false)=>InvokeNativeTransferredOwned(type,name,kind,receiver,(ReadOnlySpan<Value>)arguments,receiverTransferred);
    /// <summary>
    /// The arguments are always released after the native call, even when it throws, while the
    /// receiver is released only when it was transferred.
    /// </summary>
    public Value InvokeNativeTransferredOwned(string type,string name,NativeMemberKind kind,Value receiver,ReadOnlySpan<Value> arguments,bool receiverTransferred=false) { try{return InvokeNativeOwned(type,name,kind,receiver,arguments);} finally{if(receiverTransferred)ReleaseValue(receiver);ReleaseArguments(arguments);Drain();} }
    /// <summary>
    /// A Nothing receiver raises a NothingReference error. A non-object receiver or a missing
    /// member raises "Undefined property". Both errors release transferred values first.
    /// </summary>
    public Value InvokeMemberTransferredOwned(Value receiver,string name,Value[] arguments,bool receiverTransferred=false,TelsarenClass[]? typeArguments=null){CompiledMethod method;try{Check();if(receiver.IsNothing)throw Error("Cannot invoke a method because the receiver is Nothing.",ErrorCategory.NothingReference);method=receiver.IsObject&&FindMember(receiver.AsObject.Class,name,CompiledMethodKind.Instance,arguments)is {} found?found:throw Error($"Undefined property '{TelsarenClass.UnmangleMethodName(name)}'.",ErrorCategory.General);}catch{if(receiverTransferred)ReleaseValue(receiver);ReleaseArguments(arguments);Drain();throw;} return InvokeBody(method,receiver,arguments,null,true,receiverTransferred,typeArguments,true,true,false,false,null,null);}
    public Value InvokeNativeVirtualTransferredOwned(string name,Value receiver,Value[] arguments,bool receiverTransferred=false)=>InvokeNativeVirtualTransferredOwned(name,receiver,(ReadOnlySpan<Value>)arguments,receiverTransferred);
    /// <summary>
    /// A borrowed receiver is copied so dynamic dispatch can consume it, while the arguments are
    /// always treated as transferred.
    /// </summary>
    public Value InvokeNativeVirtualTransferredOwned(string name,Value receiver,ReadOnlySpan<Value> arguments,bool receiverTransferred=false) { if(!receiverTransferred)receiver=CopyOwned(receiver);return InvokeDynamicTransferredOwned(name,receiver,arguments); }
    public void RegisterGlobalBinding(string identity,string runtimeName){Check();ArgumentException.ThrowIfNullOrWhiteSpace(identity);ArgumentException.ThrowIfNullOrWhiteSpace(runtimeName);_globalBindings.Add(identity,runtimeName);}
    /// <summary>
    /// An identity without a registered binding is used as its own global name.
    /// </summary>
    private string GlobalName(string identity)=>_globalBindings.GetValueOrDefault(identity,identity);
    /// <summary>
    /// Redefining an existing global behaves like SetGlobal. For a new global the owned copy is
    /// released if adding it or updating its slot fails.
    /// </summary>
    public void DefineGlobal(string identity,Value borrowed){Check();ObjectDisposedException.ThrowIf(_disposing,this);var name=GlobalName(identity);if(_globals.ContainsKey(name)){SetGlobal(identity,borrowed);return;}var owned=CopyOwned(borrowed);try{_globals.Add(name,owned);UpdateGlobalSlot(name,owned,true);}catch{ReleaseValue(owned);throw;}}
    /// <summary>
    /// Returns a new owned copy, so the stored value stays held by the globals table.
    /// </summary>
    public Value ReadGlobalOwned(string identity){Check();return _globals.TryGetValue(GlobalName(identity),out var value)?CopyOwned(value):throw Error("Global has not been initialised.",ErrorCategory.General);}
    /// <summary>
    /// The new copy is stored before the old value is released, so setting a global to its current
    /// value keeps it alive.
    /// </summary>
    public void SetGlobal(string identity,Value borrowed){Check();ObjectDisposedException.ThrowIf(_disposing,this);var name=GlobalName(identity);if(!_globals.TryGetValue(name,out var old))throw Error("Global has not been initialised.",ErrorCategory.General);StoreGlobalOwned(name,CopyOwned(borrowed));ReleaseValue(old);}
    /// <summary>
    /// The outer loop repeats because draining can run code that defines globals again. It ends
    /// only when the table is still empty after a Drain.
    /// </summary>
    public void ClearGlobals(){AssertOwner();while(true){while(_globals.Count!=0){var pair=_globals.First();RemoveGlobal(pair.Key,out _);ReleaseValue(pair.Value);}Drain();if(_globals.Count==0)break;}}
    internal void RemoveRoot(CompiledOwnedValue root)=>_roots.Remove(root);
    internal void CheckStateAccess()=>Check();
    internal bool IsFinalising=>_finalising>0;
    /// <summary>
    /// Roots a copy of a borrowed value; if creating or registering the root fails, the copy is
    /// released.
    /// </summary>
    public CompiledOwnedValue Own(Value borrowed){Check();ObjectDisposedException.ThrowIf(_disposing,this);var owned=CopyOwned(borrowed);try{var root=new CompiledOwnedValue(this,owned);_roots.Add(root);return root;}catch{ReleaseValue(owned);throw;}}
    /// <summary>
    /// Takes an already owned value and releases it on any failure, including a failed Check.
    /// </summary>
    public CompiledOwnedValue Adopt(Value owned){try{Check();ObjectDisposedException.ThrowIf(_disposing,this);var root=new CompiledOwnedValue(this,owned);_roots.Add(root);return root;}catch{ReleaseValue(owned);Drain();throw;}}
    /// <summary>
    /// Allows at most 65536 values. The state is tracked by ARC before any value is set, and if a
    /// Set fails the state's own reference is released and drained.
    /// </summary>
    public Value CreateStateOwned(ReadOnlySpan<Value> values){Check();if(values.Length>65536)throw new ArgumentOutOfRangeException(nameof(values));var state=new CompiledOwnedState(this,values.Length);_arc.Track(state);var stateValue=CopyOwned(Value.Ref(state));try{for(int i=0;i<values.Length;i++)state.Set(i,values[i]);return stateValue;}catch{ReleaseValue(stateValue);Drain();throw;}}
    /// <summary>
    /// Requires a class named "Task" to be registered, and returns an owned task value tracked by
    /// ARC.
    /// </summary>
    public Value CreateTaskOwned(){Check();var task=new CompiledTask(this,RequireClass("Task"));_arc.Track(task);return CopyOwned(Value.Task(task));}
    /// <summary>
    /// Returns the field value without retaining it, so the caller must not release it. A Nothing
    /// receiver or a missing field raises an error.
    /// </summary>
    public Value ReadFieldBorrowed(Value receiver,string name){Check();if(receiver.IsNothing)throw Error("Cannot read a property because the receiver is Nothing.",ErrorCategory.NothingReference);return receiver.IsObject&&receiver.AsObject.TryGetField(name,out var value)?value:throw Error($"Unknown field '{name}'.",ErrorCategory.General);}
    public IExecutionMemoryBlockBridge? BufferBridge{get;private set;}
    /// <summary>
    /// Replaces any earlier bridge; a null bridge throws.
    /// </summary>
    public void ConfigureBufferBridge(IExecutionMemoryBlockBridge bridge){Check();BufferBridge=bridge??throw new ArgumentNullException(nameof(bridge));}
    public ITelsarenExecution Execution=>this;
    /// <summary>
    /// Checks the raw name against classes and globals without applying global bindings.
    /// </summary>
    public bool IsGlobalDefined(string name){Check();return _classes.ContainsKey(name)||_globals.ContainsKey(name);}
    /// <summary>
    /// The class is registered first and then recorded by name as a plugin class.
    /// </summary>
    public void RegisterPluginClass(TelsarenClass type){Check();RegisterClass(type,true);_pluginClasses.Add(type.Name);}
    /// <summary>
    /// Constructors are registered under the member name "Constructor".
    /// </summary>
    public void RegisterNativeConstructorWithSignature(string type,string signature,int arity,ExecutionNativeFn body)=>RegisterPluginNative(type,"Constructor",signature,arity,CompiledMethodKind.Constructor,body);
    public void RegisterNativeMethodWithSignature(string type,string name,string signature,int arity,ExecutionNativeFn body)=>RegisterPluginNative(type,name,signature,arity,CompiledMethodKind.Instance,body);
    public void RegisterNativeSharedMethodWithSignature(string type,string name,string signature,int arity,ExecutionNativeFn body)=>RegisterPluginNative(type,name,signature,arity,CompiledMethodKind.Shared,body);
    /// <summary>
    /// Setters are registered with arity 1, for the single assigned value.
    /// </summary>
    public void RegisterNativeSharedPropertySetter(string type,string name,ExecutionNativeFn body)=>AddNative(type,name,1,NativeMemberKind.SharedPropertySetter,body);
}
