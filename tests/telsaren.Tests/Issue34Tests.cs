using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace telsaren.Tests;

// Issue 34: classes with constructors on the C# backend, and its parse error worded as the VM's.
public sealed class Issue34Tests
{
    private const string AppCode = """
        Class Tag
          Property Label As String
          Constructor()
            Label = "plain"
          End Constructor
        End Class
        Class Shape
          Property Name As String
          Property Sides As Integer
          Constructor(name As String, sides As Integer)
            Self.Name = name
            Self.Sides = sides
          End Constructor
        End Class
        Class Square Inherits Shape
          Constructor()
            Super.Constructor("square", 4)
          End Constructor
        End Class
        Class App Inherits CommandLineApplication
          Event Run(args() As String) As Integer
            Var tag As New Tag()
            Var shape As New Shape("triangle", 3)
            Var square As New Square()
            Print(tag.Label + " " + shape.Name + " " + square.Name + " " + square.Sides.ToString("0"))
            Try
              Var number As Integer = Integer.Parse("abc")
            Catch e As RuntimeException
              Print(e.Message)
            End Try
            Return 0
          End Event
        End Class
        """;

    [Fact]
    public async Task TelsarenRunOnTheCSharpBackendCreatesClassesWithConstructorsAndPrintsWhatTheVmPrints()
    {
        var onVm = await TelsarenRunAsync(null);

        var onCSharp = await TelsarenRunAsync("csharp");

        Assert.Equal("plain triangle square 4\nCannot parse 'abc' as an Integer.", onVm.Trim().ReplaceLineEndings("\n"));
        Assert.Equal(onVm, onCSharp);
    }

    private static async Task<string> TelsarenRunAsync(string? backend)
    {
        var solution = SolutionFactory.CreateNew("Shapes");
        solution.Projects[0].Sources[0].Code = AppCode;
        solution.Projects[0].Metadata.RuntimeBackend = backend;
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-i34-").FullName, "Shapes.telsaren");
        SolutionWriter.Save(solution, path);
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            Assert.True(await TelsarenCli.RunAsync(["run", path]) == 0, error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
        return output.ToString();
    }
}
