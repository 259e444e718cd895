/*
 * Checks that a tab's member editor edits code in place: selecting the Area function fills its
 * parameter text, and setting MethodReturnType rewrites only that declaration. The Shape source
 * mixes doc comments, an event with a body, a bare event and a constant. The final equality
 * therefore shows that everything except the one return type survives unchanged.
 */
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
}
