/*
 * Tests the profiler end to end and the collector on its own. ProfilerTests compiles a recursive
 * Fib programme with profile instrumentation and runs it with a session loaded from the profiler
 * assembly as the VM's sink. It then takes the completed JSON back through deserialization into a
 * formatted report and CSV. ProfileCollectorTests send IExecutionProfileSink events straight to a
 * ProfileCollector using a clock moved by hand. They check self time, total time, suspension,
 * recursion, the call-tree cap, merging of worker reports and display names.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.Profiler.Tests;

public sealed class ProfilerTests
{
    /// <summary>
    /// A profiled run as the hosts make one: the programme compiled with profile instrumentation,
    /// the session loaded from the profiler assembly and handed to the VM, the report exported.
    /// </summary>
    [Fact]
    public void ProfileOfARunIsExportedAsJsonAndCsv()
    {
        var vm = new VM.VM();
        // The session is loaded from the location of the assembly that holds ProfileCollector, and
        // the VM uses it only through ProfileSink.
        var session = ProfileSessionLoader.Load(typeof(ProfileCollector).Assembly.Location);
        vm.ProfileSink = session;
        var statements = new Parser(new Lexer("""
            Function Fib(n As Integer) As Integer
              If n < 2 Then
                Return n
              End If
              Return Fib(n - 1) + Fib(n - 2)
            End Function
            Print("Fib:", Fib(10))
            """, "main.tls").Tokenize()).Parse();
        var typeChecked = new TypeChecker(vm.SourceCompilationCatalog).Check(statements);
        // Profile instrumentation makes the emitted code report method entries and exits to the
        // VM's sink.
        var programme = new BytecodeEmitter(typeChecked, CompilationInstrumentation.Profile, vm.SourceCompilationCatalog).Compile(statements);

        var result = vm.Execute(new TelsarenClosure(programme));
        // The report goes through JSON and back, then display names are formatted, before the CSV
        // is written.
        var report = ProfileDisplayNames.FormatReport(ProfileJson.Deserialize(session.CompleteJson(ProfileCompletionKind.Completed)));
        var csv = ProfileExport.ToCsv(report);

        Assert.True(result == InterpretResult.Ok, vm.LastError?.ToString());
        // Fib(n) makes one call plus the calls of Fib(n-1) and Fib(n-2), and Fib(0) and Fib(1)
        // make one call each. This gives 3, 5, 9 and so on, up to 177 calls for Fib(10).
        Assert.Equal(177, Assert.Single(report.Methods, method => method.DisplayName == "Fib").CallCount);
        Assert.Equal(ProfileMethodKind.Native, Assert.Single(report.Methods, method => method.DisplayName == "Print").Kind);
        var startup = Assert.Single(report.CallTreeRoots);
        Assert.Equal("Project startup", startup.DisplayName);
        var fib = Assert.Single(startup.Children, node => node.DisplayName == "Fib");
        // All 177 Fib calls fold into one node under startup. The 176 calls beyond the first are
        // counted as recursion, not as child nodes.
        Assert.Equal(176, fib.RecursionCount);
        Assert.Empty(fib.Children);
        Assert.Contains("\"Fib\",\"Telsaren\",177,", csv);
        Assert.Contains("\"Print\",\"Native\",1,", csv);
        Assert.Contains("\"Project startup\",\"Telsaren\",1,", csv);
    }
}

/// <summary>
/// The collector's timing rules, driven through the compiled-execution events with a clock the
/// test moves by hand.
/// </summary>
public sealed class ProfileCollectorTests
{
    /// <summary>
    /// The frequency of 10,000,000 per second matches TimeSpan ticks, so one timestamp unit equals
    /// one tick in the report.
    /// </summary>
    private sealed class ManualClock : IProfileClock
    {
        public long Timestamp { get; set; }
        public long Frequency => 10_000_000;
        public DateTimeOffset UtcNow => DateTimeOffset.UnixEpoch;
    }

    private static ExecutionProfileMethod Method(string name) => new(name, name, new SourceLocation("main.tls", 1, 1));

    [Fact]
    public void SelfTimeExcludesCalleesAndSuspendedTimeIsNotCounted()
    {
        var clock = new ManualClock();
        var collector = new ProfileCollector(clock);
        IExecutionProfileSink sink = collector;
        var fibre = new object();

        sink.MethodEntered(Method("Outer"), fibre, 0);
        clock.Timestamp += 100;
        sink.MethodEntered(Method("Inner"), fibre, 1);
        clock.Timestamp += 300;
        // Inner has run for 300 ticks when it is suspended. The 5,000 ticks that follow pass while
        // it is suspended and must not count toward any time.
        sink.ActivitySuspended(fibre);
        clock.Timestamp += 5_000;
        sink.ActivityResumed(fibre);
        sink.MethodExited(Method("Inner"), fibre);
        clock.Timestamp += 100;
        sink.MethodExited(Method("Outer"), fibre);
        var report = collector.Complete(ProfileCompletionKind.Completed);

        var outer = report.Methods.Single(method => method.DisplayName == "Outer");
        var inner = report.Methods.Single(method => method.DisplayName == "Inner");
        // Outer runs for 100 ticks, Inner for 300, then Outer for 100 more. That gives Outer a
        // total of 500 and self time of 200, Inner a self time of 300, and Inner 300 out of 500
        // active ticks, which is 60 percent.
        Assert.Equal(TimeSpan.FromTicks(500), outer.TotalTime);
        Assert.Equal(TimeSpan.FromTicks(200), outer.SelfTime);
        Assert.Equal(TimeSpan.FromTicks(300), inner.SelfTime);
        Assert.Equal(TimeSpan.FromTicks(500), report.ActiveDuration);
        Assert.Equal(60, inner.Percentage, 6);
    }

    [Fact]
    public void RecursiveCallCountsItsTimeOnce()
    {
        var clock = new ManualClock();
        IExecutionProfileSink sink = new ProfileCollector(clock);

        // No fibre is given, so all events fall under the same null activity.
        sink.MethodEntered(Method("Walk"), null, 0);
        clock.Timestamp += 100;
        sink.MethodEntered(Method("Walk"), null, 1);
        clock.Timestamp += 300;
        sink.MethodExited(Method("Walk"), null);
        sink.MethodExited(Method("Walk"), null);
        var report = ((ProfileCollector)sink).Complete(ProfileCompletionKind.Completed);

        var walk = Assert.Single(report.Methods);
        // The outer Walk spans 400 ticks and the inner one 300 ticks inside it. Time is counted
        // once, giving 400, not 700.
        Assert.Equal(TimeSpan.FromTicks(400), walk.TotalTime);
        Assert.Equal(100, walk.Percentage, 6);
        Assert.Equal(TimeSpan.FromTicks(400), Assert.Single(report.CallTreeRoots).TotalTime);
    }

    [Fact]
    public void CallTreeStopsGrowingAtItsCapWhileTotalsKeepCounting()
    {
        // With a cap of one node, only A enters the call tree. B is still counted in the method
        // totals.
        var collector = new ProfileCollector(new ManualClock(), maximumCallTreeNodes: 1);
        IExecutionProfileSink sink = collector;

        sink.MethodEntered(Method("A"), null, 0);
        sink.MethodEntered(Method("B"), null, 1);
        sink.MethodExited(Method("B"), null);
        sink.MethodExited(Method("A"), null);
        var report = collector.Complete(ProfileCompletionKind.Completed);

        Assert.True(report.WasTruncated);
        Assert.Empty(Assert.Single(report.CallTreeRoots).Children);
        Assert.Equal(2, report.Methods.Count);
    }

    [Fact]
    public void WorkerReportsMergeUnderTheirScopeAndOnlyBeforeCompletion()
    {
        var clock = new ManualClock();
        var worker = new ProfileCollector(clock);
        ((IExecutionProfileSink)worker).MethodEntered(Method("Job"), null, 0);
        clock.Timestamp += 400;
        ((IExecutionProfileSink)worker).MethodExited(Method("Job"), null);
        var workerJson = worker.CompleteJson(ProfileCompletionKind.Exception);
        var parent = new ProfileCollector(clock);

        // The scope " w1 " is trimmed before it becomes the "[Worker w1]" prefix on the merged
        // method names.
        parent.AddExternalReport(workerJson, " w1 ");
        var report = parent.Complete(ProfileCompletionKind.Completed);

        var job = Assert.Single(report.Methods);
        Assert.Equal("[Worker w1] Job", job.DisplayName);
        // The worker finished with Exception, and that outcome carries into the parent's report
        // even though the parent completed normally.
        Assert.Equal(ProfileCompletionKind.Exception, report.Completion);
        Assert.Throws<InvalidOperationException>(() => parent.AddExternalReport(workerJson, "w2"));
        // The parent has already completed, yet malformed JSON is reported as InvalidDataException
        // rather than InvalidOperationException.
        Assert.Throws<InvalidDataException>(() => parent.AddExternalReport("not json", "w3"));
    }

    [Theory]
    [InlineData("<script>", "Project startup")]
    [InlineData("Form.$handler_Click", "Form.Click")]
    [InlineData("$handler_", "$handler_")]
    public void DisplayNamesReadAsTheProjectNamesThem(string name, string shown) =>
        Assert.Equal(shown, ProfileDisplayNames.Format(name));
}
