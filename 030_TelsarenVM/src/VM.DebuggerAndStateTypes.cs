/*
 * Declares the two debugger callback contracts and the nested state types the VM keeps around
 * execution. IDebugger receives callbacks that hand over the VM itself, while IExecutionDebugger
 * receives an IDebugExecution, which VM implements. Both interfaces give default bodies to some
 * members, so implementers can skip those. Inside VM, two readonly snapshot structs bundle the
 * stack, frame and handler arrays, upvalue, fibre, self value, event frame pointer, web-page scope
 * and running flag; the preserved one also carries the last error and its call stack. Their
 * equality compares arrays and WebPageOpeningScope by reference, so two snapshots match only when
 * they hold the same array and scope instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using static System.Math;
using Telsaren.Compiler;

[assembly: InternalsVisibleTo("Telsaren")]
[assembly: InternalsVisibleTo("Telsaren.Tests")]
[assembly: InternalsVisibleTo("Telsaren.CompiledRuntime")]
[assembly: InternalsVisibleTo("Telsaren.StdLib")]

namespace Telsaren.VM;

/// <summary>Hook for the DAP debugger. Receives per-instruction callbacks.</summary>
public interface IDebugger
{
    /// <summary>
    /// Receives the VM, the instruction index and its source location, and answers with a
    /// DebugAction.
    /// </summary>
    DebugAction OnInstruction(VM vm, int ip, SourceLocation location);
    /// <summary>
    /// Receives the VM and the exception object but returns void, so unlike OnInstruction it cannot
    /// answer with an action.
    /// </summary>
    void OnException(VM vm, Exception exception);
    /// <summary>
    /// Breakpoint hits get the same VM, index and location as OnInstruction, but the callback
    /// returns void.
    /// </summary>
    void OnBreakpoint(VM vm, int ip, SourceLocation location);
    void OnOutput(string text);
    /// <summary>
    /// The default body forwards error text to OnOutput, so an implementer that overrides only
    /// OnOutput gets both streams mixed together; override this member to keep them apart.
    /// </summary>
    void OnErrorOutput(string text) => OnOutput(text);
    /// <summary>
    /// The default body answers DebugAction.Continue without looking at the VM or location, so
    /// implementers that ignore idle points need not write it.
    /// </summary>
    DebugAction OnIdle(VM vm, SourceLocation location) => DebugAction.Continue;
}

public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>
    /// Mutable value type: reading one out of an array yields an independent copy, so changes stick
    /// only when made through the array element or a ref.
    /// </summary>
    internal struct ExceptionHandler
    {
        public int CatchIP;
        public int FinallyIP;
        /// <summary>
        /// In a fresh array slot or a default instance every field is zero, so an unset handler
        /// holds index 0 rather than failing.
        /// </summary>
        public int FramePointer;
        public int StackPointer;
        public int FrameIndex;
        public int EventContextDepth;
    }

    /// <summary>
    /// Wraps a list of native finalizer callbacks, each taking the VM and a TelsarenInstance, so
    /// the list can be stored and passed around as one object.
    /// </summary>
    private sealed class NativeFinalizerList
    {
        /// <summary>
        /// Created once with the object and exposed without a setter, so callers add to or remove
        /// from this same list instance rather than replacing it.
        /// </summary>
        public List<Action<VM, TelsarenInstance>> Finalizers { get; } = new();
    }

    /// <summary>
    /// Immutable snapshot of execution state that also keeps the last runtime error and its call
    /// stack. Copies of the struct share the arrays and objects inside rather than duplicating
    /// them, so changing Stack's elements through any copy is seen by all.
    /// </summary>
    private readonly struct PreservedExecutionState : IEquatable<PreservedExecutionState>
    {
        /// <summary>
        /// DebuggerBrowsable Never hides the backing fields from the debugger's view; the public
        /// properties expose the same values, so each value shows only once.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly Value[] stack;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly CallFrame[] frames;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly ExceptionHandler[] handlers;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly TelsarenUpvalue openUpvalues;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly TelsarenFibre currentFibre;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly Value currentSelf;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly int eventSelfFp;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly WebPageOpeningScope webPageOpening;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly RuntimeError lastError;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly IReadOnlyList<DebugFrame> lastErrorCallStack;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly bool isRunning;

        /// <summary>
        /// Parameter names are capitalised to match the properties; each argument is stored as
        /// given, and null arrays or objects are accepted without checks.
        /// </summary>
        public PreservedExecutionState(
            Value[] Stack,
            CallFrame[] Frames,
            ExceptionHandler[] Handlers,
            TelsarenUpvalue OpenUpvalues,
            TelsarenFibre CurrentFibre,
            Value CurrentSelf,
            int EventSelfFp,
            WebPageOpeningScope WebPageOpening,
            RuntimeError LastError,
            IReadOnlyList<DebugFrame> LastErrorCallStack,
            bool IsRunning)
        {
            stack = Stack;
            frames = Frames;
            handlers = Handlers;
            openUpvalues = OpenUpvalues;
            currentFibre = CurrentFibre;
            currentSelf = CurrentSelf;
            eventSelfFp = EventSelfFp;
            webPageOpening = WebPageOpening;
            lastError = LastError;
            lastErrorCallStack = LastErrorCallStack;
            isRunning = IsRunning;
        }

        /// <summary>
        /// Init accessors let a with expression build a modified copy; for example, state with {
        /// IsRunning = false } keeps the same arrays and changes only the flag.
        /// </summary>
        public Value[] Stack { get => stack; init => stack = value; }
        public CallFrame[] Frames { get => frames; init => frames = value; }
        public ExceptionHandler[] Handlers { get => handlers; init => handlers = value; }
        public TelsarenUpvalue OpenUpvalues { get => openUpvalues; init => openUpvalues = value; }
        public TelsarenFibre CurrentFibre { get => currentFibre; init => currentFibre = value; }
        public Value CurrentSelf { get => currentSelf; init => currentSelf = value; }
        public int EventSelfFp { get => eventSelfFp; init => eventSelfFp = value; }
        public WebPageOpeningScope WebPageOpening { get => webPageOpening; init => webPageOpening = value; }
        public RuntimeError LastError { get => lastError; init => lastError = value; }
        public IReadOnlyList<DebugFrame> LastErrorCallStack { get => lastErrorCallStack; init => lastErrorCallStack = value; }
        public bool IsRunning { get => isRunning; init => isRunning = value; }

        /// <summary>
        /// Produces text such as "PreservedExecutionState { Stack = &lt;array type name&gt;, ...,
        /// IsRunning = False }", because arrays print their type name, not their elements.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(nameof(PreservedExecutionState));
            builder.Append(" { ");
            // PrintMembers always returns true, so a space always comes before the closing brace.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Stack = ");
            // The object cast selects Append(object), which calls the array's ToString and so
            // appends its type name; a null reference appends nothing.
            builder.Append((object)Stack);
            builder.Append(", Frames = ");
            builder.Append((object)Frames);
            builder.Append(", Handlers = ");
            builder.Append((object)Handlers);
            builder.Append(", OpenUpvalues = ");
            builder.Append((object)OpenUpvalues);
            builder.Append(", CurrentFibre = ");
            builder.Append((object)CurrentFibre);
            builder.Append(", CurrentSelf = ");
            // CurrentSelf, EventSelfFp and IsRunning call ToString directly instead of going
            // through the object overload; a bool prints as True or False.
            builder.Append(CurrentSelf.ToString());
            builder.Append(", EventSelfFp = ");
            builder.Append(EventSelfFp.ToString());
            builder.Append(", WebPageOpening = ");
            builder.Append((object)WebPageOpening);
            builder.Append(", LastError = ");
            // LastError and LastErrorCallStack are the two members InterruptedExecutionState
            // lacks; both print through Append(object), like the arrays.
            builder.Append((object)LastError);
            builder.Append(", LastErrorCallStack = ");
            builder.Append((object)LastErrorCallStack);
            builder.Append(", IsRunning = ");
            builder.Append(IsRunning.ToString());
            return true;
        }

        /// <summary>
        /// Inequality negates ==, which defers to Equals(PreservedExecutionState), so all three
        /// always agree.
        /// </summary>
        public static bool operator !=(PreservedExecutionState left, PreservedExecutionState right) => !(left == right);
        public static bool operator ==(PreservedExecutionState left, PreservedExecutionState right) => left.Equals(right);

        /// <summary>
        /// Starts from the stack's hash, then for each later member in declaration order multiplies
        /// the running total by the same fixed constant and adds that member's hash. A null member
        /// adds 0, and arrays add a reference-based hash, so equal contents held in different
        /// arrays usually hash differently.
        /// </summary>
        public override int GetHashCode() => (((((((((EqualityComparer<Value[]>.Default.GetHashCode(stack) * -1521134295 + EqualityComparer<CallFrame[]>.Default.GetHashCode(frames)) * -1521134295 + EqualityComparer<ExceptionHandler[]>.Default.GetHashCode(handlers)) * -1521134295 + EqualityComparer<TelsarenUpvalue>.Default.GetHashCode(openUpvalues)) * -1521134295 + EqualityComparer<TelsarenFibre>.Default.GetHashCode(currentFibre)) * -1521134295 + EqualityComparer<Value>.Default.GetHashCode(currentSelf)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(eventSelfFp)) * -1521134295 + EqualityComparer<WebPageOpeningScope>.Default.GetHashCode(webPageOpening)) * -1521134295 + EqualityComparer<RuntimeError>.Default.GetHashCode(lastError)) * -1521134295 + EqualityComparer<IReadOnlyList<DebugFrame>>.Default.GetHashCode(lastErrorCallStack)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isRunning);

        /// <summary>
        /// Returns true only when obj is a boxed PreservedExecutionState whose members all match;
        /// null or any other type gives false.
        /// </summary>
        public override bool Equals(object? obj) => obj is PreservedExecutionState state && Equals(state);

        /// <summary>
        /// Compares members in declaration order and stops at the first mismatch. The arrays and
        /// webPageOpening are compared by reference, so snapshots taken into separate arrays are
        /// unequal even when every element matches.
        /// </summary>
        public bool Equals(PreservedExecutionState other) => EqualityComparer<Value[]>.Default.Equals(stack, other.stack) && EqualityComparer<CallFrame[]>.Default.Equals(frames, other.frames) && EqualityComparer<ExceptionHandler[]>.Default.Equals(handlers, other.handlers) && EqualityComparer<TelsarenUpvalue>.Default.Equals(openUpvalues, other.openUpvalues) && EqualityComparer<TelsarenFibre>.Default.Equals(currentFibre, other.currentFibre) && EqualityComparer<Value>.Default.Equals(currentSelf, other.currentSelf) && EqualityComparer<int>.Default.Equals(eventSelfFp, other.eventSelfFp) && EqualityComparer<WebPageOpeningScope>.Default.Equals(webPageOpening, other.webPageOpening) && EqualityComparer<RuntimeError>.Default.Equals(lastError, other.lastError) && EqualityComparer<IReadOnlyList<DebugFrame>>.Default.Equals(lastErrorCallStack, other.lastErrorCallStack) && EqualityComparer<bool>.Default.Equals(isRunning, other.isRunning);

        /// <summary>
        /// Enables positional deconstruction, e.g. var (stack, frames, handlers, up, fibre, self,
        /// fp, page, err, errStack, running) = state, with outputs in the constructor's order.
        /// </summary>
        public void Deconstruct(out Value[] Stack, out CallFrame[] Frames, out ExceptionHandler[] Handlers, out TelsarenUpvalue OpenUpvalues, out TelsarenFibre CurrentFibre, out Value CurrentSelf, out int EventSelfFp, out WebPageOpeningScope WebPageOpening, out RuntimeError LastError, out IReadOnlyList<DebugFrame> LastErrorCallStack, out bool IsRunning)
        {
            Stack = this.Stack;
            Frames = this.Frames;
            Handlers = this.Handlers;
            OpenUpvalues = this.OpenUpvalues;
            CurrentFibre = this.CurrentFibre;
            CurrentSelf = this.CurrentSelf;
            EventSelfFp = this.EventSelfFp;
            WebPageOpening = this.WebPageOpening;
            LastError = this.LastError;
            LastErrorCallStack = this.LastErrorCallStack;
            IsRunning = this.IsRunning;
        }
    }

    /// <summary>
    /// The same snapshot as PreservedExecutionState without LastError and LastErrorCallStack, using
    /// the same sharing, equality, hashing and text rules over its nine members.
    /// </summary>
    private readonly struct InterruptedExecutionState : IEquatable<InterruptedExecutionState>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly Value[] stack;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly CallFrame[] frames;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly ExceptionHandler[] handlers;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly TelsarenUpvalue openUpvalues;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly TelsarenFibre currentFibre;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly Value currentSelf;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly int eventSelfFp;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly WebPageOpeningScope webPageOpening;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly bool isRunning;

        /// <summary>
        /// Stores each argument as given, without validation, as the preserved snapshot does.
        /// </summary>
        public InterruptedExecutionState(
            Value[] Stack,
            CallFrame[] Frames,
            ExceptionHandler[] Handlers,
            TelsarenUpvalue OpenUpvalues,
            TelsarenFibre CurrentFibre,
            Value CurrentSelf,
            int EventSelfFp,
            WebPageOpeningScope WebPageOpening,
            bool IsRunning)
        {
            stack = Stack;
            frames = Frames;
            handlers = Handlers;
            openUpvalues = OpenUpvalues;
            currentFibre = CurrentFibre;
            currentSelf = CurrentSelf;
            eventSelfFp = EventSelfFp;
            webPageOpening = WebPageOpening;
            isRunning = IsRunning;
        }

        public Value[] Stack { get => stack; init => stack = value; }
        public CallFrame[] Frames { get => frames; init => frames = value; }
        public ExceptionHandler[] Handlers { get => handlers; init => handlers = value; }
        public TelsarenUpvalue OpenUpvalues { get => openUpvalues; init => openUpvalues = value; }
        public TelsarenFibre CurrentFibre { get => currentFibre; init => currentFibre = value; }
        public Value CurrentSelf { get => currentSelf; init => currentSelf = value; }
        public int EventSelfFp { get => eventSelfFp; init => eventSelfFp = value; }
        public WebPageOpeningScope WebPageOpening { get => webPageOpening; init => webPageOpening = value; }
        public bool IsRunning { get => isRunning; init => isRunning = value; }

        /// <summary>
        /// Text has the same shape, e.g. "InterruptedExecutionState { Stack = &lt;array type
        /// name&gt;, ..., IsRunning = True }", with a space always before the closing brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(nameof(InterruptedExecutionState));
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Stack = ");
            builder.Append((object)Stack);
            builder.Append(", Frames = ");
            builder.Append((object)Frames);
            builder.Append(", Handlers = ");
            builder.Append((object)Handlers);
            builder.Append(", OpenUpvalues = ");
            builder.Append((object)OpenUpvalues);
            builder.Append(", CurrentFibre = ");
            builder.Append((object)CurrentFibre);
            builder.Append(", CurrentSelf = ");
            builder.Append(CurrentSelf.ToString());
            builder.Append(", EventSelfFp = ");
            builder.Append(EventSelfFp.ToString());
            builder.Append(", WebPageOpening = ");
            builder.Append((object)WebPageOpening);
            builder.Append(", IsRunning = ");
            builder.Append(IsRunning.ToString());
            return true;
        }

        public static bool operator !=(InterruptedExecutionState left, InterruptedExecutionState right) => !(left == right);
        public static bool operator ==(InterruptedExecutionState left, InterruptedExecutionState right) => left.Equals(right);

        /// <summary>
        /// Uses the same multiply-and-add fold as the preserved snapshot but over nine members, so
        /// the last step adds isRunning's hash.
        /// </summary>
        public override int GetHashCode() => (((((((EqualityComparer<Value[]>.Default.GetHashCode(stack) * -1521134295 + EqualityComparer<CallFrame[]>.Default.GetHashCode(frames)) * -1521134295 + EqualityComparer<ExceptionHandler[]>.Default.GetHashCode(handlers)) * -1521134295 + EqualityComparer<TelsarenUpvalue>.Default.GetHashCode(openUpvalues)) * -1521134295 + EqualityComparer<TelsarenFibre>.Default.GetHashCode(currentFibre)) * -1521134295 + EqualityComparer<Value>.Default.GetHashCode(currentSelf)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(eventSelfFp)) * -1521134295 + EqualityComparer<WebPageOpeningScope>.Default.GetHashCode(webPageOpening)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isRunning);

        public override bool Equals(object? obj) => obj is InterruptedExecutionState state && Equals(state);

        /// <summary>
        /// As in the preserved snapshot, arrays and the web-page scope are compared by reference,
        /// and comparison stops at the first mismatch.
        /// </summary>
        public bool Equals(InterruptedExecutionState other) => EqualityComparer<Value[]>.Default.Equals(stack, other.stack) && EqualityComparer<CallFrame[]>.Default.Equals(frames, other.frames) && EqualityComparer<ExceptionHandler[]>.Default.Equals(handlers, other.handlers) && EqualityComparer<TelsarenUpvalue>.Default.Equals(openUpvalues, other.openUpvalues) && EqualityComparer<TelsarenFibre>.Default.Equals(currentFibre, other.currentFibre) && EqualityComparer<Value>.Default.Equals(currentSelf, other.currentSelf) && EqualityComparer<int>.Default.Equals(eventSelfFp, other.eventSelfFp) && EqualityComparer<WebPageOpeningScope>.Default.Equals(webPageOpening, other.webPageOpening) && EqualityComparer<bool>.Default.Equals(isRunning, other.isRunning);

        /// <summary>
        /// Nine outputs in constructor order, for deconstruction and positional patterns.
        /// </summary>
        public void Deconstruct(out Value[] Stack, out CallFrame[] Frames, out ExceptionHandler[] Handlers, out TelsarenUpvalue OpenUpvalues, out TelsarenFibre CurrentFibre, out Value CurrentSelf, out int EventSelfFp, out WebPageOpeningScope WebPageOpening, out bool IsRunning)
        {
            Stack = this.Stack;
            Frames = this.Frames;
            Handlers = this.Handlers;
            OpenUpvalues = this.OpenUpvalues;
            CurrentFibre = this.CurrentFibre;
            CurrentSelf = this.CurrentSelf;
            EventSelfFp = this.EventSelfFp;
            WebPageOpening = this.WebPageOpening;
            IsRunning = this.IsRunning;
        }
    }

    /// <summary>
    /// Positional record: equality and hashing compare ClassName and Initial by value, so two
    /// activations for the same class and flag count as equal.
    /// </summary>
    private sealed record PendingWebPageActivation(string ClassName, bool Initial);

    /// <summary>
    /// Reference type holding one mutable flag, so every snapshot that holds the same instance sees
    /// a change to Active; snapshot equality treats two scopes as equal only when they are the same
    /// object.
    /// </summary>
    internal sealed class WebPageOpeningScope
    {
        /// <summary>
        /// Each new instance starts with Active set to true; clearing it is visible through every
        /// reference to that scope.
        /// </summary>
        internal bool Active = true;
    }
}

/// <summary>
/// Advanced-protocol execution hook. Instructions still run on the VM thread; this hook is the
/// sequence-point boundary where a worker service may inspect state without concurrent mutation.
/// </summary>
public interface IExecutionDebugger
{
    /// <summary>
    /// Receives the IDebugExecution view instead of the VM; sequenceChanged defaults to false, so
    /// callers that leave it out report no change.
    /// </summary>
    DebugAction OnSequencePoint(IDebugExecution execution, SourceLocation location, bool sequenceChanged = false);
    /// <summary>
    /// Unlike IDebugger.OnIdle, this member has no default body, so every implementer must supply
    /// it.
    /// </summary>
    DebugAction OnIdle(IDebugExecution execution, SourceLocation location);
    /// <summary>
    /// The exception and breakpoint callbacks here return void and, unlike IDebugger's versions,
    /// receive no instruction index.
    /// </summary>
    void OnException(IDebugExecution execution, Exception exception);
    void OnBreakpoint(IDebugExecution execution, SourceLocation location);
    /// <summary>
    /// By default no stop is ever requested and RequestStop does nothing, so an implementer that
    /// wants stop requests must override both.
    /// </summary>
    bool IsStopRequested => false;
    void RequestStop() { }
    /// <summary>
    /// The default answers Continue, so implementers can ignore call returns.
    /// </summary>
    DebugAction OnCallReturned(IDebugExecution execution, SourceLocation location) => DebugAction.Continue;
}
