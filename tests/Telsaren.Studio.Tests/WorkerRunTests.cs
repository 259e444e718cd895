/*
 * Runs a command-line app that uses a Worker project through MainWindowViewModel's Run, collecting
 * terminal output and errors in one list. AppCode starts a pool of the Shouter worker, submits two
 * jobs, and prints their results joined by a space. It then submits an empty message and catches
 * the WorkerRemoteError. WorkerCode uppercases each message and adds an exclamation mark, throwing
 * for empty text. The worker is tied to the app by adding its Id to the app project's
 * WorkerProjectIds.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

// Workers from the Studio's Run: a command-line app whose solution holds a Worker project starts a
// pool, prints the two results the Worker computed and the error of the job the Worker failed; the
// run's output is what the Studio hands its terminal.
public sealed class WorkerRunTests
{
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

    private const string WorkerCode =
        "Class App Inherits WorkerApplication\n" +
        "Event Run(job As WorkerJobContext) As WorkerMessage\n" +
        "If job.Message.Text = \"\" Then\n" +
        "Throw New InvalidArgumentException(\"nothing to shout\")\n" +
        "End If\n" +
        "Return New WorkerMessage(job.Message.Text.Uppercase() + \"!\")\n" +
        "End Event\n" +
        "End Class";

    [AvaloniaFact]
    public async Task RunStartsTheWorkersAndTheAppPrintsTheirResultsAndAFailedJobsError()
    {
        var solution = SolutionFactory.CreateNew("Shout");
        solution.Projects[0].Sources[0].Code = AppCode;
        // The project name matches Workers.Shouter in AppCode.
        var worker = SolutionFactory.CreateProject("Shouter", ProjectType.Worker);
        worker.Sources[0].Code = WorkerCode;
        solution.Projects.Add(worker);
        solution.Projects[0].BuildSettings.WorkerProjectIds.Add(worker.Id);
        var window = new MainWindowViewModel();
        var output = new List<string>();
        window.WriteTerminalOutput += output.Add;
        window.WriteTerminalError += output.Add;
        await window.LoadSolutionForOpeningAsync(solution, CancellationToken.None);

        await window.RunCommand.ExecuteAsync(null);
        // Runs any output writes still queued on the dispatcher before the output is read.
        Dispatcher.UIThread.RunJobs();

        var printed = string.Concat(output);
        // hello and workers come back as HELLO! and WORKERS!, joined by the space AppCode prints
        // between them.
        Assert.Contains("HELLO! WORKERS!", printed);
        // The failure's message is the text the worker threw for the empty job.
        Assert.Contains("Job failed: nothing to shout", printed);
    }
}
