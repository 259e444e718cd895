namespace Telsaren.VM;

public class TelsarenFibre : TelsarenObject
{
    public Value[] Stack;         // value stack
    public CallFrame[] Frames;    // call frame stack
    public int SP;                // stack pointer
    public int FP;                // current frame pointer
    public FibreState State;
    public Value Result;          // return value
    public RuntimeError? Error;   // error that terminated execution
    public TelsarenFibre? ParentFibre; // creator fibre — receives iteration yields directly
    public TelsarenTask? Task;        // non-null iff created by Task.Run
    public TelsarenUpvalue? OpenUpvalues; // open upvalues list
    /// <summary>
    /// Only the first HandlerCount entries are live. Later slots are leftover data.
    /// </summary>
    internal VM.ExceptionHandler[] Handlers;
    internal int HandlerCount;

    /// <summary>
    /// Non-null while this fibre is inside BrowserWebPage.Open from the UI thread. Ordinary task
    /// fibres leave this null; Open republishes a bounded UI child only while this scope is active.
    /// </summary>
    internal VM.WebPageOpeningScope? WebPageOpening;

    /// <summary>
    /// The public constructor always allocates full-size stacks.
    /// </summary>
    public TelsarenFibre() : this(allocateSnapshot: true) { }


    public Value CurrentSelf = Value.NothingValue;

    internal Value OwnedEventSelf = Value.NothingValue;
    internal Value OwnedResumeException = Value.NothingValue;

    // Event execution owns its self-only overlay here; it must never be installed as a
    // fibre snapshot Self. EventSelfFp remains the cheap non-current-frame discriminator.
    public int EventSelfFp = -1;

    internal TelsarenFibre(bool allocateSnapshot)
    {
        // Full fibres get fixed sizes of 65536 values, 1024 frames and 256 handlers. Snapshots
        // share empty arrays, so creating one allocates no stack storage.
        Stack          = allocateSnapshot ? new Value[65536] : Array.Empty<Value>(); // snapshots are transient
        Frames         = allocateSnapshot ? new CallFrame[1024] : Array.Empty<CallFrame>();
        Handlers       = allocateSnapshot ? new VM.ExceptionHandler[256] : Array.Empty<VM.ExceptionHandler>();
        // Every fibre starts Suspended, whether or not it has stacks.
        State          = FibreState.Suspended;
    }

    public override TelsarenClass? Class => null;
}
