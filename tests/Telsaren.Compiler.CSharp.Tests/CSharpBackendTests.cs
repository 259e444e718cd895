/*
 * Runs small programmes end to end through the C# backend: lex, parse, type-check, build a
 * compiled image, reload it, execute it on its own thread and read chosen globals back as strings.
 * Each test instance gets a fresh temporary directory for references, the build cache and
 * diagnostics, and Dispose removes it. The cases cover computed globals, the source location of a
 * runtime error, and Continue in a post-tested loop.
 */
using Telsaren.CompiledRuntime;
using Telsaren.Compiler;
using Telsaren.Compiler.CSharp;
using Telsaren.VM;

namespace Telsaren.Compiler.CSharp.Tests;

public sealed class CSharpBackendTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-csharp-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void ABuiltProgrammeComputesItsGlobalsInACompiledExecution()
    {
        // total is 1+2+3+4 = 10 and doubled is Twice(10) = 20.
        var globals = Run("""
            Function Twice(x As Integer) As Integer
              Return x * 2
            End Function
            Var total As Integer = 0
            For i As Integer = 1 To 4
              total += i
            Next
            Var doubled As Integer = Twice(total)
            Var greeting As String = "Hello, " + "compiled"
            """, "total", "doubled", "greeting");

        Assert.Equal(["10", "20", "Hello, compiled"], globals);
    }

    [Fact]
    public void ARuntimeErrorIsReportedAtItsSourceWithTheCallStack()
    {
        var error = Assert.Throws<RuntimeError>(() => Run("""
            Class Divider
              Function Split(d As Integer) As Integer
                Return 10 \ d
              End Function
            End Class
            Var divider As New Divider
            Var result As Integer = divider.Split(0)
            """));

        Assert.Equal(ErrorCategory.DivisionByZero, error.Category);
        Assert.Equal(("main.tls", 3), (error.Location.File, error.Location.Line));
    }

    [Fact]
    public void AContinueInAPostTestedDoLoopTestsTheCondition()
    {
        var globals = Run("""
            Var i As Integer = 0
            Var odd As Integer = 0
            Do
              i += 1
              If i Mod 2 = 0 Then
                Continue Do
              End If
              odd += 1
            Loop Until i >= 4
            """, "i", "odd");

        // i runs from 1 to 4; Continue on even i skips the increment of odd, so only 1 and 3
        // count, and the Until test ends the loop once i = 4.
        Assert.Equal(["4", "2"], globals);
    }

    /// <summary>
    /// Checks, builds and runs a programme through the C# backend, then reads the named globals.
    /// </summary>
    private string[] Run(string source, params string[] globals)
    {
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: BuiltInTypeRegistry.Instance);
        var tokens = lexer.Tokenize();
        Assert.False(lexer.HasErrors);
        var parser = new Parser(tokens);
        var statements = parser.Parse();
        Assert.False(parser.HasErrors);
        var typeChecked = new TypeChecker(BuiltInTypeRegistry.Instance).Check(statements);
        Assert.False(typeChecked.HasErrors);
        var programme = CheckedProgramme.Capture(statements, typeChecked, CompilationOptions.ReleaseBuild, new Dictionary<string, string> { ["main.tls"] = source });
        string references = Directory.CreateDirectory(Path.Combine(_directory, "CompilerReferences")).FullName;
        // Links every trusted platform assembly into CompilerReferences for CompilerAssets to
        // load; the existence check skips a name that is already linked, which CreateSymbolicLink
        // would otherwise refuse.
        foreach (string path in ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator))
            if (!File.Exists(Path.Combine(references, Path.GetFileName(path)))) File.CreateSymbolicLink(Path.Combine(references, Path.GetFileName(path)), path);
        var built = new CSharpCompiler(CompilerAssets.Load(references), Path.Combine(_directory, "cache"), Path.Combine(_directory, "diagnostics"))
            .Build(programme, new CompiledBuildOptions(true, CompiledInstrumentation.None));
        Assert.True(built.Success, string.Join("\n", built.Diagnostics.Select(diagnostic => diagnostic.Message)));
        // Serializing and reading back means the test runs the image a host would load, not the
        // builder's object.
        var image = CompiledImage.Read(built.Image!.Serialize());
        string[] values = [];
        Exception? failure = null;
        // A compiled execution belongs to the thread that runs it, as in the CLI host.
        var owner = new Thread(() =>
        {
            try
            {
                using var execution = new CompiledExecution();
                // A collectible load context lets the generated assembly be unloaded after the
                // run.
                image.RegisterInto(execution, new System.Runtime.Loader.AssemblyLoadContext("test", isCollectible: true));
                execution.ExecuteApplication(image.Manifest.EntryId);
                values = globals.Select(name =>
                {
                    // An owned value must be released once it is stringified, even if stringifying
                    // throws.
                    Value value = execution.ReadGlobalOwned(name);
                    try { return execution.StringifyValue(value); }
                    finally { execution.ReleaseValue(value); }
                }).ToArray();
            }
            catch (Exception error) { failure = error; }
        }, 8 * 1024 * 1024);
        // The thread gets an 8 MB stack; an exception is captured there and rethrown here with its
        // original stack trace.
        owner.Start();
        owner.Join();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        return values;
    }
}
