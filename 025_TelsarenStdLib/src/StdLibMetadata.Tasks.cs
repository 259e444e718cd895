/*
 * Registers the compile-time signatures of the async and concurrency built-ins with a
 * BuiltInTypeRegistry: Task factories and status properties, cancellation sources and tokens,
 * CriticalSection, Semaphore, and two exception types. Each Register method only calls
 * RegisterMethod or RegisterProperty on the registry it is given, passing the owner type name,
 * member name, parameter list, result TypeSymbol, a static flag where needed and a description
 * string. Constructors are registered as methods named "Constructor" whose result is the owning
 * type. Overloads come from registering the same name more than once with different parameter
 * lists.
 */
using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Metadata registration for all standard library types (math, constants, built-in functions).
/// </summary>
public static partial class StdLibMetadata
{
    #region Task / Async Method Registration

    /// <summary>
    /// Registers the static Task factories first, then the instance properties. The action, tasks,
    /// error and token parameters are all typed Object, so these descriptors give those arguments
    /// no narrower type.
    /// </summary>
    private static void RegisterTaskMembers(BuiltInTypeRegistry r)
    {
        // Static methods on class Task
        r.RegisterMethod("Task", "Run",
            new List<ParameterDescriptor> { Param("action", TypeSymbol.Object) },
            TypeSymbol.Task, isStatic: true,
            description: "Queues an action for the next VM scheduler turn on the owning VM thread and returns a Task.");

        // This is the one-argument Delay overload; the two-argument form with a token is
        // registered further down under the same name.
        r.RegisterMethod("Task", "Delay",
            new List<ParameterDescriptor> { Param("duration", TypeSymbol.Duration) },
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes after the specified delay.");

        // WhenAll and WhenAny each take one Object argument, so the descriptor does not say what
        // kind of collection of tasks it must be.
        r.RegisterMethod("Task", "WhenAll",
            new List<ParameterDescriptor> { Param("tasks", TypeSymbol.Object) },
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes when all given tasks complete.");

        r.RegisterMethod("Task", "WhenAny",
            new List<ParameterDescriptor> { Param("tasks", TypeSymbol.Object) },
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes when any given task completes.");

        r.RegisterMethod("Task", "Yield",
            new List<ParameterDescriptor>(),
            TypeSymbol.Task, isStatic: true,
            description: "Yields control and returns a Task that resumes on the next VM scheduler turn.");

        // CompletedTask is registered as a static method with an empty parameter list rather than
        // as a property, so it is described as a call.
        r.RegisterMethod("Task", "CompletedTask",
            new List<ParameterDescriptor>(),
            TypeSymbol.Task, isStatic: true,
            description: "Returns a pre-completed Task.");

        // FromResult is the only generic registration here. The parameter is built with an object
        // initializer instead of Param because it also needs DeclaredTypeName. Its type and the
        // TaskOf result both use TypeParameter("T", null), and genericTypeParameters declares the
        // same name "T". For example, a String argument would make T String and the result Task(Of
        // String).
        r.RegisterMethod("Task", "FromResult",
            new List<ParameterDescriptor>
            {
                new() { Name = "value", Type = TypeSymbol.TypeParameter("T", null), DeclaredTypeName = "T" }
            },
            TypeSymbol.TaskOf(TypeSymbol.TypeParameter("T", null)), isStatic: true,
            description: "Returns a pre-completed Task(Of T), inferring T from the value's static type.",
            typeSignature: "Task(Of T)",
            genericTypeParameters: new List<GenericTypeParameter> { TypeParam("T") });

        r.RegisterMethod("Task", "FromException",
            new List<ParameterDescriptor> { Param("error", TypeSymbol.Object) },
            TypeSymbol.Task, isStatic: true,
            description: "Returns a pre-faulted Task with the given error.");

        r.RegisterMethod("Task", "FromCancellation",
            new List<ParameterDescriptor> { Param("token", TypeSymbol.Object) },
            TypeSymbol.Task, isStatic: true,
            description: "Returns a pre-cancelled Task.");

        // Same name as the earlier Delay entry, but with a token added. The two entries differ
        // only in their parameter lists.
        r.RegisterMethod("Task", "Delay",
            new List<ParameterDescriptor>
            {
                Param("duration", TypeSymbol.Duration),
                Param("token", TypeSymbol.Object)
            },
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes after the specified delay, with cancellation support.");

        // Counterpart of the first Run entry, taking the same Object action plus an Object token.
        r.RegisterMethod("Task", "Run",
            new List<ParameterDescriptor> { Param("action", TypeSymbol.Object), Param("token", TypeSymbol.Object) },
            TypeSymbol.Task, isStatic: true,
            description: "Queues an action with cancellation support for the next VM scheduler turn on the owning VM thread and returns a Task.");

        // Instance properties
        r.RegisterProperty("Task", "IsCompleted", TypeSymbol.Boolean,
            description: "True if the task has completed (successfully, faulted, or cancelled).");

        r.RegisterProperty("Task", "IsCompletedSuccessfully", TypeSymbol.Boolean,
            description: "True if the task completed without error or cancellation.");

        r.RegisterProperty("Task", "IsCancelled", TypeSymbol.Boolean,
            description: "True if the task was cancelled.");

        r.RegisterProperty("Task", "IsFaulted", TypeSymbol.Boolean,
            description: "True if the task completed with an exception.");

        r.RegisterProperty("Task", "Exception", TypeSymbol.Exception,
            description: "The exception that caused the task to fault, or Nothing.");

        r.RegisterProperty("Task", "Status", TypeSymbol.TaskStatus,
            description: "The current status of the task.");

        // Result is typed Object, not T, so this descriptor does not carry the element type of a
        // Task(Of T).
        r.RegisterProperty("Task", "Result", TypeSymbol.Object,
            description: "The result value of the task. Only valid for Task(Of T) after completion.");
    }

    #endregion

    #region CancellationTokenSource / CancellationToken Registration

    /// <summary>
    /// Registers two constructors, a parameterless one and a timed one. The Token and
    /// IsCancellationRequested properties are registered as instance properties with no isStatic
    /// argument.
    /// </summary>
    private static void RegisterCancellationTokenSourceMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("CancellationTokenSource", "Constructor",
            new List<ParameterDescriptor>(),
            TypeSymbol.CancellationTokenSource,
            description: "Creates a new CancellationTokenSource.");

        // Only a Duration-typed timeout overload is registered; no overload taking an Integer or
        // other numeric delay appears here.
        r.RegisterMethod("CancellationTokenSource", "Constructor",
            new List<ParameterDescriptor> { Param("delay", TypeSymbol.Duration) },
            TypeSymbol.CancellationTokenSource,
            description: "Creates a CancellationTokenSource that cancels after the specified timeout.");

        r.RegisterMethod("CancellationTokenSource", "Cancel",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void,
            description: "Signals cancellation to all associated tokens.");

        r.RegisterProperty("CancellationTokenSource", "Token", TypeSymbol.CancellationToken,
            description: "The CancellationToken associated with this source.");

        r.RegisterProperty("CancellationTokenSource", "IsCancellationRequested", TypeSymbol.Boolean,
            description: "True if cancellation has been requested.");
    }

    private static void RegisterCancellationTokenMembers(BuiltInTypeRegistry r)
    {
        // None is the only property in this file passed isStatic: true; every other
        // RegisterProperty call leaves that argument out.
        r.RegisterProperty("CancellationToken", "None", TypeSymbol.CancellationToken, isStatic: true,
            description: "A token that is never cancelled.");

        r.RegisterProperty("CancellationToken", "IsCancellationRequested", TypeSymbol.Boolean,
            description: "True if cancellation has been requested.");

        // Takes no parameters and returns Void, so at the type level it can only be used as a
        // statement.
        r.RegisterMethod("CancellationToken", "ThrowIfCancellationRequested",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void,
            description: "Throws TaskCancelledException if cancellation has been requested.");
    }

    #endregion

    #region CriticalSection / Semaphore Registration

    /// <summary>
    /// Registers a parameterless constructor plus Enter, TryEnter and Leave, all with empty
    /// parameter lists. Enter and Leave return Void, and only TryEnter returns a value.
    /// </summary>
    private static void RegisterCriticalSectionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("CriticalSection", "Constructor",
            new List<ParameterDescriptor>(),
            TypeSymbol.CriticalSection,
            description: "Creates a new CriticalSection.");

        r.RegisterMethod("CriticalSection", "Enter",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void,
            description: "Acquires the lock, blocking until available.");

        // Returns Boolean, unlike Enter, so callers can test whether the lock was taken.
        r.RegisterMethod("CriticalSection", "TryEnter",
            new List<ParameterDescriptor>(),
            TypeSymbol.Boolean,
            description: "Attempts to acquire the lock without blocking. Returns True if acquired.");

        r.RegisterMethod("CriticalSection", "Leave",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void,
            description: "Releases one acquisition of the lock. Raises RuntimeException if the current execution context has no matching acquisition.");
    }

    /// <summary>
    /// The only constructor registered takes an Integer initialCount, so no parameterless Semaphore
    /// constructor exists in this registry, unlike CriticalSection. Wait, TryWait and Release take
    /// no arguments, so Release always frees a single slot.
    /// </summary>
    private static void RegisterSemaphoreMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Semaphore", "Constructor",
            new List<ParameterDescriptor> { Param("initialCount", TypeSymbol.Integer) },
            TypeSymbol.Semaphore,
            description: "Creates a new Semaphore with the given initial count.");

        r.RegisterMethod("Semaphore", "Wait",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void,
            description: "Waits to enter the semaphore, blocking until a slot is available.");

        // Mirrors CriticalSection.TryEnter: no parameters and a Boolean result.
        r.RegisterMethod("Semaphore", "TryWait",
            new List<ParameterDescriptor>(),
            TypeSymbol.Boolean,
            description: "Attempts to enter the semaphore without blocking. Returns True if entered.");

        r.RegisterMethod("Semaphore", "Release",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void,
            description: "Releases one slot in the semaphore.");

        // An Integer instance property; it has no setter argument or static flag.
        r.RegisterProperty("Semaphore", "CurrentCount", TypeSymbol.Integer,
            description: "The number of remaining slots in the semaphore.");
    }

    #endregion

    #region TaskCancelledException / AggregateException Registration

    /// <summary>
    /// Two constructor overloads, a parameterless one and one taking a String message.
    /// </summary>
    private static void RegisterTaskCancelledExceptionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("TaskCancelledException", "Constructor",
            new List<ParameterDescriptor>(),
            TypeSymbol.TaskCancelledException,
            description: "Creates a new TaskCancelledException.");

        r.RegisterMethod("TaskCancelledException", "Constructor",
            new List<ParameterDescriptor> { Param("message", TypeSymbol.String) },
            TypeSymbol.TaskCancelledException,
            description: "Creates a new TaskCancelledException with the given message.");
    }

    /// <summary>
    /// AggregateException gets only the message constructor, so no overload here accepts the inner
    /// exceptions. They are exposed only through the InnerExceptions property.
    /// </summary>
    private static void RegisterAggregateExceptionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("AggregateException", "Constructor",
            new List<ParameterDescriptor> { Param("message", TypeSymbol.String) },
            TypeSymbol.AggregateException,
            description: "Creates a new AggregateException with the given message.");

        // The property type is built with ArrayOf over RuntimeException, so the descriptor gives
        // it an array type.
        r.RegisterProperty("AggregateException", "InnerExceptions",
            TypeSymbol.ArrayOf(TypeSymbol.RuntimeException),
            description: "The collection of inner exceptions.");
    }

    #endregion
}
