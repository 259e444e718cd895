using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>The kind of a runtime error; it picks the exception name a Catch block matches.</summary>
public enum ErrorCategory
{
    General,
    DivisionByZero,
    IndexOutOfRange,
    TypeMismatch,
    NothingReference,
    InvalidArgument,
    KeyNotFound,
    IO,
    Network,
    RegEx,
    Shell,
    Database,
    TaskCancelled,
    TaskFailure,
    Socket,
    Serial,
}

/// <summary>Marks an exception that stops or steers execution (such as Quit) rather than reporting an error.</summary>
public interface IExecutionControlSignal
{
}

/// <summary>Which body Execute runs after a programme's top level: only an application goes on to its entry point.</summary>
public enum VMExecutionEntryPoint
{
    Application,
    Script,
    ModuleInitializer,
    WorkerInitialisation,
}

/// <summary>Whether the emitter adds profiling instructions to the code it writes.</summary>
public enum CompilationInstrumentation
{
    None,
    Profile,
}

/// <summary>Whether a debugger evaluation may change programme state.</summary>
public enum DebuggerEvaluationPolicy
{
    AllowSideEffects,
    ReadOnly,
}

/// <summary>Why a debugger evaluation gave no value.</summary>
public enum DebuggerEvalFailureKind
{
    None,
    Error,
    Unavailable,
    Unsafe,
}

/// <summary>The state a hosted Web application is in after a pump.</summary>
public enum HostedWebExecutionState
{
    Ready,
    Waiting,
    Finished,
    Faulted,
    Halted,
    Stopped,
}

/// <summary>What a pump of a hosted Web application reports to its host.</summary>
public sealed record HostedWebExecutionResult(HostedWebExecutionState State, RuntimeError? Error = null);

/// <summary>Runs blocking work (such as a database call) away from the VM's thread.</summary>
public interface IBlockingOperationScheduler
{
    /// <summary>Queues the operation; false when it could not be queued.</summary>
    bool TrySchedule(Action operation);
}

/// <summary>Resolves an application's localised strings.</summary>
public interface ILocalisationProvider
{
    /// <summary>The text for the key in the locale, with its tokens filled; the key itself when none is found.</summary>
    string Localise(string key, string localeIdentifier, IReadOnlyDictionary<string, string>? values = null);
}

/// <summary>The logical Web session a hosted application runs in.</summary>
public interface IWebSessionContext
{
    string Identifier { get; }
    bool IsConnected { get; }
    bool IsAuthenticated { get; }
    string UserIdentifier { get; }
    string DisplayName { get; }
    IReadOnlyList<string> Roles { get; }
    string InitialQueryString { get; }
    IReadOnlyList<KeyValuePair<string, string>> InitialQueryValues { get; }

    /// <summary>Raised when the session signs in or out.</summary>
    event Action? IdentityChanged;

    void Authenticate(string userIdentifier, string displayName, IReadOnlyList<string> roles);
    void SignOut();
    bool HasRole(string role);
    void End();
}

/// <summary>Process-wide services a Web application host offers its sessions: messages between them.</summary>
public interface IWebApplicationServices
{
    bool Subscribe(string topic);
    void Unsubscribe(string topic);
    /// <summary>Sends the payload to every subscriber of the topic and returns how many received it.</summary>
    long Publish(string topic, string payload);
    bool ScheduleMessage(string topic, string payload, TimeSpan delay);
}

/// <summary>How a profiled run ended.</summary>
public enum ProfileCompletionKind
{
    Completed,
    Exception,
    Cancelled,
}

/// <summary>Receives the VM's profiling events.</summary>
public interface IProfileSink
{
    void MethodEntered(TelsarenFunction function, SourceLocation location, TelsarenFibre fibre, int frameDepth);
    void MethodExited(TelsarenFunction function, TelsarenFibre fibre);
    void CallStarted(string displayName, SourceLocation location, TelsarenFibre? fibre);
    void CallEnded(TelsarenFibre? fibre);
    void FibreSuspended(TelsarenFibre? fibre);
    void FibreResumed(TelsarenFibre fibre);
    void ExceptionHandlerEntered(TelsarenFunction function, TelsarenFibre fibre, int frameDepth);
}

/// <summary>
/// One profiling session: it collects the events of a run, from the VM or from a compiled
/// execution, and reports them as JSON.
/// </summary>
public interface IProfileSession : IProfileSink, IExecutionProfileSink
{
    string CompleteJson(ProfileCompletionKind completion);
}

/// <summary>A session that also takes reports collected elsewhere (such as a worker's).</summary>
public interface ICompositeProfileSession : IProfileSession
{
    void AddExternalReport(string reportJson, string scope);
}

/// <summary>Creates profiling sessions; a profiler assembly holds one, found by ProfileSessionLoader.</summary>
public interface IProfileSessionFactory
{
    IProfileSession Create();
}

/// <summary>The kind of type the debugger shows a class as.</summary>
public enum DebugTypeKind
{
    Class,
    Module,
    Enumeration,
    Interface,
}
