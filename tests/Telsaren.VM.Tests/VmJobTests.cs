/*
 * Compiles Telsaren source through the full compiler chain, runs it on the VM and checks the
 * printed output, the result and any runtime error. Compile lexes, parses, type-checks and emits
 * bytecode, asserting that every stage has no errors, and returns the top-level function. ReadBack
 * writes that function as bytecode with debug info and reads it back, so a test runs what a saved
 * file would hold. Run executes the function on a fresh VM and gathers everything it prints. Most
 * tests go straight from Compile to Run; one skips the type checker, and one alters serialised
 * bytes to check the reader refuses them.
 */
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
        // Going through ReadBack means the loop runs from deserialised bytecode; 1 + 2 + 3 + 4
        // gives 10.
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
        // Trim drops surrounding whitespace such as the final line ending; the expected text shows
        // Print separating its arguments with a space.
        Assert.Equal("Total: 10", output.Trim());
    }

    [Fact]
    public void DivisionByZeroComesBackAsTheRuntimeErrorHostsReport()
    {
        var function = ReadBack(Compile("""
            Var zero As Integer = 0
            Print("before")
            Print(10 \ zero)
            Print("after")
            """));

        var (result, output, vm) = Run(function);

        Assert.Equal(InterpretResult.RuntimeError, result);
        Assert.Equal("before", output.Trim());
        var error = Assert.IsType<RuntimeError>(vm.LastError);
        Assert.Equal(ErrorCategory.DivisionByZero, error.Category);
        // The line survives the bytecode round trip because ReadBack keeps debug info.
        Assert.Equal(3, error.Location.Line);
        Assert.StartsWith("DivisionByZeroException: ", error.DiagnosticMessage);
    }

    [Fact]
    public void UncaughtThrowStopsTheProgrammeWithItsMessage()
    {
        var (result, output, vm) = Run(ReadBack(Compile("""
            Try
              Print(1 \ 0)
            Catch ex As DivisionByZeroException
              Print("caught")
            End Try
            Throw New InvalidArgumentException("bad value")
            """)));

        Assert.Equal(InterpretResult.RuntimeError, result);
        Assert.Equal("caught", output.Trim());
        Assert.Contains("bad value", vm.LastError!.Message);
        Assert.Equal(6, vm.LastError.Location.Line);
    }

    [Fact]
    public void AContinueInAPostTestedDoLoopTestsTheCondition()
    {
        // Continue Do must still evaluate Loop Until: i goes 1 to 4, even values skip Print, and
        // at i = 4 the condition ends the loop; jumping straight back to Do would carry on to 5
        // and print it.
        var (result, output, _) = Run(Compile("""
            Var i As Integer = 0
            Do
              i = i + 1
              If i Mod 2 = 0 Then
                Continue Do
              End If
              Print(i)
            Loop Until i >= 4
            """));

        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("1\n3", output.Trim().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void TypeMismatchInsideACallIsCaughtByTheScriptsTry()
    {
        // Chr given a String held in an Object fails inside the built-in call, and the failure
        // must surface as a TypeMismatchException that the script's own Catch handles, so the run
        // ends Ok.
        var (result, output, _) = Run(Compile("""
            Var o As Object = "x"
            Try
              Print(Chr(o))
            Catch ex As TypeMismatchException
              Print("caught")
            End Try
            """));

        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("caught", output.Trim());
    }

    [Fact]
    public void AnIntegerIndexBeyondThirtyTwoBitsIsOutOfBoundsAndLeavesTheArrayAsItWas()
    {
        // 4294967297 is 2^32 + 1, which cut to 32 bits would be 1, a valid index; every read and
        // write must raise IndexOutOfRangeException instead, and a[1] printing 20 shows that no
        // write landed on element 1.
        var (result, output, _) = Run(Compile("""
            Sub Probe(a() As Integer, i As Integer)
              Try
                Print(a[i])
              Catch ex As IndexOutOfRangeException
                Print("read out of bounds")
              End Try
              Try
                a[i] = 99
              Catch ex As IndexOutOfRangeException
                Print("write out of bounds")
              End Try
            End Sub
            Var a() As Integer = [10, 20, 30]
            Var big As Integer = 4294967297
            Probe(a, big)
            Try
              a[big] = 99
            Catch ex As IndexOutOfRangeException
              Print("write out of bounds")
            End Try
            Print(a[1])
            """));

        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("read out of bounds\nwrite out of bounds\nwrite out of bounds\n20", output.Trim().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void AByRefArgumentComesBackChangedFromASubAndFromAnEventHandler()
    {
        // Inc takes a from 5 to 6 and OnBump, reached through RaiseEvent, takes n from 1 to 11; b
        // and after are declared after those calls and printed with them to show they keep 9 and
        // 40.
        var (result, output, vm) = Run(Compile("""
            Sub Inc(ByRef x As Integer)
              x = x + 1
            End Sub
            Class Counter
              Event Bump(ByRef x As Integer)
              Sub Fire()
                Var n As Integer = 1
                RaiseEvent Bump(n)
                Var after As Integer = 40
                Print(n, after)
              End Sub
            End Class
            Sub OnBump(ByRef x As Integer)
              x = x + 10
            End Sub
            Sub Probe()
              Var a As Integer = 5
              Inc(a)
              Var b As Integer = 9
              Print(a, b)
            End Sub
            Probe()
            Var c As New Counter
            AddHandler c.Bump, AddressOf OnBump
            c.Fire()
            """));

        Assert.Null(vm.LastError);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("6 9\n11 40", output.Trim().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void ACompoundAssignmentToAnArrayElementOrAnAssignsCallUpdatesThatElement()
    {
        // a[j] += 5 turns a[1] from 2 into 7 with j still 1; s.Item(k) += 5 reads 30 through the
        // Item function, writes 35 through the Assigns sub, and leaves k at 2.
        var (result, output, vm) = Run(Compile("""
            Class Store
              Property items() As Integer = [10, 20, 30]
              Function Item(i As Integer) As Integer
                Return items[i]
              End Function
              Sub Item(i As Integer, Assigns value As Integer)
                items[i] = value
              End Sub
            End Class
            Sub Bump()
              Var a() As Integer = [1, 2, 3]
              Var j As Integer = 1
              a[j] += 5
              Print(a[0], a[1], a[2], j)
            End Sub
            Bump()
            Var s As New Store
            Var k As Integer = 2
            s.Item(k) += 5
            Print(s.items[2], k)
            """));

        Assert.Null(vm.LastError);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("1 7 3 1\n35 2", output.Trim().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void AnIndexerSetterWithAByRefKeyWritesTheChangedKeyBackAsAValue()
    {
        // The setter stores at key 1 and then increments its ByRef key, so k comes back as 2.
        var (result, output, vm) = Run(Compile(ByRefKeyStore + """
            Var s As New Store
            Var k As Integer = 1
            s[k] = 25
            Print(s.items[1], k)
            """));

        Assert.Null(vm.LastError);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("25 2", output.Trim());
    }

    [Fact]
    public void ACompoundAssignmentThroughAByRefIndexerSetterStoresTheSumAndWritesTheKeyBack()
    {
        // items[0] is read as 10 through the getter, 15 is stored through the setter, and the
        // setter's increment brings k back as 1; after keeps 7.
        var (result, output, vm) = Run(Compile(ByRefKeyStore + """
            Var s As New Store
            Var k As Integer = 0
            s[k] += 5
            Var after As Integer = 7
            Print(s.items[0], k, after)
            """));

        Assert.Null(vm.LastError);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("15 1 7", output.Trim());
    }

    /// <summary>
    /// A subscript operator whose setter stores the value and then adds one to its ByRef key; the
    /// trailing blank line lets test code be appended after End Class.
    /// </summary>
    private const string ByRefKeyStore = """
        Class Store
          Property items() As Integer = [10, 20, 30]
          Function Operator_Subscript(i As Integer) As Integer
            Return items[i]
          End Function
          Sub Operator_Subscript(ByRef i As Integer, Assigns value As Integer)
            items[i] = value
            i = i + 1
          End Sub
        End Class

        """;

    [Fact]
    public void AParamArrayMethodOfAModuleOrAClassGetsEachArgumentAsOneElement()
    {
        // Sums.Total(1, 2, 3) sums to 6 and Inside's Total(4, 5) to 9; Tally's instance Total,
        // shared Count and Super.Total(1, 2) count their arguments, giving 3, 3 and 2.
        var (result, output, vm) = Run(Compile("""
            Module Sums
              Function Total(ParamArray xs() As Integer) As Integer
                Var t As Integer = 0
                For Each x As Integer In xs
                  t += x
                Next
                Return t
              End Function
              Function Inside() As Integer
                Return Total(4, 5)
              End Function
            End Module
            Class Tally
              Function Total(ParamArray xs() As Integer) As Integer
                Var n As Integer = 0
                For Each x As Integer In xs
                  n += 1
                Next
                Return n
              End Function
              Shared Function Count(ParamArray xs() As Integer) As Integer
                Var n As Integer = 0
                For Each x As Integer In xs
                  n += 1
                Next
                Return n
              End Function
            End Class
            Class Tally2 Inherits Tally
              Function Outer() As Integer
                Return Super.Total(1, 2)
              End Function
            End Class
            Var t As New Tally2
            Print(Sums.Total(1, 2, 3), Sums.Inside(), t.Total(1, 2, 3), Tally.Count(1, 2, 3), t.Outer())
            """));

        Assert.Null(vm.LastError);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("6 9 3 3 2", output.Trim());
    }

    [Fact]
    public void NumberArithmeticAssignedToAnIntegerIsWidenedNotRefused()
    {
        // half * 2 is the Number 5.0, which the type checker lets through to an Integer and which
        // prints as 5.
        var (result, output, vm) = Run(Compile("""
            Var half As Number = 2.5
            Var whole As Integer = half * 2
            Print(whole)
            """));

        Assert.Null(vm.LastError);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("5", output.Trim());
    }

    [Fact]
    public void AnUnsignedThirtyTwoBitLoopAboveTheSignedRangeRunsEveryStepAndItsVariableWraps()
    {
        // 4294967295 down to 4294967290 inclusive is six steps, all above the signed 32-bit
        // maximum; u at 4294967295 plus 1 wraps to 0.
        var (result, output, vm) = Run(Compile("""
            Var steps As Integer = 0
            For i As UInteger32 = 4294967295 DownTo 4294967290
              steps = steps + 1
            Next
            Var u As UInteger32 = 4294967295
            u = u + 1
            Print(steps, u)
            """));

        Assert.Null(vm.LastError);
        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("6 0", output.Trim());
    }

    [Fact]
    public void DotShorthandForANestedEnumMemberCompiledWithoutTypeCheckingFindsThatOneEnum()
    {
        // No TypeChecker runs here: the emitter is given null in its place and must still resolve
        // .South to the one enum that has that member.
        var catalog = new VM().SourceCompilationCatalog;
        var statements = new Parser(new Lexer("""
            Class Compass
              Enum Direction
                North
                South
              End Enum
            End Class
            Print(.South)
            """, "main.tls", builtInApiCatalog: catalog).Tokenize()).Parse();
        var emitter = new BytecodeEmitter(null, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);

        Assert.False(emitter.HasErrors, string.Join("\n", emitter.Errors.Select(e => e.ToString())));
        var (result, output, _) = Run(function);
        Assert.Equal(InterpretResult.Ok, result);
        // South is the second member of Direction, and it prints as 1.
        Assert.Equal("1", output.Trim());
    }

    [Fact]
    public void LongChainHeldAtItsHeadSurvivesCycleCollection()
    {
        // Each new node points at the previous head, so all 300000 nodes are reachable only
        // through the chain held by head, and the run must still end Ok.
        var (result, output, _) = Run(Compile("""
            Class Node
              Property NextNode As Node
            End Class
            Var head As Node = Nothing
            For i As Integer = 1 To 300000
              Var n As Node = New Node()
              n.NextNode = head
              head = n
            Next
            Print("built")
            """));

        Assert.Equal(InterpretResult.Ok, result);
        Assert.Equal("built", output.Trim());
    }

    [Fact]
    public void BytecodeWithAnotherMagicOrAFutureFormatIsRefused()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            BytecodeSerializer.Serialize(writer, Compile("Print(1)"), "VmTests", 1, 0, 0, includeDebugInfo: false);
        var bytes = stream.ToArray();

        var wrongMagic = (byte[])bytes.Clone();
        // Replacing the first byte must make the reader report bad magic.
        wrongMagic[0] = (byte)'X';
        var future = (byte[])bytes.Clone();
        // Setting byte 4 to 255 must make the reader report an unsupported format version.
        future[4] = 255;

        Assert.Contains("bad magic", Assert.Throws<InvalidDataException>(() => Read(wrongMagic)).Message);
        Assert.Contains("Unsupported .objoc format version", Assert.Throws<InvalidDataException>(() => Read(future)).Message);
        // The untouched bytes still read back, keeping the app name passed to Serialize.
        Assert.Equal("VmTests", BytecodeSerializer.Deserialize(new BinaryReader(new MemoryStream(bytes))).AppName);

        static void Read(byte[] data) => BytecodeSerializer.Deserialize(new BinaryReader(new MemoryStream(data)));
    }

    internal static TelsarenFunction Compile(string source)
    {
        // A fresh VM's catalogue is shared by the lexer, the type checker and the emitter, so all
        // three know the same built-ins.
        var catalog = new VM().SourceCompilationCatalog;
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        Assert.False(lexer.HasErrors);
        var parser = new Parser(tokens);
        var statements = parser.Parse();
        Assert.False(parser.HasErrors);
        var typeChecked = new TypeChecker(catalog).Check(statements);
        Assert.False(typeChecked.HasErrors, string.Join("\n", typeChecked.Errors.Select(e => e.ToString())));
        // The emitter gets the type-check result along with the parsed statements.
        var emitter = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors, string.Join("\n", emitter.Errors.Select(e => e.ToString())));
        return function;
    }

    internal static TelsarenFunction ReadBack(TelsarenFunction function)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed at the end of this using,
        // which flushes it.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            BytecodeSerializer.Serialize(writer, function, "VmTests", 1, 0, 0, includeDebugInfo: true);
        // The stream is rewound so the reader starts at the written header.
        stream.Position = 0;
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        return BytecodeSerializer.Deserialize(reader).Function;
    }

    internal static (InterpretResult Result, string Output, VM Vm) Run(TelsarenFunction function, IDebugger? debugger = null)
    {
        var vm = new VM { Debugger = debugger };
        var output = new StringBuilder();
        // Printed text is appended as it arrives with no separators, so line endings come from the
        // VM itself.
        vm.OnOutput += text => output.Append(text);
        var result = vm.Execute(new TelsarenClosure(function));
        // The VM is returned as well so tests can inspect LastError.
        return (result, output.ToString(), vm);
    }
}
