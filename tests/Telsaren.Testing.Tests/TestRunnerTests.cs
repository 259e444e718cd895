/*
 * Compiles small Telsaren sources in memory and runs what TestDiscoverer finds, checking which
 * methods count as tests, how their stable ids behave and what a run reports. Discover drives the
 * lexer, parser, type checker and bytecode emitter, then hands the parsed statements and type
 * result to discovery. RunAll runs each manifest entry against the same compiled function and keys
 * the results by display name. The cases cover lifecycle order, a teardown failure overriding a
 * pass, a runtime error with its line, and value comparison in Assert.Equal.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.Testing.Tests;

/// <summary>
/// Discovery and the interpreted runner, in process, as the Test Host joins them: a discovered
/// descriptor runs in a fresh VM through SetUp, the test and TearDown.
/// </summary>
public sealed class TestRunnerTests
{
    [Fact]
    public void MisshapenTestsAreReportedAndTheirIdsFollowTheSignatureNotThePosition()
    {
        // Only the parameterless Sub counts as a test; the Sub with an argument and the Function
        // each give one invalid-method diagnostic.
        var (_, manifest, diagnostics) = Discover("""
            Class Checks Inherits TestCase
              Public Sub TestKept()
              End Sub

              Public Sub TestWithArgument(value As Integer)
              End Sub

              Public Function TestAsFunction() As Integer
                Return 1
              End Function
            End Class
            """);
        // Two leading newlines shift the class down two lines without changing the method, while
        // the second source renames it, so the asserts below can tell line from identity.
        var (_, moved, _) = Discover("\n\nClass Checks Inherits TestCase\n  Public Sub TestKept()\n  End Sub\nEnd Class\n");
        var (_, renamed, _) = Discover("Class Checks Inherits TestCase\n  Public Sub TestRenamed()\n  End Sub\nEnd Class\n");

        Assert.Equal(["Checks.TestKept"], manifest.Tests.Select(test => test.DisplayName));
        Assert.Equal(
            [TestDiscoverer.InvalidMethodDiagnosticCode, TestDiscoverer.InvalidMethodDiagnosticCode],
            diagnostics.Select(diagnostic => diagnostic.Code));
        Assert.Equal(manifest.Tests[0].StableId, moved.Tests[0].StableId);
        Assert.NotEqual(manifest.Tests[0].Line, moved.Tests[0].Line);
        Assert.NotEqual(manifest.Tests[0].StableId, renamed.Tests[0].StableId);
    }

    [Fact]
    public void SetUpRunsFirstAndTearDownStillRunsAfterAFailure()
    {
        // TearDown always fails after logging, so every test here ends with a teardown failure on
        // top of its own outcome.
        var results = RunAll("""
            Class Lifecycle Inherits TestCase
              Private Property prepared As Integer = 0

              Public Sub SetUp()
                prepared = 41
              End Sub

              Public Sub TearDown()
                Test.Log("teardown " + prepared)
                Assert.Fail("cleanup failed")
              End Sub

              Public Sub TestSeesSetUp()
                Assert.Equal(41, prepared)
              End Sub

              Public Sub TestThrows()
                Var zero As Integer = 0
                Test.Log(10 \ zero)
              End Sub
            End Class
            """);

        var seesSetUp = results["Lifecycle.TestSeesSetUp"];
        // The test's own assertion passes, yet the result is Failed with the teardown's message.
        Assert.Equal(TestResultStatus.Failed, seesSetUp.Status);
        Assert.Equal("cleanup failed", seesSetUp.Failure!.UserMessage);
        var throws = results["Lifecycle.TestThrows"];
        Assert.Equal(TestResultStatus.Error, throws.Status);
        Assert.Equal("DivisionByZeroException", throws.Exception!.Type);
        Assert.Equal(19, throws.Exception.Location.Line);
        // The teardown failure is kept alongside the division error rather than replacing it.
        Assert.NotNull(throws.SecondaryException);
        // Teardown logging 41 shows SetUp ran for this test too, and output is still captured when
        // the test errors.
        Assert.Contains(throws.Output!, chunk => chunk.Text == "teardown 41");
    }

    [Fact]
    public void EqualComparesNumbersByValueAndNamesWhereStringsPart()
    {
        var results = RunAll("""
            Class Values Inherits TestCase
              Public Sub TestMixedNumbers()
                Assert.Equal(2, 2.0)
              End Sub

              Public Sub TestStrings()
                Assert.Equal("total: 10", "total: 12")
              End Sub
            End Class
            """);

        // Integer 2 and Double 2.0 are equal by value despite their different types.
        Assert.Equal(TestResultStatus.Passed, results["Values.TestMixedNumbers"].Status);
        var strings = results["Values.TestStrings"];
        Assert.Equal(TestResultStatus.Failed, strings.Status);
        // "total: 10" and "total: 12" share their first 8 characters, so they first part at index
        // 8.
        Assert.Contains("index 8", strings.Failure!.Difference);
        Assert.Equal("total: 10", strings.Failure.Expected);
    }

    private static Dictionary<string, TestResult> RunAll(string source)
    {
        var (function, manifest, diagnostics) = Discover(source);
        Assert.Empty(diagnostics);
        // ToDictionary throws on a repeated display name, so each source needs distinct test
        // names.
        return manifest.Tests.ToDictionary(test => test.DisplayName, test => TelsarenTestRunner.Run(function, test));
    }

    private static (TelsarenFunction Function, TestManifest Manifest, IReadOnlyList<TestDiscoveryDiagnostic> Diagnostics) Discover(string source)
    {
        var catalog = TestingApiCatalog.Create();
        var statements = new Parser(new Lexer(source, "Checks.tel", builtInApiCatalog: catalog).Tokenize()).Parse();
        var typeResult = new TypeChecker(catalog).Check(statements);
        // Type errors fail the test with their messages joined, before anything is emitted.
        Assert.False(typeResult.HasErrors, string.Join("; ", typeResult.Errors.Select(error => error.Message)));
        var function = new BytecodeEmitter(typeResult, CompilationInstrumentation.None, catalog).Compile(statements);
        // The source map is keyed case-insensitively by the file name given to the Lexer, and it
        // marks Checks.tel as test scope for discovery.
        var context = new TestDiscoveryContext("solution", "Solution", "project", "Checks", TestProjectKind.Console, 0, "digest",
            new Dictionary<string, TestDiscoverySource>(StringComparer.OrdinalIgnoreCase)
            {
                ["Checks.tel"] = new("source-1", "Checks", TestSourceScope.Test, "Checks.tel"),
            });
        var discovery = TestDiscoverer.Discover(statements, typeResult, context);
        return (function, discovery.Manifest, discovery.Diagnostics);
    }
}
