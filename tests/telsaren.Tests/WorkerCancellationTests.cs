/*
 * Checks that a single Worker process runs jobs one at a time, even when a cancelled job keeps
 * running after its cancel. The test saves an app and a Worker solution, runs it through
 * RunTelsarenAsync and deletes the temporary directory. It then checks that the second job saw no
 * other active job.
 */
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace telsaren.Tests;

// A Worker job that winds down for a while after it is cancelled: `telsaren run` of its application
// cancels it and submits the next job to the same single Worker process, which runs only once the
// cancelled job has ended.
public sealed class WorkerCancellationTests
{
    /// <summary>
    /// The app waits in 20-millisecond polls until the first progress report arrives, so Cancel is
    /// only called once the long job is running. Only after that does it submit the second job.
    /// </summary>
    private const string AppCode =
        "Class App Inherits CommandLineApplication\n" +
        "Property Started As Boolean = False\n" +
        "Sub OnProgress(message As WorkerMessage)\n" +
        "Started = True\n" +
        "End Sub\n" +
        "Async Event Run(args() As String) As Integer\n" +
        "Var pool As New WorkerPool(Workers.Winder)\n" +
        "Await pool.Start()\n" +
        "Var first As WorkerJob = pool.Submit(\"long\")\n" +
        "AddHandler first.Progress, AddressOf OnProgress\n" +
        "While Not Started\n" +
        "Await Task.Delay(Duration.FromMilliseconds(20))\n" +
        "Wend\n" +
        "first.Cancel()\n" +
        "Var second As WorkerJob = pool.Submit(\"short\")\n" +
        "Var result As WorkerMessage = Await second.Completion\n" +
        "Print(\"second ran \" + result.Text)\n" +
        "Await pool.Close()\n" +
        "Return 0\n" +
        "End Event\n" +
        "End Class";

    /// <summary>
    /// Active counts the jobs running in this Worker, and alone records whether it was 1 when this
    /// job started. A "long" job spins until cancellation and then spins for a further 1.5 in
    /// System.Ticks. A job that overlaps it therefore replies "beside the cancelled job".
    /// </summary>
    private const string WorkerCode =
        "Class App Inherits WorkerApplication\n" +
        "Property Active As Integer = 0\n" +
        "Event Run(job As WorkerJobContext) As WorkerMessage\n" +
        "Active = Active + 1\n" +
        "Var alone As Boolean = Active = 1\n" +
        "If job.Message.Text = \"long\" Then\n" +
        "Var token As CancellationToken = job.CancellationToken\n" +
        "job.ReportProgress(\"started\")\n" +
        "While Not token.IsCancellationRequested\n" +
        "Wend\n" +
        "Var windDownEnds As Double = System.Ticks + 1.5\n" +
        "While System.Ticks < windDownEnds\n" +
        "Wend\n" +
        "End If\n" +
        "Active = Active - 1\n" +
        "If alone Then\n" +
        "Return New WorkerMessage(\"alone\")\n" +
        "End If\n" +
        "Return New WorkerMessage(\"beside the cancelled job\")\n" +
        "End Event\n" +
        "End Class";

    [Fact]
    public async Task AJobSubmittedAfterACancelRunsOnlyOnceTheCancelledJobHasEnded()
    {
        var solution = SolutionFactory.CreateNew("Wind");
        solution.Projects[0].Sources[0].Code = AppCode;
        var worker = SolutionFactory.CreateProject("Winder", ProjectType.Worker);
        worker.Sources[0].Code = WorkerCode;
        solution.Projects.Add(worker);
        solution.Projects[0].BuildSettings.WorkerProjectIds.Add(worker.Id);
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-cancel-").FullName, "Wind.telsaren");
        SolutionWriter.Save(solution, path);

        var (exit, output, error) = await TelsarenRunWorkerTests.RunTelsarenAsync(path);
        // The directory is deleted before the asserts, so a failing assertion still leaves it
        // removed.
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);

        Assert.True(exit == 0, error);
        // "alone" shows the second job started only after the cancelled job had decremented
        // Active.
        Assert.Contains("second ran alone", output);
    }
}
