/*
 * Checks that the type checker reports calling a property declared with array parentheses as a
 * call, with a message that suggests bracket indexing, on the line of the call.
 */
namespace Telsaren.Compiler.Tests;

public sealed class ArrayMemberCallSlipTests
{
    [Fact]
    public void CallingAnArrayPropertyIsReportedAsIndexSyntax()
    {
        const string source = """
            Class Holder
              Property Items() As Integer
            End Class
            Sub Main()
              Var h As New Holder()
              Var first As Integer = h.Items(0)
            End Sub
            """;
        var lexer = new Lexer(source, "main.tel");
        var statements = new Parser(lexer.Tokenize()).Parse();

        var result = new TypeChecker(null).Check(statements);

        Assert.Contains(result.Errors, e => e.Message == "Cannot call 'Items' — did you mean 'Items[...]'?" && e.Span.Start.Line == 6);
    }
}
