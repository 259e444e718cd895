/*
 * Builds a solution whose command-line app is set to the C# backend and lists a Worker project,
 * saves it to a new temp folder, and runs the built CLI as a separate dotnet process. It then
 * checks the exit code, the backend line on standard error and the text the app prints from its
 * two worker jobs.
 */
using System.Diagnostics;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace telsaren.Tests;

// Workers on the C# backend: `telsaren run` of a command-line app compiled to C#, whose solution
// holds TelsarenRunWorkerTests' Worker project. The compiled host hands the Workers' settings on to the
// compiled runtime as the command-line host hands them to the VM.
public sealed class CSharpBackendWorkerTests
{
    /// <summary>
    /// Both jobs are submitted before either is awaited, and their results are awaited in submit
    /// order, so the printed line puts the first job's text first whatever order the jobs finish
    /// in.
    /// </summary>
    private const string AppCode =
        "Class App Inherits CommandLineApplication\n" +
        "Async Event Run(args() As String) As Integer\n" +
        "Var pool As New WorkerPool(Workers.Shouter)\n" +
        "Await pool.Start()\n" +
        "Var first As WorkerJob = pool.Submit(\"hello\")\n" +
        "Var second As WorkerJob = pool.Submit(\"workers\")\n" +
        "Var firstResult As WorkerMessage = Await first.Completion\n" +
        "Var secondResult As WorkerMessage = Await second.Completion\n" +
        "Print(firstResult.Text + \" \" + secondResult.Text)\n" +
        "Await pool.Close()\n" +
        "Return 0\n" +
        "End Event\n" +
        "End Class";

    [Fact]
    public async Task TheCSharpBackendStartsTheWorkersAndPrintsTheirResults()
    {
        var solution = SolutionFactory.CreateNew("Shout");
        solution.Projects[0].Sources[0].Code = AppCode;
        solution.Projects[0].Metadata.RuntimeBackend = "csharp";
        var worker = SolutionFactory.CreateProject("Shouter", ProjectType.Worker);
        worker.Sources[0].Code = TelsarenRunWorkerTests.WorkerCode;
        solution.Projects.Add(worker);
        // Adding the project to the solution and adding its id to the app's WorkerProjectIds are
        // separate steps; the name given to CreateProject is the one AppCode uses as
        // Workers.Shouter.
        solution.Projects[0].BuildSettings.WorkerProjectIds.Add(worker.Id);
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-workers-").FullName, "Shout.telsaren");
        SolutionWriter.Save(solution, path);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "telsaren.dll"), "run", path })
            start.ArgumentList.Add(argument);
        using var telsaren = Process.Start(start)!;
        // Both streams are drained while the process runs, before waiting for exit, so a full pipe
        // cannot stall the child; standard error also serves as the failure message.
        var output = telsaren.StandardOutput.ReadToEndAsync(TestContext.Current.CancellationToken);
        var error = telsaren.StandardError.ReadToEndAsync(TestContext.Current.CancellationToken);
        await telsaren.WaitForExitAsync(TestContext.Current.CancellationToken);

        Assert.True(telsaren.ExitCode == 0, await error);
        Assert.Contains("Runtime backend: C#", await error);
        Assert.Equal("HELLO! WORKERS!", (await output).Trim());
    }
}
