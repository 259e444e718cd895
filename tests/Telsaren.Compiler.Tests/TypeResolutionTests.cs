/*
 * Type-checks short source programmes and asserts on the error messages they produce, to pin down
 * how type names and overloads are resolved. An empty error list means the programme resolved as
 * intended; the last test expects one exact message.
 */
namespace Telsaren.Compiler.Tests;

// A type that shares its short name with a nested one keeps its own members and
// interfaces, and a generic overload that breaks its constraint gives way to an applicable one.
public sealed class TypeResolutionTests
{
    /// <summary>
    /// Lexer and parser errors are not checked here, so a source that fails to parse shows up only
    /// through what the type checker reports on the statements it gets. The checker is built with a
    /// null catalogue.
    /// </summary>
    private static IEnumerable<string> Errors(string source)
    {
        var statements = new Parser(new Lexer(source, "main.tel").Tokenize()).Parse();
        return new TypeChecker(null).Check(statements).Errors.Select(e => e.Message);
    }

    [Fact]
    public void ATopLevelClassKeepsItsMembersBesideANestedModuleOfItsName()
    {
        // `t.Size` and `t.Twice()` must bind to the top-level class. `Outer.Tools.Level` must bind
        // to the nested module, which has only `Level`.
        const string source = """
            Class Tools
              Property Size As Integer = 3
              Function Twice() As Integer
                Return Size * 2
              End Function
            End Class
            Module Outer
              Module Tools
                Property Level As String = "a"
              End Module
            End Module
            Sub Main()
              Var t As Tools = New Tools()
              Var n As Integer = t.Size + t.Twice()
              Var s As String = Outer.Tools.Level
            End Sub
            """;

        Assert.Empty(Errors(source));
    }

    [Fact]
    public void AGenericOverloadThatBreaksItsConstraintGivesWayToAnApplicableOne()
    {
        // The literal 5 is an Integer, not an Animal, so the generic overload fails its `T As
        // Animal` constraint. The call must fall through to the Integer overload without an error.
        const string source = """
            Class Animal
            End Class
            Module Util
              Function Show(Of T As Animal)(item As T) As String
                Return "animal"
              End Function
              Function Show(item As Integer) As String
                Return "number"
              End Function
            End Module
            Sub Main()
              Var text As String = Util.Show(5)
            End Sub
            """;

        Assert.Empty(Errors(source));
    }

    [Fact]
    public void ATopLevelClassTakesNoInterfacesFromAModuleClassOfItsName()
    {
        // Only `Parts.Widget` implements IShape. `New Widget()` names the top-level Widget, which
        // implements nothing, so exactly one assignment error is expected.
        const string source = """
            Interface IShape
              Function Area() As Integer
            End Interface
            Class Widget
            End Class
            Module Parts
              Class Widget Implements IShape
                Function Area() As Integer
                  Return 4
                End Function
              End Class
            End Module
            Sub Main()
              Var s As IShape = New Widget()
            End Sub
            """;

        Assert.Equal(["Cannot assign 'Widget' to variable of type 'IShape'."], Errors(source));
    }
}
