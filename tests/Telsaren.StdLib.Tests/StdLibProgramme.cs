/*
 * Compiles and runs a Telsaren source string for the standard-library tests. A fresh VM gets the
 * Application library registered, and the source then passes through the lexer, parser, type
 * checker and bytecode emitter, each asserted error-free before the next stage starts. The
 * compiled function runs as a closure while printed text is captured. Output wraps Run for
 * programmes that must succeed and normalizes the captured text.
 */
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Tests;

/// <summary>Compiles a Telsaren programme against the Application library and runs it on a VM.</summary>
internal static class StdLibProgramme
{
    public static (InterpretResult Result, string Output, VM.VM Vm) Run(string source, Action<VM.VM>? prepare = null)
    {
        var vm = new VM.VM();
        StdLibRegistry.Register(vm, StdLibProfile.Application);
        // Runs any compilation setup the registry installed, before prepare and before the catalog
        // is read for the compiler stages.
        vm.SourceCompilationSetup?.Invoke();
        prepare?.Invoke(vm);
        var catalog = vm.SourceCompilationCatalog;
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        Assert.False(lexer.HasErrors);
        var parser = new Parser(tokens);
        var statements = parser.Parse();
        Assert.False(parser.HasErrors);
        var typeChecked = new TypeChecker(catalog).Check(statements);
        Assert.False(typeChecked.HasErrors, string.Join("\n", typeChecked.Errors.Select(e => e.ToString())));
        var emitter = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors, string.Join("\n", emitter.Errors.Select(e => e.ToString())));
        var output = new StringBuilder();
        // The handler is attached only after compilation, so only text printed during Execute is
        // captured.
        vm.OnOutput += text => output.Append(text);
        var result = vm.Execute(new TelsarenClosure(function));
        return (result, output.ToString(), vm);
    }

    /// <summary>Runs the programme and expects it to finish cleanly.</summary>
    public static string Output(string source, Action<VM.VM>? prepare = null)
    {
        var (result, output, vm) = Run(source, prepare);
        Assert.True(result == InterpretResult.Ok, vm.LastError?.Message ?? result.ToString());
        // Trimming and turning CRLF into LF lets expected strings use \n on every platform; e.g.
        // "200\r\nGET /hello yes\r\n" becomes "200\nGET /hello yes".
        return output.Trim().Replace("\r\n", "\n");
    }
}
