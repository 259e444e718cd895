/*
 * Drives the Project Settings window headlessly against a new solution: it clicks the window's
 * buttons by name and reads the ProjectSettingsViewModel behind it. OpenNewSolutionAsync saves a
 * fresh solution to a temporary folder and opens it in a MainWindowViewModel. Show links the
 * window's OK button to that view model's CommitProjectSettings, so the window's edits reach the
 * project only through that commit. Each test then saves through the main window and loads the
 * file again to check what was written to disk. The second test also compiles the saved project
 * and runs it in the command-line host under a French locale.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Telsaren.Compiler;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;
using Telsaren.VM;

namespace Telsaren.Studio.Tests;

// The Project Settings window as File > Project Options and the project's "Localisation..." open
// it: its edits are applied through the main window's commit and saved with the solution.
public sealed class ProjectSettingsWindowTests
{
    /// <summary>
    /// Each call gets its own temporary folder, so the tests never share a solution file. The
    /// solution is written first and then loaded from disk, so the project under test is the one
    /// the reader built. The result relies on ActiveProject being set once loading finishes.
    /// </summary>
    private static async Task<(MainWindowViewModel Window, TelsarenProject Project, string Path)> OpenNewSolutionAsync()
    {
        var path = System.IO.Path.Combine(Directory.CreateTempSubdirectory("telsaren-settings-").FullName, "Loc.telsaren");
        SolutionWriter.Save(SolutionFactory.CreateNew("Loc"), path);
        var window = new MainWindowViewModel();
        await window.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        return (window, window.ActiveProject!, path);
    }

    private static ProjectSettingsWindow Show(MainWindowViewModel window, TelsarenProject project, ProjectSettingsSection section)
    {
        // The commit callback receives the settings from before and after the edit, and always
        // applies them to the project captured here. The section argument chooses which page the
        // window shows first.
        var settings = new ProjectSettingsWindow(
            window.CreateProjectSettingsViewModel(project),
            (before, after) => window.CommitProjectSettings(project, before, after),
            section);
        settings.Show();
        return settings;
    }

    /// <summary>
    /// Raising ClickEvent runs the button's handlers without any pointer input. A misspelt name
    /// fails with a null dereference.
    /// </summary>
    private static void Click(Window window, string name) =>
        window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task TheDisplayNameIsSavedAndAnEmptyDefaultLocaleIsRefused()
    {
        var (main, project, path) = await OpenNewSolutionAsync();
        var window = Show(main, project, ProjectSettingsSection.General);

        window.FindControl<TextBox>("DisplayNameBox")!.Text = "Greeter Deluxe";
        // The empty locale is entered together with a valid display name, so the refusal also
        // shows whether anything was applied in part.
        window.FindControl<ComboBox>("DefaultLocaleBox")!.Text = "";
        Click(window, "OkButton");

        // Refused: the window stays open on the Localisation page with the reason.
        Assert.True(window.IsVisible);
        // The cast compares the enum's value with the list's selected index, which assumes the
        // pages are listed in the enum's order.
        Assert.Equal((int)ProjectSettingsSection.Localisation, window.FindControl<ListBox>("SectionList")!.SelectedIndex);
        Assert.Contains("Default locale", ((ProjectSettingsViewModel)window.DataContext!).LocalisationValidationMessage);
        // The display name typed before the refused OK stays unapplied, so a refused OK commits
        // nothing.
        Assert.Equal("", project.Metadata.Identity.DisplayName);

        // The second OK commits the display name that was typed earlier together with the
        // corrected locale.
        window.FindControl<ComboBox>("DefaultLocaleBox")!.Text = "en-GB";
        Click(window, "OkButton");
        Assert.False(window.IsVisible);
        await main.SaveSolutionCommand.ExecuteAsync(null);

        // The check reads the reloaded file rather than the project in memory.
        Assert.Equal("Greeter Deluxe", SolutionReader.Load(path).Projects[0].Metadata.Identity.DisplayName);
    }

    [AvaloniaFact]
    public async Task ALanguageAndTwoStringsAreSavedAndTheCommandLineAppPrintsTheLanguagesString()
    {
        var (main, project, path) = await OpenNewSolutionAsync();
        var window = Show(main, project, ProjectSettingsSection.Localisation);
        var settings = (ProjectSettingsViewModel)window.DataContext!;

        // After one locale is added, each row has two value columns: column 0 is the default,
        // en-GB, and column 1 is the added locale, which the assertions below read as fr-FR.
        Click(window, "AddLocalisationLocaleButton");
        Click(window, "AddLocalisationKeyButton");
        Click(window, "AddLocalisationKeyButton");
        (settings.LocalisationRows[0].Key, settings.LocalisationRows[1].Key) = ("Greeting", "Farewell");
        // Zip pairs each key row with its (default, added-locale) text, in order: Greeting gets
        // Hello and Bonjour, and Farewell gets Goodbye and Au revoir.
        foreach (var (row, values) in settings.LocalisationRows.Zip(new[] { ("Hello", "Bonjour"), ("Goodbye", "Au revoir") }))
            (row.Values[0].Value, row.Values[1].Value) = values;
        Click(window, "OkButton");
        Assert.False(window.IsVisible);
        // Single throws unless exactly one source is named App. The new Run prints the localised
        // Greeting string.
        project.Sources.Single(source => source.Name == "App").Code =
            "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\nPrint(Localise(\"Greeting\"))\nEnd Event\nEnd Class";
        await main.SaveSolutionCommand.ExecuteAsync(null);

        var solution = SolutionReader.Load(path);
        var saved = solution.Projects[0];
        Assert.Equal("Bonjour", saved.LocalisedStrings.Single(table => table.Locale == "fr-FR").Entries["Greeting"]);
        Assert.Equal("Goodbye", saved.LocalisedStrings.Single(table => table.Locale == "en-GB").Entries["Farewell"]);

        // The app runs in the command-line host, which takes its language from the environment.
        var (lang, all) = (Environment.GetEnvironmentVariable("LANG"), Environment.GetEnvironmentVariable("LC_ALL"));
        Environment.SetEnvironmentVariable("LANG", "fr_FR.UTF-8");
        // LC_ALL is set as well because it takes precedence over LANG when a POSIX locale is
        // looked up.
        Environment.SetEnvironmentVariable("LC_ALL", "fr_FR.UTF-8");
        try
        {
            // The host may be built first (`dotnet run`), so the app's line is the last one.
            Assert.Equal("Bonjour", (await RunAsync(solution, saved)).Trim().Split('\n')[^1].Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("LANG", lang);
            Environment.SetEnvironmentVariable("LC_ALL", all);
        }
    }

    // Compiles and runs the project as `telsaren run` does.
    private static async Task<string> RunAsync(TelsarenSolution solution, TelsarenProject project)
    {
        // The token comes from the xUnit test context, so cancelling the test run also stops the
        // compile and the run.
        var ct = TestContext.Current.CancellationToken;
        var sources = solution.GetCompilationSourcesWithMap(project);
        // This is a debug build whose target kind follows the project's type and whose OS is the
        // machine running the test.
        var analysis = MultiFileCompiler.Analyze(sources.Sources, ct, sources.RawSourceByFile, sources.NestedSegments,
            sources.BuiltInApiCatalog, CompilationOptions.DebugBuild with
            {
                Target = project.Type.ToCompilationTargetKind(),
                TargetOS = BuildTargetInfo.GetLocalTargetOS(),
            },
            eventHandlerSources: sources.EventHandlerSources, webLayoutDiagnostics: sources.WebLayoutDiagnostics);
        var compiled = MultiFileCompiler.EmitBytecode(analysis, ct, CompilationInstrumentation.None);
        // The errors must be empty before Function! is dereferenced by the run.
        Assert.Empty(compiled.Errors);
        var output = new StringBuilder();
        // Output can arrive from another thread, so appends are made under a lock. Error text is
        // discarded, and the result's Errors are checked instead.
        var result = await new RunService().RunAsync(
            compiled.Function!, new StudioDebugger(), text => { lock (output) output.Append(text); }, _ => { },
            onInput: null, project.BuildSettings, ct, project.Type, remoteSession: null, onConnected: null,
            appIconData: null, project.Metadata, ProjectAssetDeployment.CollectResources(solution, project, null), progress: null,
            webLayoutManifest: null, webProject: null, canvasClient: null, webImageAssets: null,
            onWebAppLaunchUrlChanged: null, onOperatingSystemMessage: null, mobileRequest: null,
            simulatorRequest: null, webDeployment: null);
        Assert.Empty(result.Errors);
        return output.ToString();
    }
}
