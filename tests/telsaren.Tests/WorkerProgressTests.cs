/*
 * Builds a solution whose app lists a Worker project, saves it to a temp folder, and runs it with
 * TelsarenRunWorkerTests.RunTelsarenAsync. It then deletes the folder and checks the printed text.
 * The app submits four jobs one at a time, awaiting each before the next, and appends every
 * progress report and result to Heard.
 */
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace telsaren.Tests;

// A Worker that reports progress twice a job: `telsaren run` of its application hears both reports,
// in order, before each job's result.
public sealed class WorkerProgressTests
{
    /// <summary>
    /// The handler is attached only after Submit returns, yet the test expects both reports of
    /// every job in Heard.
    /// </summary>
    private const string AppCode =
        "Class App Inherits CommandLineApplication\n" +
        "Property Heard As String = \"\"\n" +
        "Sub OnProgress(message As WorkerMessage)\n" +
        "Heard = Heard + message.Text + \";\"\n" +
        "End Sub\n" +
        "Async Event Run(args() As String) As Integer\n" +
        "Var pool As New WorkerPool(Workers.Counter)\n" +
        "Await pool.Start()\n" +
        "For i As Integer = 1 To 4\n" +
        "Var job As WorkerJob = pool.Submit(\"job\" + i.ToString(\"0\"))\n" +
        "AddHandler job.Progress, AddressOf OnProgress\n" +
        "Var result As WorkerMessage = Await job.Completion\n" +
        "Heard = Heard + result.Text + \";\"\n" +
        "Next\n" +
        "Print(Heard)\n" +
        "Await pool.Close()\n" +
        "Return 0\n" +
        "End Event\n" +
        "End Class";

    /// <summary>
    /// Each job reports its text plus half, then its text plus done, and returns its text
    /// uppercased.
    /// </summary>
    private const string WorkerCode =
        "Class App Inherits WorkerApplication\n" +
        "Event Run(job As WorkerJobContext) As WorkerMessage\n" +
        "job.ReportProgress(job.Message.Text + \" half\")\n" +
        "job.ReportProgress(job.Message.Text + \" done\")\n" +
        "Return New WorkerMessage(job.Message.Text.Uppercase())\n" +
        "End Event\n" +
        "End Class";

    [Fact]
    public async Task EachJobsTwoProgressReportsArriveInOrderBeforeItsResult()
    {
        var solution = SolutionFactory.CreateNew("Count");
        solution.Projects[0].Sources[0].Code = AppCode;
        var worker = SolutionFactory.CreateProject("Counter", ProjectType.Worker);
        worker.Sources[0].Code = WorkerCode;
        solution.Projects.Add(worker);
        solution.Projects[0].BuildSettings.WorkerProjectIds.Add(worker.Id);
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-progress-").FullName, "Count.telsaren");
        SolutionWriter.Save(solution, path);

        var (exit, output, error) = await TelsarenRunWorkerTests.RunTelsarenAsync(path);
        // The folder is removed before the asserts, so a failing assert does not leave it behind.
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);

        Assert.True(exit == 0, error);
        // For i = 1 the expected piece is job1 half;job1 done;JOB1;, and the four pieces must
        // appear in order as one unbroken run.
        Assert.Contains(string.Concat(Enumerable.Range(1, 4).Select(i => $"job{i} half;job{i} done;JOB{i};")), output);
    }
}
