/*
 * Lists the instruction codes as a byte-backed enum, so each code fits in one byte and the enum
 * can hold at most 256 members. Values are implicit and follow declaration order from Const at 0;
 * inserting or reordering members changes the number of every later code, so anything that stores
 * or compares raw byte values must stay in step. The groups run through constants and stack
 * handling, variables and upvalues, properties and field slots, arithmetic and comparison, jumps,
 * calls, classes, collections, exceptions, events and async.
 */
namespace Telsaren.Compiler;

public enum OpCode : byte
{
    Const, Nothing, True, False,
    Pop, Dup,
    
    GetLocal, SetLocal,
    GetGlobal, SetGlobal, DefineGlobal,
    GetUpvalue, SetUpvalue, CloseUpvalue,
    
    GetProperty, SetProperty,
    GetFieldSlot, SetFieldSlot,

    Add, Subtract, Multiply, Divide, IntDivide, Modulo, Power,
    Negate,
    Equal, NotEqual, Less, Greater, LessEqual, GreaterEqual, Not, And, Or,
    
    Jump, JumpIfFalse, JumpIfTrue, Loop,
    
    Call, CallGeneric, Invoke, InvokeGeneric,
    SuperInvoke, SuperInvokeGeneric,
    Return,
    Closure,
    
    Class, Inherit, Method, GetSuper,
    DeclareField,
    
    AbstractMethod,
    IsA, Cast,
    GetGenericType,
    
    Array, Dictionary,
    IndexGet, IndexSet,
    IndexGetArray, IndexSetArray, IndexGetDictionary, IndexSetDictionary,
    IndexGetN, IndexSetN,
    Count,
    
    Throw,
    Try,
    EndTry,
    
    SharedMethod,
    DeclareSharedField,
    
    Implement,
    GetArgCount,
    Import,
    RegisterExtension,
    
    MakeRef, Deref, SetRef,
    DeclareEvent, AddHandler, RemoveHandler,
    Self,
    PushEventContext, PopEventContext,
    Breakpoint,

    Await, AsyncReturn,

    /// <summary>
    /// Members from here onward follow AsyncReturn, so appending new codes at the end leaves every
    /// earlier value unchanged.
    /// </summary>
    GetLocalConst,
    GetLocalConstLess,
    GetLocalConstSubtract,
    GetLocalConstPower,
    GetLocal0,
    GetLocal1,
    GetLocal2,
    GetLocal3,
    GetLocal0Const,
    GetLocal1Const,
    GetLocal0ConstLess,
    GetLocal1ConstLess,
    GetLocal0ConstSubtract,
    GetLocal1ConstSubtract,
    GetLocal0ConstPower,
    GetLocal1ConstPower,
    GetLocal0GetProperty,
    GetLocalLocalAdd,
    GetLocalLocalSubtract,
    GetLocalLocalMultiply,
    GetLocalLocalMultiplyAdd,
    GetLocalLocalMultiplySubtract,
    GetGlobalGetLocalIndexGetArray,
    GetGlobalGetLocal0IndexGetArray,
    GetGlobalGetLocal1IndexGetArray,
    GetGlobalGetLocal2IndexGetArray,
    GetGlobalGetLocal3IndexGetArray,
    UpdateGlobalArrayLocalMultiplyAdd,
    UpdateGlobalArrayLocalMultiplySubtract,
    UpdateGlobalArrayShortLocalIndexedMultiplyAdd,
    ForIntCheckUp,
    ForIntIncrementUp,
    ForIntCheckDown,
    ForIntDecrementDown,
    FieldTypeMeta,
    PropertyMeta,
    CallExact,
    InvokeExact,
    SuperInvokeExact,
    NewExact,
    BindEventHandler,
    DupRange,
    ProfileMethodEnter,
    ProfileMethodExit,
    ProfileCallStart,
    ProfileCallEnd,
    ProfileAwaitSuspend,
    ProfileAwaitResume,
    ProfileExceptionHandler,
    DupAt,
    CollapseBelowTop,
    AssertType,
    ArrayFill,
    ArrayDefault,
    WidenIntegral,
    ForFixedCheckUp,
    ForFixedCheckDown,
    ForFixedAdvanceUp,
    ForFixedAdvanceDown,
}
