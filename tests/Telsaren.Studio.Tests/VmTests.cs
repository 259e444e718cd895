using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

public sealed class VmTests
{
    private const string Shape =
        "## A shape\n" +
        "Public Class Shape Inherits Base\n" +
        "  ## The area\n" +
        "  Public Function Area(side As Integer) As Double\n" +
        "    Return side * side\n" +
        "  End Function\n" +
        "\n" +
        "  Event Changed(value As Integer)\n" +
        "  Event Button1_Pressed()\n" +
        "    Beep\n" +
        "  End Event\n" +
        "  Const Sides As Integer = 4\n" +
        "End Class\n";

    [Fact]
    public void EditingAMethodsReturnTypeInTheMemberEditorRewritesItsDeclaration()
    {
        var source = new SourceFile { Name = "Shape", Kind = SourceKind.Class, Code = Shape };
        var tab = new ItemTabViewModel(source, new UndoManager());

        tab.SelectMemberByName("Area", MemberKind.Function);
        Assert.Equal("side As Integer", tab.MethodParametersText);
        tab.MethodReturnType = "Integer";

        Assert.Contains("  ## The area\n  Public Function Area(side As Integer) As Integer\n    Return side * side\n  End Function\n", source.Code);
        Assert.Equal(Shape.Replace("As Double", "As Integer"), source.Code);
    }

    [Fact]
    public void ParsingKeepsEveryLineAndTellsDeclarationsFromHandlers()
    {
        var parser = new SourceMemberParser();
        var parsed = parser.Parse(Shape)!;

        Assert.Equal(Shape, parser.Reassemble(parsed));
        var events = parsed.Members.OfType<MethodMemberInfo>().Where(member => member.Kind == MemberKind.Event).ToList();
        Assert.Equal(["Changed", "Button1_Pressed"], events.Select(member => member.Name));
        Assert.Equal("", events[0].CloserText);
        Assert.Equal("    Beep", events[1].Body);
        Assert.Equal("The area", parsed.Members[0].Description);
        Assert.Equal("Base", parsed.InheritsClause);
    }

    [Fact]
    public void AMemberDescriptionAndDeprecationAreWrittenBeforeItsDeclaration()
    {
        var parser = new SourceMemberParser();
        var parsed = parser.Parse(Shape)!;
        var area = parsed.Members[0];
        area.Description = "Square of the side\n\nin units";
        area.IsDeprecated = true;
        area.DeprecationMessage = "Use \"Size\"";

        Assert.Contains(
            "  ## Square of the side\n  ##\n  ## in units\n  Deprecated \"Use \"\"Size\"\"\"\n  Public Function Area(side As Integer) As Double\n",
            parser.Reassemble(parsed));
        Assert.Null(parser.Parse("Sub Orphan()\nEnd Sub\n"));
    }

    [Fact]
    public void ParameterListsAreCheckedWithTheCompilersParser()
    {
        Assert.False(SourceMemberParser.HasParameterSyntaxError("a As Integer, Optional b As String = \"x\""));
        Assert.True(SourceMemberParser.HasParameterSyntaxError("a As Integer, b As"));
        Assert.Equal("T, U As Comparable", SourceMemberParser.NormaliseTypeParameters("(Of T ,U As  Comparable)"));
    }
}
