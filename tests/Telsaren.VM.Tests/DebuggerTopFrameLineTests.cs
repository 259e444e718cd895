/*
 * Runs a programme with a Square function under a recording debugger to check one rule. At every
 * instruction the VM reports with a source line, the call stack's top frame must show that same
 * line. The recorder continues at every step, so the programme runs to its end.
 */
using Telsaren.Compiler;

namespace Telsaren.VM.Tests;

public sealed class DebuggerTopFrameLineTests
{
    [Fact]
    public void WhileTheDebuggerStopsAtALineTheTopFramesLineIsThatLine()
    {
        var function = VmJobTests.ReadBack(VmJobTests.Compile("""
            Function Square(n As Integer) As Integer
              Var result As Integer = n * n
              Return result
            End Function
            Var total As Integer = Square(3)
            Print(total + 1)
            """));
        var debugger = new LineRecorder();

        VmJobTests.Run(function, debugger);

        Assert.Contains((3, 3), debugger.Lines);
        Assert.All(debugger.Lines, line => Assert.Equal(line.Paused, line.TopFrame));
    }

    /// <summary>At each instruction, the line the VM stops at and the line its call stack shows for the top frame.</summary>
    private sealed class LineRecorder : IDebugger
    {
        public List<(int Paused, int TopFrame)> Lines { get; } = [];

        public DebugAction OnInstruction(VM vm, int ip, SourceLocation location)
        {
            // Instructions without a positive line are skipped; index 0 of the call stack is read
            // as the top frame.
            if (location.Line > 0) Lines.Add((location.Line, vm.GetCallStack()[0].Location.Line));
            return DebugAction.Continue;
        }

        public void OnException(VM vm, Exception exception) { }
        public void OnBreakpoint(VM vm, int ip, SourceLocation location) { }
        public void OnOutput(string text) { }
    }
}
