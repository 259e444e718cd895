/*
 * Drives RemoteDebugger through an in-memory message link while a VM runs a small loop on another
 * thread. The test thread sends configuration commands and waits for the debugger to accept them.
 * It then starts the run and answers each pause event with commands, until Continue lets the
 * programme finish. One case stops at a line breakpoint and evaluates watch expressions in the top
 * frame. The other pauses when a watchpoint's value matches its expected expression.
 */
using System.Collections.Concurrent;
using Telsaren.DebugProtocol;
using Telsaren.VM.Debugging;

namespace Telsaren.VM.Tests;

public sealed class DebuggerTests
{
    [Fact]
    public void DebuggerStopsAtABreakpointAndEvaluatesAWatchExpression()
    {
        var function = VmJobTests.ReadBack(VmJobTests.Compile("""
            Var total As Integer = 0
            For i As Integer = 1 To 4
              total = total + i
            Next
            Print(total)
            """));
        using var link = new MessageLink();
        using var debugger = new RemoteDebugger(link.Target);
        // Both the breakpoint list and an empty watchpoint list are sent before waiting for the
        // initial configuration.
        link.Send(new SetBreakpointsCommand { Breakpoints = [new BreakpointSpec { File = "main.tls", Line = 5 }] });
        link.Send(new SetWatchpointsCommand());
        Assert.True(debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(10)));

        // The run goes on a worker thread because the VM blocks while paused, and this thread must
        // stay free to send Continue.
        var run = Task.Run(() => VmJobTests.Run(function, debugger));
        var paused = link.Receive<PausedEvent>();
        // "missing" names no variable, so its result must come back with a non-success status
        // while "total" succeeds in the same request.
        link.Send(new EvaluateWatchExpressionsCommand
        {
            RequestId = 7,
            FrameIndex = 0,
            Watches = [new WatchExpressionSpec { Id = "w", Expression = "total" }, new WatchExpressionSpec { Id = "bad", Expression = "missing" }],
        });
        var values = link.Receive<WatchExpressionValuesEvent>();
        link.Send(new ContinueCommand());
        // Waiting with a timeout turns a debugger that never resumes into a TimeoutException
        // instead of a hung test.
        var (result, output, _) = run.Wait(TimeSpan.FromSeconds(30)) ? run.Result : throw new TimeoutException();

        Assert.Equal(5, paused.Line);
        Assert.Equal(PauseReason.Breakpoint, paused.Reason);
        Assert.Equal(7, values.RequestId);
        var total = Assert.Single(values.Results, r => r.Id == "w");
        Assert.Equal(WatchExpressionStatus.Success, total.Status);
        Assert.Equal("10", total.Variable!.Value);
        Assert.Equal("Integer", total.Variable.Type);
        Assert.NotEqual(WatchExpressionStatus.Success, Assert.Single(values.Results, r => r.Id == "bad").Status);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("10", output.Trim());
    }

    [Fact]
    public void WatchpointPausesWhenItsExpressionReachesTheExpectedValue()
    {
        var function = VmJobTests.ReadBack(VmJobTests.Compile("""
            Var total As Integer = 0
            For i As Integer = 1 To 4
              total = total + i
            Next
            Print(total)
            """));
        using var link = new MessageLink();
        using var debugger = new RemoteDebugger(link.Target);
        link.Send(new SetBreakpointsCommand());
        // total takes the values 0, 1, 3, 6 and 10, so the watchpoint pauses once, when the third
        // addition makes it 6.
        link.Send(new SetWatchpointsCommand
        {
            Watchpoints = [new WatchpointSpec { Id = "six", Name = "total is six", Expression = "total", ExpectedExpression = "6" }],
        });
        Assert.True(debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(10)));

        var run = Task.Run(() => VmJobTests.Run(function, debugger));
        var paused = link.Receive<PausedEvent>();
        link.Send(new ContinueCommand());
        var (result, output, _) = run.Wait(TimeSpan.FromSeconds(30)) ? run.Result : throw new TimeoutException();

        Assert.Equal(PauseReason.Watchpoint, paused.Reason);
        Assert.Equal("six", paused.WatchpointHit!.Id);
        Assert.Equal("6", paused.WatchpointHit.ActualValue);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("10", output.Trim());
    }

    /// <summary>Two in-memory queues standing for the debugger's connection to its controller.</summary>
    private sealed class MessageLink : IDisposable
    {
        /// <summary>
        /// Commands from the test to the debugger.
        /// </summary>
        private readonly BlockingCollection<DebugMessage> _toTarget = new();
        /// <summary>
        /// Events from the debugger back to the test.
        /// </summary>
        private readonly BlockingCollection<DebugMessage> _toController = new();

        public MessageLink() => Target = new Side(_toTarget, _toController);

        public IDebugMessageTransport Target { get; }

        public void Send(DebugMessage message) => _toTarget.Add(message);

        /// <summary>
        /// Messages of any other type are taken and dropped; each take waits up to 30 seconds, so
        /// only a silent link times out.
        /// </summary>
        public T Receive<T>() where T : DebugMessage
        {
            while (_toController.TryTake(out var message, TimeSpan.FromSeconds(30)))
                if (message is T wanted) return wanted;
            throw new TimeoutException($"No {typeof(T).Name} arrived.");
        }

        /// <summary>
        /// Completing the command queue lets the debugger's blocking read return null, and
        /// IsConnected turns false once the queue is drained.
        /// </summary>
        public void Dispose() => _toTarget.CompleteAdding();

        private sealed class Side(BlockingCollection<DebugMessage> incoming, BlockingCollection<DebugMessage> outgoing) : IDebugMessageTransport
        {
            public bool IsConnected => !incoming.IsCompleted;
            /// <summary>
            /// The infinite wait still ends when the queue is completed and empty, returning null.
            /// </summary>
            public DebugMessage? ReadMessage() => incoming.TryTake(out var message, Timeout.Infinite) ? message : null;
            public void WriteMessage(DebugMessage message) => outgoing.Add(message);
            /// <summary>
            /// Nothing to release here, since MessageLink owns both queues.
            /// </summary>
            public void Dispose() { }
        }
    }
}
