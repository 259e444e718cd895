namespace Telsaren.Compiler.Tests;

// A Duration times a Decimal is refused, and an error in a call's receiver is reported once.
public sealed class ChainedCallErrorTests
{
    [Fact]
    public void AnErrorInTheReceiverOfChainedCallsIsReportedOnce()
    {
        const string source = """
            Sub Main(work As Duration, rate As Decimal)
              Var text As String = (work * rate).ToString().ToString()
            End Sub
            """;
        var statements = new Parser(new Lexer(source, "main.tel").Tokenize()).Parse();

        var result = new TypeChecker(null).Check(statements);

        var error = Assert.Single(result.Errors);
        Assert.Equal(("Operator '*' cannot be applied to operands of type 'Duration' and 'Decimal'.", 2), (error.Message, error.Span.Start.Line));
    }
}
