/*
 * Runs a whole solution through the telsaren CLI's run command, once on the default VM backend and
 * once on the C# backend, and compares what each prints. TelsarenRunAsync saves a fresh solution
 * holding the given code to a temporary folder and captures console output and error. It then
 * checks the exit code and restores the console afterwards. The bill figures are fixed strings, so
 * both backends must match the VM's rounding and formatting exactly.
 */
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace telsaren.Tests;

// Classes with constructors on the C# backend, and its parse error worded as the VM's; a
// bill's Currency, Decimal and Duration operators give the VM's figures there, and both backends
// refuse the operators the checker and the bound tree leave out.
public sealed class CSharpBackendRunTests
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

    /// <summary>
    /// net is 19.99 × 3 − 5 = 54.97 and vat is 54.97 × 0.2 = 10.994; total is 54.97 + 10.994 +
    /// 5.497 = 71.461, printed 71.46, and a quarter of it, 17.86525, prints 17.87.
    /// </summary>
    private const string BillCode = """
        Class App Inherits CommandLineApplication
          Event Run(args() As String) As Integer
            Var net As Currency = New Currency(19.99) * 3 - New Currency(5)
            Var vat As Currency = (New Decimal(net) * (New Decimal(20) / 100)).ToCurrency()
            Var total As Currency = net + vat + net * 0.1
            Var work As Duration = Duration.FromMinutes(75) + Duration.FromSeconds(90)
            Print(vat.ToString("0.000") + " " + total.ToString("0.00") + " " + (total / 4).ToString("0.00") + " " + If(total > New Currency(50) And -vat < vat, "yes", "no"))
            Print(work.ToString() + " " + (work * 1.5).ToString() + " " + (3 * work / 4).ToString())
            Return 0
          End Event
        End Class
        """;

    [Fact]
    public async Task TelsarenRunOnTheCSharpBackendCreatesClassesWithConstructorsAndPrintsWhatTheVmPrints()
    {
        // A null backend leaves the solution's default runtime, the VM.
        var onVm = await TelsarenRunAsync(null);

        var onCSharp = await TelsarenRunAsync("csharp");

        Assert.Equal("plain triangle square 4\nCannot parse 'abc' as an Integer.", onVm.Output.Trim().ReplaceLineEndings("\n"));
        // The C# run must print exactly the same text, line endings included.
        Assert.Equal(onVm.Output, onCSharp.Output);
    }

    [Fact]
    public async Task ABillInCurrencyDecimalAndDurationPrintsTheVmsFiguresOnTheCSharpBackendAndBothRefuseACurrencyTimesADecimal()
    {
        var onVm = await TelsarenRunAsync(null, BillCode);
        var onCSharp = await TelsarenRunAsync("csharp", BillCode);
        // Inserts a Print that multiplies a Currency and a Duration by a Decimal just before the
        // single Return 0.
        var refused = BillCode.Replace("Return 0", "Print((net * New Decimal(2)).ToString() + (work * New Decimal(2)).ToString())\nReturn 0");

        // 75 minutes plus 90 seconds is 01:16:30; times 1.5 gives 01:54:45; and 3 × 4590 seconds /
        // 4 is 3442.5 seconds, shown as 00:57:22.5000000.
        Assert.Equal("10.994 71.46 17.87 yes\n01:16:30 01:54:45 00:57:22.5000000", onVm.Output.Trim().ReplaceLineEndings("\n"));
        Assert.Equal(onVm.Output, onCSharp.Output);
        foreach (var backend in new[] { null, "csharp" })
        {
            // Both backends must refuse the inserted line with exit code 1 and report both
            // operators.
            var error = (await TelsarenRunAsync(backend, refused, exitCode: 1)).Error;
            Assert.Contains("Operator '*' cannot be applied to operands of type 'Currency' and 'Decimal'.", error);
            Assert.Contains("Operator '*' cannot be applied to operands of type 'Duration' and 'Decimal'.", error);
        }
    }

    private static async Task<(string Output, string Error)> TelsarenRunAsync(string? backend, string code = AppCode, int exitCode = 0)
    {
        var solution = SolutionFactory.CreateNew("Shapes");
        // Only the first source of the first project is replaced.
        solution.Projects[0].Sources[0].Code = code;
        solution.Projects[0].Metadata.RuntimeBackend = backend;
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-csharp-").FullName, "Shapes.telsaren");
        SolutionWriter.Save(solution, path);
        var (output, error) = (new StringWriter(), new StringWriter());
        // Console is process-wide, so the previous writers are restored in finally even when the
        // run or its assert fails.
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // The captured error text is the assert message, so a wrong exit code shows why.
            Assert.True(await TelsarenCli.RunAsync(["run", path]) == exitCode, error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            // The temporary folder is removed together with the saved solution.
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
        return (output.ToString(), error.ToString());
    }
}
