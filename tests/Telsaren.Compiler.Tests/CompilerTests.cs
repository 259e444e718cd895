/*
 * Covers the compiler front end and what it hands on: type-check diagnostics with their positions,
 * overload and override resolution, class and access rules, events, literals, lowering, rename
 * edits and the mapping of nested source lines. Check lexes and parses each file on its own, then
 * checks all statements together so cross-file calls resolve. Tests pass a BuiltInTypeRegistry
 * when built-in types are needed and null otherwise. Most tests compare the exact, sorted error
 * messages, so any extra diagnostic fails them.
 */
namespace Telsaren.Compiler.Tests;

/// <summary>
/// Drives sources through the compiler as its hosts join it: Lexer, Parser and TypeChecker per
/// programme, then CheckedProgramme and BoundLowerer for the emitters.
/// </summary>
public sealed class CompilerTests
{
    /// <summary>
    /// Checks without a built-in catalog.
    /// </summary>
    private static (List<Statement> Statements, TypeCheckResult Result) Check(params (string File, string Text)[] sources)
        => Check(null, sources);

    /// <summary>
    /// Statements are joined in the order given, and source texts are keyed by file name, so two
    /// sources with the same name would throw in ToDictionary.
    /// </summary>
    private static (List<Statement> Statements, TypeCheckResult Result) Check(IBuiltInApiCatalog? catalog, params (string File, string Text)[] sources)
    {
        var statements = new List<Statement>();
        foreach (var (file, text) in sources)
        {
            var lexer = new Lexer(text, file);
            var tokens = lexer.Tokenize();
            // Every source must lex and parse cleanly, so failures in these tests come from the
            // type checker.
            Assert.Empty(lexer.Errors);
            var parser = new Parser(tokens);
            statements.AddRange(parser.Parse());
            Assert.Empty(parser.Errors);
        }
        var texts = sources.ToDictionary(s => s.File, s => s.Text);
        return (statements, new TypeChecker(catalog, sourceTexts: texts).Check(statements));
    }

    private static IEnumerable<string> Messages(TypeCheckResult result) => result.Errors.Select(e => e.Message);

    [Fact]
    public void SourceWithErrorsComesBackWithLineColumnAndMessage()
    {
        const string source = """
            Sub Main()
              Var count As Integer = 1
              Var label As String = count
              Missing(count)
            End Sub
            """;

        var (_, result) = Check(("main.tel", source));

        Assert.True(result.HasErrors);
        // Assert.Collection also requires exactly these two errors in this order; column 3 comes
        // after the two spaces of indent, so columns count from 1.
        Assert.Collection(result.Errors,
            mismatch =>
            {
                Assert.Equal("Cannot assign 'Integer' to variable of type 'String'.", mismatch.Message);
                Assert.Equal(("main.tel", 3), (mismatch.Span.Start.File, mismatch.Span.Start.Line));
            },
            undefined =>
            {
                Assert.Equal("Undefined function 'Missing'.", undefined.Message);
                Assert.Equal((4, 3), (undefined.Span.Start.Line, undefined.Span.Start.Column));
            });
    }

    [Fact]
    public void CorrectMultiFileProgrammeIsCheckedAndHandedToTheEmitter()
    {
        const string geometry = """
            Module Geometry
              Function Square(n As Integer) As Integer
                Return n * n
              End Function
            End Module
            """;
        const string main = """
            Sub Main()
              Var total As Integer = 0
              For i As Integer = 1 To 3
                total = total + Geometry.Square(i)
              Next
            End Sub
            """;

        // Geometry comes first, yet main's call to Geometry.Square resolves because checking sees
        // the statements of both files together.
        var (statements, result) = Check(("geometry.tel", geometry), ("main.tel", main));
        Assert.False(result.HasErrors, string.Join("; ", Messages(result)));

        var programme = CheckedProgramme.Capture(statements, result, CompilationOptions.DebugBuild,
            new Dictionary<string, string> { ["geometry.tel"] = geometry, ["main.tel"] = main });
        // Lowering takes the captured programme and the test's cancellation token; no diagnostics
        // and methods named Square and Main show that both files reached it.
        var lowered = BoundLowerer.Lower(programme, TestContext.Current.CancellationToken);

        Assert.Empty(lowered.Diagnostics);
        Assert.Equal(["geometry.tel", "main.tel"], programme.Sources.Select(s => s.File));
        Assert.Contains(lowered.Programme!.Methods, method => method.DisplayName == "Square");
        Assert.Contains(lowered.Programme.Methods, method => method.DisplayName == "Main");
    }

    [Fact]
    public void RenamingAModuleFunctionEditsItsDeclarationAndItsCallInAnotherFile()
    {
        const string geometry = "Module Geometry\n  Function Square(n As Integer) As Integer\n    Return n * n\n  End Function\nEnd Module\n";
        const string main = "Sub Main()\n  Var four As Integer = Geometry.Square(2)\n  four = four + 1\nEnd Sub\n";
        var (statements, result) = Check(("geometry.tel", geometry), ("main.tel", main));
        var programme = CheckedProgramme.Capture(statements, result, CompilationOptions.DebugBuild,
            new Dictionary<string, string> { ["geometry.tel"] = geometry, ["main.tel"] = main });

        var index = SemanticReferenceIndex.Create(programme, TestContext.Current.CancellationToken);
        // The rename starts from the offset of the declared name in geometry.tel.
        var symbol = index.PrepareRename("geometry.tel", geometry.IndexOf("Square", StringComparison.Ordinal));
        var edits = index.CreateEdits(symbol, "Sq", TestContext.Current.CancellationToken);

        // Sorting by file and offset puts the declaration edit first and the call in main.tel
        // second; each edit also carries the text it expects to replace.
        Assert.Equal(
            [("geometry.tel", geometry.IndexOf("Square", StringComparison.Ordinal)), ("main.tel", main.IndexOf("Square", StringComparison.Ordinal))],
            edits.Select(e => (e.File, e.StartOffset)).Order());
        Assert.All(edits, e => Assert.Equal(("Square", "Sq"), (e.ExpectedText, e.ReplacementText)));
    }

    [Fact]
    public void ClassWithComputedPropertyAndEventIsLoweredWithItsAccessors()
    {
        const string source = """
            Class Person
              Private Property mNickname As String = ""
              Property Nickname As String
                Get
                  Return mNickname
                End Get
                Set
                  mNickname = Value
                End Set
              End Property
              Event Renamed(oldName As String)
              Sub Rename(newName As String)
                Var old As String = Nickname
                Nickname = newName
                RaiseEvent Renamed(old)
              End Sub
            End Class
            Module Start
              Sub OnRenamed(oldName As String)
              End Sub
              Sub Run()
                Var p As Person = New Person()
                AddHandler p.Renamed, AddressOf OnRenamed
                p.Rename("Bob")
              End Sub
            End Module
            """;

        var (statements, result) = Check(("person.tel", source));
        Assert.False(result.HasErrors, string.Join("; ", Messages(result)));
        // The single AddHandler resolves to the class's Renamed event.
        Assert.Equal("Renamed", Assert.Single(result.ResolvedAddHandlers.Values).Descriptor.Name);

        var lowered = BoundLowerer.Lower(CheckedProgramme.Capture(statements, result, CompilationOptions.DebugBuild,
            new Dictionary<string, string> { ["person.tel"] = source }), TestContext.Current.CancellationToken);

        Assert.Empty(lowered.Diagnostics);
        // Two lowered methods named Nickname show that the property's two accessors were lowered
        // separately.
        Assert.Equal(2, lowered.Programme!.Methods.Count(method => method.DisplayName == "Nickname"));
    }

    [Fact]
    public void OverloadIsChosenByArgumentTypeAndRecordedUnderItsRuntimeName()
    {
        const string source = """
            Module M
              Function Pick(a As Integer) As Integer
                Return 1
              End Function
              Function Pick(a As String) As String
                Return "s"
              End Function
              Function Pick(a As Integer, ParamArray rest() As String) As Integer
                Return 3
              End Function
              Sub Run()
                Var text As String = Pick("x")
                Var number As Integer = Pick(2)
                Var many As Integer = Pick(2, "y", "z")
              End Sub
            End Module
            """;

        var (_, result) = Check(("m.tel", source));

        Assert.False(result.HasErrors, string.Join("; ", Messages(result)));
        // A runtime name is the function name, a slash and the parameter types; Pick(2) takes the
        // exact Integer overload rather than the ParamArray one with no extra arguments, while
        // Pick(2, "y", "z") takes the ParamArray one.
        Assert.Equal(["Pick/Integer", "Pick/Integer,ParamArray String", "Pick/String"],
            result.ResolvedCalls.Values.Select(c => c.ExactMethodName).Order());
    }

    /// <summary>
    /// A single candidate gets an arity or argument-type message, while an overloaded name with no
    /// match lists the argument types; the result goes to an Object variable so the assignment adds
    /// no error of its own.
    /// </summary>
    [Theory]
    [InlineData("Twice(1, 2)", "'Twice' expects 1 argument, but 2 arguments were given.")]
    [InlineData("Twice(\"x\")", "Argument 1 of 'Twice' must be 'Integer', but it is 'String'.")]
    [InlineData("Both(1)", "No overload of 'Both' accepts (Integer).")]
    public void ArgumentsThatFitNoOverloadAreReported(string call, string message)
    {
        var source = $$"""
            Function Twice(n As Integer) As Integer
              Return n * 2
            End Function
            Function Both(a As String) As String
              Return a
            End Function
            Function Both(a As Boolean) As Boolean
              Return a
            End Function
            Sub Main()
              Var r As Object = {{call}}
            End Sub
            """;

        var (_, result) = Check(("main.tel", source));

        Assert.Contains(message, Messages(result));
    }

    [Fact]
    public void ClassRulesReportOverrideShadowingAndMissingInterfaceMembers()
    {
        const string source = """
            Interface IShape
              Function Area() As Double
            End Interface
            Class Base
              Sub Draw()
              End Sub
            End Class
            Class Child Inherits Base
              Sub Draw()
              End Sub
              Override Sub Paint()
              End Sub
            End Class
            Class Box Implements IShape
            End Class
            Class Circle Implements IShape
              Function Area() As Double
                Return 3
              End Function
            End Class
            """;

        var (_, result) = Check(("shapes.tel", source));

        // Circle implements Area and raises nothing; Box lacks Area, Child.Draw hides Base.Draw
        // without Override, and Paint overrides nothing.
        Assert.Equal(
            [
                "Class 'Box' does not implement 'IShape.Area'.",
                "Method 'Draw' hides 'Base.Draw'; mark it Override.",
                "Method 'Paint' is marked Override, but no base class declares 'Paint'."
            ],
            Messages(result).Order());
    }

    [Fact]
    public void PrivateAndProtectedMembersAreReachableOnlyFromWhereTheyMayBeUsed()
    {
        const string source = """
            Module M
              Private Function Helper() As Integer
                Return 1
              End Function
              Function Public1() As Integer
                Return Helper()
              End Function
            End Module
            Class Base
              Protected Sub Hidden()
              End Sub
              Private Sub Secret()
              End Sub
            End Class
            Class Child Inherits Base
              Sub Run()
                Hidden()
                Secret()
              End Sub
            End Class
            Sub Main()
              Var x As Integer = M.Helper()
              Var b As Base = New Base()
              b.Hidden()
            End Sub
            """;

        var (_, result) = Check(("access.tel", source));

        // Helper called inside M and Hidden called from Child pass; the three refused uses are
        // Secret from Child, M.Helper from Main, and b.Hidden from outside the hierarchy.
        Assert.Equal(
            [
                "'Base.Hidden' is protected and cannot be accessed here.",
                "'Base.Secret' is private and cannot be accessed here.",
                "'M.Helper' is private and cannot be accessed here."
            ],
            Messages(result).Order());
    }

    [Fact]
    public void OverrideWithANarrowerParameterDispatchesUnderTheBaseMethodsName()
    {
        const string source = """
            Class Base
              Sub Accept(x As Object)
              End Sub
            End Class
            Class Child Inherits Base
              Override Sub Accept(x As String)
              End Sub
            End Class
            """;

        var (_, result) = Check(("dispatch.tel", source));

        Assert.False(result.HasErrors, string.Join("; ", Messages(result)));
        // Child's Accept takes String but records Base's Accept/Object as the runtime name it
        // overrides, together with the declaring type Base.
        var child = Assert.Single(result.ResolvedCallableDeclarations.Values, d => d.DeclaringTypeName == "Child");
        Assert.Equal(("Accept/String", "Accept/Object", "Base"),
            (child.RuntimeName, child.Descriptor.OverrideRuntimeName, child.Descriptor.OverrideDeclaringTypeName));
    }

    [Fact]
    public void SourceClassReachesTheMembersOfItsBuiltInAncestor()
    {
        // Only Show is registered on the built-in Window, so both the unqualified call and the Me
        // call find it through Window1, and Hide gives the single error.
        var catalog = new BuiltInTypeRegistry();
        catalog.RegisterMethod("Window", "Show", [], TypeSymbol.Void);
        const string source = """
            Class Window1 Inherits Window
              Sub Open()
                Show()
                Me.Show()
              End Sub
            End Class
            Sub Main()
              Var w As Window1 = New Window1()
              w.Show()
              w.Hide()
            End Sub
            """;

        var (_, result) = Check(catalog, ("window1.tel", source));

        Assert.Equal(["Type 'Window1' has no member 'Hide'."], Messages(result));
    }

    [Fact]
    public void CommandLineAppHandlesTheRunEventTheCatalogDeclaresWithAnArrayParameter()
    {
        var catalog = new BuiltInTypeRegistry();
        // The catalog declares Run with an array String parameter and an Integer result, which the
        // source handler has to match.
        catalog.RegisterEvent("CommandLineApplication", "Run",
            [new ParameterDescriptor { Name = "args", Type = TypeSymbol.String, IsArray = true }], TypeSymbol.Integer);
        const string source = """
            Class App Inherits CommandLineApplication
              Event Run(args() As String) As Integer
                Return args.Count
              End Event
            End Class
            """;

        var (_, result) = Check(catalog, ("app.tel", source));

        Assert.DoesNotContain(result.Errors, e => e.Message.Contains("event handler", StringComparison.Ordinal) || e.Message.Contains("no event", StringComparison.Ordinal));
        // The handler is resolved against the event declared by the catalog type, not by App.
        Assert.Equal("CommandLineApplication", Assert.Single(result.ResolvedEventHandlers.Values).DeclaringTypeName);
    }

    [Fact]
    public void ObjectParametersOfABuiltInContainerAcceptAnyArgument()
    {
        var catalog = new BuiltInTypeRegistry();
        // HasKey's key is declared Object, so a String argument passes with no messages.
        catalog.RegisterMethod("Dictionary", "HasKey", [new ParameterDescriptor { Name = "key", Type = TypeSymbol.Object }], TypeSymbol.Boolean);
        const string source = """
            Sub Main()
              Var d As Dictionary(Of String, Integer) = New Dictionary(Of String, Integer)()
              Var found As Boolean = d.HasKey("one")
              found = Not found
            End Sub
            """;

        var (_, result) = Check(catalog, ("main.tel", source));

        Assert.Empty(Messages(result));
    }

    [Fact]
    public void RaiseEventResolvesTheClassEventAndRejectsAnUnknownOne()
    {
        const string source = """
            Class Counter
              Event Changed(value As Integer)
              Sub Bump()
                RaiseEvent Changed(1)
                RaiseEvent Missing(2)
              End Sub
            End Class
            """;

        var (_, result) = Check(("counter.tel", source));

        // Missing is the only error, and only the Changed raise is resolved.
        Assert.Equal(["Class 'Counter' has no event 'Missing'."], Messages(result));
        var raised = Assert.Single(result.ResolvedRaiseEvents.Values);
        Assert.Equal(("Counter", "Changed"), (raised.DeclaringTypeName, raised.Descriptor.Name));
    }

    [Fact]
    public void InnerScopeVariableShadowingAnOuterOneIsWarned()
    {
        const string source = """
            Sub Main()
              Var x As Integer = 1
              If x > 0 Then
                Var x As Integer = 2
              End If
            End Sub
            """;

        var (_, result) = Check(("main.tel", source));

        // Shadowing is only a warning, so HasErrors stays false.
        Assert.False(result.HasErrors);
        Assert.Contains(result.Warnings, w => w.Message == "Variable 'x' shadows a variable in an enclosing scope.");
    }

    /// <summary>
    /// 25e-1D is 2.5 through its exponent; the third literal is one more than decimal.MaxValue, so
    /// the lexer must report an error.
    /// </summary>
    [Theory]
    [InlineData("1.25D", true, "1.25")]
    [InlineData("25e-1D", true, "2.5")]
    [InlineData("79228162514264337593543950336D", false, null)]
    public void DecimalLiteralsAreExactOrRefused(string literal, bool accepted, string? value)
    {
        var lexer = new Lexer($"Var d As Decimal = {literal}\n", "d.tel");
        var tokens = lexer.Tokenize();

        Assert.Equal(accepted, !lexer.HasErrors);
        // The token's Literal must equal the exact decimal, parsed here with the invariant
        // culture.
        if (accepted)
            Assert.Equal(decimal.Parse(value!, System.Globalization.CultureInfo.InvariantCulture),
                tokens.Single(t => t.Type == TokenType.DecimalLiteral).Literal);
    }

    [Fact]
    public void NestedSourceLinesMapBackToTheirChildFile()
    {
        var segments = new Dictionary<string, IReadOnlyList<CheckedSourceSegment>>
        {
            ["page.tel"] = [new CheckedSourceSegment("part.tel", StartLine: 10, LineCount: 5, InsertedLineCount: 5)]
        };

        var inside = CheckedSourceMapper.Map(segments, new SourceLocation("page.tel", 12, 4));
        var after = CheckedSourceMapper.Map(segments, new SourceLocation("page.tel", 20, 1));

        Assert.Equal(("part.tel", 3, 4), (inside.File, inside.Line, inside.Column));
        Assert.Equal(("page.tel", 15), (after.File, after.Line));
    }
}
