/*
 * Runs the desktop host, Telsaren.Host.Desktop.dll from the test output directory, as a separate
 * dotnet process and checks its exit code, standard output and standard error. CompileToBytecode
 * turns Telsaren source into a serialized bytecode file, and Run starts the process and collects
 * both streams. Each test instance writes into its own temporary directory, which Dispose deletes
 * recursively.
 */
using System.Diagnostics;
using System.Text;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.Host.Desktop.Tests;

/// <summary>
/// Runs the desktop host the way a user starts it, with --bytecode; windows open under Xvfb
/// (xvfb-run), as on a machine without a display.
/// </summary>
public sealed class HostDesktopTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-desktop-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void DesktopAppOpensItsWindowWithItsButton()
    {
        string bytecode = Path.Combine(_directory, "app.objoc");
        File.WriteAllBytes(bytecode, CompileToBytecode("""
            Class App Inherits DesktopApplication
              Event Opening(args() As String)
                Var window As Window = New Window()
                window.Title = "Greeting"
                Var button As Button = New Button()
                button.Text = "OK"
                window.AddControl(button)
                window.Show()
                Print(window.Title + " shows " + button.Text)
                window.Close()
              End Event
            End Class
            """));

        // xvfb-run -a picks a free display number, so concurrent runs do not need the same one.
        var (exitCode, output, error) = Run("xvfb-run", "-a", "dotnet", HostPath, "--bytecode", bytecode);

        Assert.True(exitCode == 0, error);
        // Print ends with a line break, hence Trim; the window is closed again inside Opening and
        // the exit code must be 0.
        Assert.Equal("Greeting shows OK", output.Trim());
    }

    [Fact]
    public void MissingBytecodeFileEndsWithTheHostsMessage()
    {
        string missing = Path.Combine(_directory, "missing.objoc");

        // No display wrapper here: the run should stop at the missing file with exit code 1 and
        // nothing on standard output.
        var (exitCode, output, error) = Run("dotnet", HostPath, "--bytecode", missing);

        Assert.Equal(1, exitCode);
        Assert.Equal("", output);
        Assert.Equal($"Fatal: bytecode file not found: {missing}", error.Trim());
    }

    private static string HostPath => Path.Combine(AppContext.BaseDirectory, "Telsaren.Host.Desktop.dll");

    private static byte[] CompileToBytecode(string source)
    {
        // The VM exists only to supply the built-in API catalog that the lexer, type checker and
        // emitter compile against; SourceCompilationSetup, when set, runs before the catalog is
        // read.
        var catalogVm = new VM.VM();
        StdLibRegistry.Register(catalogVm);
        StdLibDesktopRegistry.Register(catalogVm);
        catalogVm.SourceCompilationSetup?.Invoke();
        var catalog = catalogVm.SourceCompilationCatalog;
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        Assert.False(lexer.HasErrors);
        var statements = new Parser(tokens).Parse();
        var typeChecked = new TypeChecker(catalog).Check(statements);
        // The joined errors become the assertion message, so a failing compile shows what the type
        // checker reported.
        Assert.False(typeChecked.HasErrors, string.Join("\n", typeChecked.Errors.Select(e => e.ToString())));
        var emitter = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors);
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            BytecodeSerializer.Serialize(writer, function, "DesktopApp", 1, 0, 0, false);
        return stream.ToArray();
    }

    private static (int ExitCode, string Output, string Error) Run(string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before waiting, so a child that fills one pipe
        // cannot stall while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Fails the test if the process is still running after two minutes.
        Assert.True(process.WaitForExit(120_000));
        return (process.ExitCode, output.Result, error.Result);
    }
}
