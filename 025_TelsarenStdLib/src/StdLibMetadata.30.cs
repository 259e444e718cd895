using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    // ── Concurrency ───────────────────────────────────────────────────────

    private static void RegisterTaskMembers(BuiltInTypeRegistry r)
    {
        // Static methods on Task
        r.RegisterMethod("Task", "Run", [Param("action", TypeSymbol.Object)],
            TypeSymbol.Task, isStatic: true,
            description: "Queues an action for the next VM scheduler turn on the owning VM thread and returns a Task.");

        r.RegisterMethod("Task", "Delay",
            [Param("duration", TypeSymbol.Duration)],
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes after the specified delay.");

        // The tasks parameter is typed Object, so the compiler places no constraint on the
        // argument's element type or collection shape. WhenAny below follows the same rule.
        r.RegisterMethod("Task", "WhenAll",
            [Param("tasks", TypeSymbol.Object)],
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes when all given tasks complete.");

        r.RegisterMethod("Task", "WhenAny",
            [Param("tasks", TypeSymbol.Object)],
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes when any given task completes.");

        r.RegisterMethod("Task", "Yield", [],
            TypeSymbol.Task, isStatic: true,
            description: "Yields control and returns a Task that resumes on the next VM scheduler turn.");

        // CompletedTask is a static method with no parameters rather than a property, so script
        // code calls it instead of reading it.
        r.RegisterMethod("Task", "CompletedTask", [],
            TypeSymbol.Task, isStatic: true,
            description: "Returns a pre-completed Task.");

        // FromResult is the only generic entry here. It uses a raw ParameterDescriptor because the
        // parameter's type is the type parameter T. DeclaredTypeName and declaredType keep the "T"
        // and "Task(Of T)" spellings for tooling, and genericParameters declares T so it can be
        // inferred from the argument.
        r.RegisterMethod(
            "Task", "FromResult",
            [new ParameterDescriptor { Name = "value", Type = TypeSymbol.TypeParameter("T"), DeclaredTypeName = "T" }],
            TypeSymbol.TaskOf(TypeSymbol.TypeParameter("T")),
            isStatic: true,
            description: "Returns a pre-completed Task(Of T), inferring T from the value's static type.",
            declaredType: "Task(Of T)",
            genericParameters: [TypeParam("T")]);

        // Both error here and token in FromCancellation are typed Object rather than Exception or
        // CancellationToken, so any value passes compile-time checking.
        r.RegisterMethod("Task", "FromException", [Param("error", TypeSymbol.Object)],
            TypeSymbol.Task, isStatic: true,
            description: "Returns a pre-faulted Task with the given error.");

        r.RegisterMethod("Task", "FromCancellation", [Param("token", TypeSymbol.Object)],
            TypeSymbol.Task, isStatic: true,
            description: "Returns a pre-cancelled Task.");

        // This is a second Delay entry under the same name. It differs from the first only by the
        // trailing token parameter, so the two must keep distinct parameter lists.
        r.RegisterMethod("Task", "Delay",
            [Param("duration", TypeSymbol.Duration), Param("token", TypeSymbol.Object)],
            TypeSymbol.Task, isStatic: true,
            description: "Returns a Task that completes after the specified delay, with cancellation support.");

        // This is a second Run entry, again distinguished from the one-argument form only by the
        // token parameter.
        r.RegisterMethod("Task", "Run",
            [Param("action", TypeSymbol.Object), Param("token", TypeSymbol.Object)],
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

        // Result is typed Object even though FromResult produces Task(Of T). Reading it through
        // this property therefore yields Object statically. It is explicitly an instance property
        // and read-only.
        r.RegisterProperty("Task", "Result", TypeSymbol.Object,
            isReadOnly: true, isShared: false,
            description: "The result value of the task. Only valid for Task(Of T) after completion.");
    }
    /// <summary>
    /// Registers CancellationTokenSource with two constructors, Cancel, and its token and state
    /// properties.
    /// </summary>
    private static void RegisterCancellationTokenSourceMembers(BuiltInTypeRegistry r)
    {
        // Constructors are registered as methods named "Constructor". This one and the Duration
        // overload below are told apart only by their parameters.
        r.RegisterMethod("CancellationTokenSource", "Constructor", [],
            TypeSymbol.CancellationTokenSource,
            description: "Creates a new CancellationTokenSource.");

        r.RegisterMethod("CancellationTokenSource", "Constructor",
            [Param("delay", TypeSymbol.Duration)],
            TypeSymbol.CancellationTokenSource,
            description: "Creates a CancellationTokenSource that cancels after the specified timeout.");

        r.RegisterMethod("CancellationTokenSource", "Cancel", [],
            TypeSymbol.Void,
            description: "Signals cancellation to all associated tokens.");

        r.RegisterProperty("CancellationTokenSource", "Token", TypeSymbol.CancellationToken,
            description: "The CancellationToken associated with this source.");

        r.RegisterProperty("CancellationTokenSource", "IsCancellationRequested", TypeSymbol.Boolean,
            description: "True if cancellation has been requested.");
    }

    private static void RegisterCancellationTokenMembers(BuiltInTypeRegistry r)
    {
        // None is shared and read-only, so it is read from the type itself rather than from an
        // instance.
        r.RegisterProperty("CancellationToken", "None", TypeSymbol.CancellationToken,
            isReadOnly: true, isShared: true,
            description: "A token that is never cancelled.");

        r.RegisterProperty("CancellationToken", "IsCancellationRequested", TypeSymbol.Boolean,
            description: "True if cancellation has been requested.");

        r.RegisterMethod("CancellationToken", "ThrowIfCancellationRequested", [],
            TypeSymbol.Void,
            description: "Throws TaskCancelledException if cancellation has been requested.");
    }

    /// <summary>
    /// Registers CriticalSection with blocking and non-blocking acquisition and a Leave that is
    /// paired per acquisition.
    /// </summary>
    private static void RegisterCriticalSectionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("CriticalSection", "Constructor", [],
            TypeSymbol.CriticalSection,
            description: "Creates a new CriticalSection.");

        r.RegisterMethod("CriticalSection", "Enter", [],
            TypeSymbol.Void,
            description: "Acquires the lock, blocking until available.");

        r.RegisterMethod("CriticalSection", "TryEnter", [],
            TypeSymbol.Boolean,
            description: "Attempts to acquire the lock without blocking. Returns True if acquired.");

        r.RegisterMethod("CriticalSection", "Leave", [],
            TypeSymbol.Void,
            description: "Releases one acquisition of the lock. Raises RuntimeException if the current execution context has no matching acquisition.");
    }

    private static void RegisterSemaphoreMembers(BuiltInTypeRegistry r)
    {
        // The initial count is a plain Integer with no range stated in this metadata.
        r.RegisterMethod("Semaphore", "Constructor",
            [Param("initialCount", TypeSymbol.Integer)],
            TypeSymbol.Semaphore,
            description: "Creates a new Semaphore with the given initial count.");

        r.RegisterMethod("Semaphore", "Wait", [],
            TypeSymbol.Void,
            description: "Waits to enter the semaphore, blocking until a slot is available.");

        r.RegisterMethod("Semaphore", "TryWait", [],
            TypeSymbol.Boolean,
            description: "Attempts to enter the semaphore without blocking. Returns True if entered.");

        r.RegisterMethod("Semaphore", "Release", [],
            TypeSymbol.Void,
            description: "Releases one slot in the semaphore.");

        r.RegisterProperty("Semaphore", "CurrentCount", TypeSymbol.Integer,
            description: "The number of remaining slots in the semaphore.");
    }

    private static void RegisterTaskStatusMembers(BuiltInTypeRegistry r)
    {
        // Each status value is a shared read-only property of type TaskStatus. Together they act
        // as the enumeration's members, and Task.Status returns one of them.
        r.RegisterProperty("TaskStatus", "Running", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task is running.");
        r.RegisterProperty("TaskStatus", "Completed", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task completed successfully.");
        r.RegisterProperty("TaskStatus", "Faulted", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task completed with an error.");
        r.RegisterProperty("TaskStatus", "Cancelled", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task was cancelled.");
    }

    private static void RegisterTaskCancelledExceptionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("TaskCancelledException", "Constructor", [],
            TypeSymbol.TaskCancelledException,
            description: "Creates a new TaskCancelledException.");

        r.RegisterMethod("TaskCancelledException", "Constructor",
            [Param("message", TypeSymbol.String)],
            TypeSymbol.TaskCancelledException,
            description: "Creates a new TaskCancelledException with the given message.");
    }

    private static void RegisterAggregateExceptionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("AggregateException", "Constructor",
            [Param("message", TypeSymbol.String)],
            TypeSymbol.AggregateException,
            description: "Creates a new AggregateException with the given message.");

        // InnerExceptions is an array of RuntimeException, so elements are exposed statically as
        // that type.
        r.RegisterProperty("AggregateException", "InnerExceptions",
            TypeSymbol.ArrayOf(TypeSymbol.RuntimeException),
            description: "The collection of inner exceptions.");
    }
}
