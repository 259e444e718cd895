/*
 * Sends the first argument to the run or test path and turns each outcome into an exit code: 2 for
 * an argument mistake, 1 for a load, compile, deploy, run or test failure, and 0 when nothing
 * failed. Both paths start from LoadSolution and print problems to standard error through
 * WriteErrors, which leaves standard output for the app's own output or the test report. The token
 * from the single CancellationTokenSource made in RunAsync goes to every compile, deploy and run
 * call. The run path analyses the sources, emits bytecode, stages worker, asset and plug-in
 * resources, then runs on the VM or the C# backend. The test path compiles and runs each project's
 * tests in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.VM;

/// <summary>
/// The `telsaren` command line. `run` builds a solution's application project and runs it the way
/// the Studio's Run does (RunService), printing the app's output; `test` compiles each project's
/// tests and runs them through the Test Host the way the Test Explorer does (TestHostBroker),
/// printing TestResultRenderer's report. The exit code is 0 when the service reports success.
/// </summary>
internal static class TelsarenCli
{
    /// <summary>
    /// WriteUsage prints this to standard error; the descriptions are aligned by hand, so a new
    /// command line needs the same padding.
    /// </summary>
    private const string Usage =
        "Usage: telsaren <command> [solution] [options]\n" +
        "\n" +
        "Commands:\n" +
        "  run [solution]                       Build the solution's application and run it.\n" +
        "  test [solution] [--filter <name>]    Run the solution's tests; --filter keeps the tests whose\n" +
        "                                       full name matches (* and ? globs; may be repeated).\n" +
        "\n" +
        "The solution is a solution file or folder; without one, the current folder.\n";

    public static async Task<int> RunAsync(string[] args)
    {
        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel stops Ctrl+C from ending the process, so the cancelled token reaches
        // the running work and the command still returns its exit code.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        // FirstOrDefault gives null when there are no arguments, so that case falls to the last
        // arm and prints the usage without an unknown-command line; args[1..] is empty when the
        // command stands alone.
        return args.FirstOrDefault() switch
        {
            "run" => await RunApplicationAsync(args[1..], cancellation.Token),
            "test" => await RunTestsAsync(args[1..], cancellation.Token),
            var command => WriteUsage(command),
        };
    }

    private static int WriteUsage(string? command)
    {
        if (command is not null)
            Console.Error.WriteLine($"Unknown command '{command}'.");
        Console.Error.Write(Usage);
        // Exit code 2 keeps argument mistakes apart from the 1 that build, run and test failures
        // return.
        return 2;
    }

    private static async Task<int> RunApplicationAsync(string[] args, CancellationToken ct)
    {
        // run takes at most a solution path; for example `run a b` prints "Unknown command 'run a
        // b'." with the usage.
        if (args.Length > 1)
            return WriteUsage("run " + string.Join(' ', args));
        if (LoadSolution(args.FirstOrDefault()) is not { } solution)
            return 1;
        // The project whose id is the solution's application id comes first; when no project has
        // that id, the first project is run instead.
        var project = solution.Projects.FirstOrDefault(p => p.Id == solution.ApplicationProjectId)
            ?? solution.Projects.FirstOrDefault();
        if (project is null)
        {
            Console.Error.WriteLine("The solution has no project to run.");
            return 1;
        }

        // The result is used twice: its sources feed the compiler, and its NestedSegments later
        // let WriteErrors point each error at the file and line the editor shows.
        var sources = solution.GetCompilationSourcesWithMap(project);
        var analysis = MultiFileCompiler.Analyze(
            sources.Sources,
            ct,
            sources.RawSourceByFile,
            sources.NestedSegments,
            sources.BuiltInApiCatalog,
            CompilationOptions.DebugBuild with
            {
                Target = project.Type.ToCompilationTargetKind(),
                TargetOS = BuildTargetInfo.GetLocalTargetOS(),
            },
            eventHandlerSources: sources.EventHandlerSources,
            webLayoutDiagnostics: sources.WebLayoutDiagnostics);
        var compiled = MultiFileCompiler.EmitBytecode(analysis, ct, CompilationInstrumentation.None);
        // A missing function or any reported error stops here, before any worker, asset or plug-in
        // is staged.
        if (compiled.Function is null || compiled.Errors.Count > 0)
        {
            WriteErrors(compiled.Errors, sources.NestedSegments);
            return 1;
        }

        // The Worker projects the application references are staged beside it, as the Studio's Run does.
        var workers = WorkerDeploymentBuilder.Build(solution, project, true, ct);
        // Worker errors are printed without the nested-segment map.
        if (!workers.Success)
        {
            WriteErrors(workers.Errors);
            return 1;
        }

        // As the Studio's Run: on the project's runtime backend, with its assets and the plug-ins it
        // references staged beside it, a Web project in the web host.
        var backend = new RunService().ResolveBackend(project);
        // The backend's log line goes to standard error, so standard output carries only the app's
        // output.
        Console.Error.WriteLine(backend.LogMessage);
        var isWeb = project.Type == ProjectType.Web;
        // Only a Web project tries to build a web installation, and the result may be null; the
        // final argument of the run call uses ?. so a null passes through.
        var webInstallation = isWeb ? WebInstallationDeploymentBuilder.TryBuild(project) : null;
        var deployResources = ProjectAssetDeployment.CollectResources(solution, project, webInstallation);
        // One list collects project assets, worker outputs and then plug-ins, and it is handed to
        // whichever backend runs the app.
        deployResources.AddRange(workers.Resources);
        WebCanvasClientCompiler.Result? canvasClient;
        try
        {
            deployResources.AddRange(PluginDeploymentBuilder.BuildResources(solution, project));
            canvasClient = isWeb ? WebCanvasClientCompiler.Compile(solution, project, true, ct) : null;
        }
        catch (InvalidOperationException ex)
        {
            WriteErrors([new CompilationError("Run Error", ex.Message, "", 0, 0)]);
            return 1;
        }
        // This matches only a canvas client result that exists and failed; a non-Web project's
        // null result passes.
        if (canvasClient is { Success: false })
        {
            WriteErrors(canvasClient.Errors, sources.NestedSegments);
            return 1;
        }
        // The C# backend takes the checked programme rather than the bytecode function, so that
        // path branches off here with the resources already collected.
        if (backend.Backend == OperationBackend.CSharp)
            return await RunCompiledAsync(project, compiled.Programme, deployResources, sources.NestedSegments, ct);

        // The VM path hands RunService the bytecode function and the console writers; the Web-only
        // arguments are null for other project types, and the callback prints any non-null address
        // it receives.
        var result = await new RunService().RunAsync(
            compiled.Function,
            null!,
            Console.Out.Write,
            Console.Error.Write,
            null,
            project.BuildSettings,
            ct,
            project.Type,
            null,
            null,
            project.AppIconData,
            project.Metadata,
            deployResources,
            null,
            isWeb ? sources.WebLayoutManifest : null,
            isWeb ? project : null,
            canvasClient,
            isWeb ? ProjectAssetDeployment.CollectWebImageAssets(solution, project) : null,
            url => { if (url is not null) Console.WriteLine($"The web app is running at {url}"); },
            null,
            null,
            null,
            webInstallation?.Deployment);
        // Errors are printed on success too; an empty list prints nothing and gives exit code 0.
        WriteErrors(result.Errors, sources.NestedSegments);
        return result.Errors.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs a command-line project on the C# backend as the Studio's Run does: its checked
    /// programme compiled to an image, run in the command-line host with its resources beside it.
    /// </summary>
    private static async Task<int> RunCompiledAsync(
        TelsarenProject project, CheckedProgramme? programme, List<DeployResource> resources,
        Dictionary<string, List<NestedSourceSegment>> nestedSegments, CancellationToken ct)
    {
        RunResult result;
        try
        {
            // Anything but a Command Line project with a checked programme is raised as
            // InvalidOperationException, so the catch below reports it like any other run error.
            if (project.Type != ProjectType.CommandLine || programme is null)
                throw new InvalidOperationException("C# execution currently supports Command Line projects only.");
            var image = CompiledOperationCompiler.Build(programme, Telsaren.CompiledRuntime.CompiledInstrumentation.None, ct);
            // The built image is bound to the project's build settings, metadata and staged
            // resources before the host runs it.
            var artifact = new CompiledOperationInputs(project.BuildSettings, project.Metadata, resources).Bind(image, null);
            result = await new RunService().RunAsync(artifact, Console.Out.Write, Console.Error.Write, ct, null, null, null);
        }
        catch (CompiledOperationException ex)
        {
            // A CompiledOperationException carries its own error list, which is reported as it
            // stands.
            result = new RunResult(ex.Errors, false);
        }
        catch (InvalidOperationException ex)
        {
            result = new RunResult([new CompilationError("Run Error", ex.Message, "", 0, 0)], false);
        }
        // The success path and both catch paths all end here, so every error gets the same
        // remapping and exit-code rule.
        WriteErrors(result.Errors, nestedSegments);
        return result.Errors.Count == 0 ? 0 : 1;
    }

    private static async Task<int> RunTestsAsync(string[] args, CancellationToken ct)
    {
        var filters = new List<string>();
        string? path = null;
        // Arguments are read left to right: --filter takes the next argument, the first non-option
        // is the solution path, and anything else (a second path, an unknown option, or --filter
        // as the last argument) is a usage error; `test Sln --filter A* --filter B` gives path Sln
        // and filters A* and B.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--filter" && i + 1 < args.Length)
                filters.Add(args[++i]);
            else if (!args[i].StartsWith("--", StringComparison.Ordinal) && path is null)
                path = args[i];
            else
                return WriteUsage("test " + string.Join(' ', args));
        }
        if (LoadSolution(path) is not { } solution)
            return 1;
        // The Test Host is located once, before any project compiles; when it cannot be found, the
        // command stops and prints the locator's reason.
        if (!TestHostLocator.TryLocate(out var hostSpec, out var hostFailure))
        {
            Console.Error.WriteLine(hostFailure);
            return 1;
        }

        var compiler = new TestCompilationService();
        // One broker serves every project, and each project runs from its own snapshot.
        var broker = new TestHostBroker(hostSpec);
        bool anyTestsRun = false;
        bool succeeded = true;
        // Mobile projects are skipped; a project that fails to compile marks the run as failed,
        // but the loop goes on, so the errors of every project are shown.
        foreach (var project in solution.Projects.Where(p => p.Type != ProjectType.Mobile))
        {
            var compilation = compiler.Compile(solution, project, ct);
            if (!compilation.Succeeded)
            {
                Console.Error.WriteLine($"Tests in {project.Name} did not compile.");
                WriteErrors(compilation.Errors);
                succeeded = false;
                continue;
            }

            // A project whose selection comes out empty is skipped without output and does not
            // count as a project that ran tests.
            var selected = TestSelection.Filter(compilation.Manifest!.Tests, filters);
            if (selected.Count == 0)
                continue;
            anyTestsRun = true;
            // await using disposes each snapshot at the end of its own iteration, before the next
            // project is compiled.
            await using var snapshot = await CompiledOperationCompiler.CreateTestSnapshotAsync(compilation, OperationBackend.Vm, false, ct);
            var summary = await broker.RunAsync(snapshot, new TestRunRequest(selected.Select(test => test.StableId).ToArray()), ct);
            // The report is given the total number of tests in the manifest, not only the selected
            // ones, together with the summary of the tests that ran.
            TestResultRenderer.WriteHuman(Console.Out, project.Name, compilation.Manifest.Tests.Count, summary);
            // &= keeps the result false once any project has failed.
            succeeded &= summary.Succeeded;
        }

        // Having nothing to run counts as a failure, so a misspelled filter can't pass as a
        // successful run; the message tells an empty selection apart from a filter that matched
        // nothing.
        if (!anyTestsRun)
        {
            Console.Error.WriteLine(filters.Count == 0 ? "No tests were discovered." : "No tests matched the requested selection.");
            return 1;
        }
        return succeeded ? 0 : 1;
    }

    /// <summary>
    /// Reads the solution at path (a file or a folder), or in the current folder: the folder itself
    /// or its one solution file. A failure is reported and gives null.
    /// </summary>
    private static TelsarenSolution? LoadSolution(string? path)
    {
        // Without a path, a folder holding exactly one .telsaren file loads that file; with none
        // or several, for example two solution files, the folder itself is loaded.
        if (path is null)
        {
            var current = Directory.GetCurrentDirectory();
            var files = Directory.GetFiles(current, "*.telsaren");
            path = files.Length == 1 ? files[0] : current;
        }
        try
        {
            // Any exception from reading is printed and becomes null, which both callers turn into
            // exit code 1.
            return SolutionReader.Load(Path.GetFullPath(path));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"The solution at {path} could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Prints each error; with the compiled sources' nested segments, at the file and line the
    /// Studio's code editor shows (a window's code, not its generated layout).
    /// </summary>
    private static void WriteErrors(IEnumerable<CompilationError> errors,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null)
    {
        foreach (var error in errors)
        {
            // The file and line are remapped before printing, while the column is printed as
            // reported; an empty file prints only the phase and message, and otherwise the error
            // prints as file(line,column): phase: message.
            var (file, line) = CompilationSourceMapper.RemapToOriginalSource(error.File, error.Line, nestedSegments);
            Console.Error.WriteLine(string.IsNullOrEmpty(file)
                ? $"{error.Phase}: {error.Message}"
                : $"{file}({line},{error.Column}): {error.Phase}: {error.Message}");
        }
    }
}
