/*
 * Checks `telsaren run` end to end on Worker solutions saved to disk. CreateSolution builds a
 * command-line app plus a Worker project, saves them in a fresh temporary directory and returns
 * the file path. RunTelsarenAsync runs the CLI on a path and returns its exit code, standard
 * output and standard error, and the facts assert on these. The cancellation tests reuse both
 * AppCode-style solutions and RunTelsarenAsync.
 */
using System.Diagnostics;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace telsaren.Tests;

// Workers: `telsaren run` of a command-line app whose solution holds a Worker project. The app starts
// a pool, submits two jobs and prints what the Worker computed; a job the Worker fails reaches the
// app's Catch. telsaren runs as its own process here (TelsarenCliTests swaps the console).
public sealed class TelsarenRunWorkerTests
{
    /// <summary>
    /// The app awaits both completions before printing, so the first line reads "HELLO! WORKERS!".
    /// The empty third job makes the Worker throw, so its Await lands in the Catch and prints the
    /// Worker's message.
    /// </summary>
    internal const string AppCode =
        "Class App Inherits CommandLineApplication\n" +
        "Async Event Run(args() As String) As Integer\n" +
        "Var pool As New WorkerPool(Workers.Shouter)\n" +
        "Await pool.Start()\n" +
        "Var first As WorkerJob = pool.Submit(\"hello\")\n" +
        "Var second As WorkerJob = pool.Submit(\"workers\")\n" +
        "Var firstResult As WorkerMessage = Await first.Completion\n" +
        "Var secondResult As WorkerMessage = Await second.Completion\n" +
        "Print(firstResult.Text + \" \" + secondResult.Text)\n" +
        "Var failing As WorkerJob = pool.Submit(\"\")\n" +
        "Try\n" +
        "Var never As WorkerMessage = Await failing.Completion\n" +
        "Catch failure As WorkerRemoteError\n" +
        "Print(\"Job failed: \" + failure.Message)\n" +
        "End Try\n" +
        "Await pool.Close()\n" +
        "Return 0\n" +
        "End Event\n" +
        "End Class";

    /// <summary>
    /// Any non-empty text comes back upper-cased with "!" appended, so "hello" becomes "HELLO!".
    /// Empty text throws, which the app receives as a WorkerRemoteError.
    /// </summary>
    internal const string WorkerCode =
        "Class App Inherits WorkerApplication\n" +
        "Event Run(job As WorkerJobContext) As WorkerMessage\n" +
        "If job.Message.Text = \"\" Then\n" +
        "Throw New InvalidArgumentException(\"nothing to shout\")\n" +
        "End If\n" +
        "Return New WorkerMessage(job.Message.Text.Uppercase() + \"!\")\n" +
        "End Event\n" +
        "End Class";

    /// <summary>A new command-line solution as the Studio makes it, with a Worker project Shouter that its app references.</summary>
    internal static string CreateSolution()
    {
        var solution = SolutionFactory.CreateNew("Shout");
        // Projects[0] is taken to be the command-line app project that CreateNew made.
        solution.Projects[0].Sources[0].Code = AppCode;
        var worker = SolutionFactory.CreateProject("Shouter", ProjectType.Worker);
        worker.Sources[0].Code = WorkerCode;
        solution.Projects.Add(worker);
        // Adding the Worker's Id to the app's WorkerProjectIds records the reference that the
        // summary describes.
        solution.Projects[0].BuildSettings.WorkerProjectIds.Add(worker.Id);
        // Each call gets its own uniquely named temporary directory, so runs never share solution
        // files.
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-workers-").FullName, "Shout.telsaren");
        SolutionWriter.Save(solution, path);
        return path;
    }

    /// <summary>
    /// Starts the CLI as a child process on the given solution path and collects both streams in
    /// full once it exits.
    /// </summary>
    internal static async Task<(int Exit, string Output, string Error)> RunTelsarenAsync(string solution)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each entry as a single argument, so a path containing spaces is not
        // split.
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "telsaren.dll"), "run", solution })
            start.ArgumentList.Add(argument);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        // The linked token fires when the test is cancelled or after three minutes, whichever
        // comes first.
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        using var telsaren = Process.Start(start)!;
        // Killing the entire process tree also ends any Worker processes the run started, not only
        // the CLI.
        using var kill = timeout.Token.Register(() => telsaren.Kill(entireProcessTree: true));
        // Both streams are read concurrently before waiting for exit, so a full output pipe cannot
        // block the child.
        var output = telsaren.StandardOutput.ReadToEndAsync(TestContext.Current.CancellationToken);
        var error = telsaren.StandardError.ReadToEndAsync(TestContext.Current.CancellationToken);
        await telsaren.WaitForExitAsync(TestContext.Current.CancellationToken);
        return (telsaren.ExitCode, await output, await error);
    }

    [Fact]
    public async Task RunStartsTheWorkersAndPrintsTheirResultsAndAFailedJobsError()
    {
        var (exit, output, error) = await RunTelsarenAsync(CreateSolution());

        // Standard error is the assertion message, so a non-zero exit shows what the CLI reported.
        Assert.True(exit == 0, error);
        Assert.Contains("HELLO! WORKERS!", output);
        Assert.Contains("Job failed: nothing to shout", output);
    }

    // A Worker project alone is not run: the run reports where a Worker runs, and fails.
    [Fact]
    public async Task RunOfAWorkerProjectReportsThatItRunsThroughItsApplication()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-workers-").FullName, "Shouter.telsaren");
        // This solution holds only a Worker project with no app referencing it.
        SolutionWriter.Save(SolutionFactory.CreateNew("Shouter", ProjectType.Worker), path);

        var (exit, _, error) = await RunTelsarenAsync(path);

        Assert.Equal(1, exit);
        Assert.Contains("Run Error: A Worker project runs in the command-line or desktop project that references it", error);
    }
}
