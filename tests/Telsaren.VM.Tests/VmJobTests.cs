using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.VM.Tests;

public sealed class VmJobTests
{
    [Fact]
    public void ProgrammeWrittenAsBytecodeAndReadBackRunsAndPrints()
    {
        var function = ReadBack(Compile("""
            Var total As Integer = 0
            For i As Integer = 1 To 4
              total = total + i
            Next
            Print("Total:", total)
            """));

        var (result, output, vm) = Run(function);

        Assert.Equal(InterpretResult.Ok, result);
        Assert.Null(vm.LastError);
        Assert.Equal("Total: 10", output.Trim());
    }

    internal static TelsarenFunction Compile(string source)
    {
        var catalog = new VM().SourceCompilationCatalog;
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
        return function;
    }

    internal static TelsarenFunction ReadBack(TelsarenFunction function)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            BytecodeSerializer.Serialize(writer, function, "VmTests", 1, 0, 0, includeDebugInfo: true);
        stream.Position = 0;
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        return BytecodeSerializer.Deserialize(reader).Function;
    }

    internal static (InterpretResult Result, string Output, VM Vm) Run(TelsarenFunction function, IDebugger? debugger = null)
    {
        var vm = new VM { Debugger = debugger };
        var output = new StringBuilder();
        vm.OnOutput += text => output.Append(text);
        var result = vm.Execute(new TelsarenClosure(function));
        return (result, output.ToString(), vm);
    }
}
