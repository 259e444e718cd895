using Avalonia.Headless.XUnit;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

public sealed class PasteIndentAndLocalRenameTests
{
    // A button copied and pasted on a page with CRLF endings brings its handler in CRLF, with no
    // stray carriage return before End Class.
    [AvaloniaFact]
    public void APastedHandlerKeepsTheCrlfPageEndings()
    {
        var project = SolutionFactory.CreateNew("Web", ProjectType.Web).Projects[0];
        var page = project.Sources.First(source => source.Kind == SourceKind.WebPage);
        var tab = new ItemTabViewModel(page, new UndoManager());
        tab.SetProject(project);
        var designer = tab.WebDesigner!;
        Assert.True(designer.AddControl("Button"));
        Assert.True(designer.AddControlEventHandler("Button1", "Pressed"));
        page.Code = page.Code.ReplaceLineEndings("\r\n");
        designer.SelectAll();
        Assert.True(designer.CopySelection());
        Assert.True(designer.Paste());
        Assert.EndsWith("  Sub Button2_Pressed()\r\n  End Sub\r\nEnd Class", page.Code);
    }

    // The Get and Set of a property sit one level inside it, and End Property at its level.
    [Fact]
    public void APropertysAccessorsAreIndentedInsideIt()
    {
        string[] lines = ["Class A", "Property Name As String", "Get", "Return \"x\"", "End Get", "Set", "End Set", "End Property", "End Class"];
        Assert.Equal([0, 0, 1, 2, 3, 2, 2, 2, 1, 0], TelsarenIndentationEngine.Calculate(lines).Levels);
    }

    // A local variable is renamed with its uses; the new name is checked by reanalysing the edited code.
    [Fact]
    public void ALocalVariableIsRenamedWithItsUses()
    {
        var solution = SolutionFactory.CreateNew("Locals");
        var source = solution.Projects[0].Sources[0];
        source.Code = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\nVar a As String = \"x\"\nPrint(a)\nEnd Event\nEnd Class";
        var result = SemanticRenameWorkspace.Build(EditorCompilationSnapshot.Capture(solution, solution.Projects[0], true), source.Id, source.Code.IndexOf("a As"), "c");
        Assert.True(result.Success, result.Error);
        Assert.Contains("Var c As String = \"x\"\nPrint(c)", result.Candidate!.Sources.Single().After.Code);
    }
}
