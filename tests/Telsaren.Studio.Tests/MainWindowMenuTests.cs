using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LlmProviderStandIn;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Editor;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

public sealed class MainWindowMenuTests
{
    private static string Git(string directory, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    // Source Control as the window's menu runs it: Set Up Repository on a solution not yet saved
    // as a package saves it (the Save As the window asks for) and commits it; an edited line is
    // marked; Commit… with a message commits it, an empty message is refused; a new branch is
    // created and checked out.
    [AvaloniaFact]
    public async Task ANewSolutionIsPutUnderGitAndItsEditIsMarkedAndCommittedOnANewBranch()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-git-").FullName;
        StudioPaths.AppDataOverride = Path.Combine(folder, "data");
        try
        {
            var path = Path.Combine(folder, "Hello.telsaren");
            SolutionWriter.Save(SolutionFactory.CreateNew("Hello"), path);
            var vm = new MainWindowViewModel();
            var window = new MainWindow { DataContext = vm };
            window.Show();
            await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
            var package = Path.Combine(folder, "Hello", "Hello.objosln");
            vm.RequestSaveSolutionForGitSetup = () => vm.SaveSolutionAsAsync(package, false);
            vm.RequestGitRepositorySetupDialog = request => Task.FromResult<GitRepositorySetupDialogSelection?>(
                new(request.InitialBranchName, "Tester", "tester@example.invalid", "First"));

            // A menu item is clicked once it is enabled (the Git state of the opened solution read).
            async Task Choose(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command)
            {
                await WaitUntil(() => command.CanExecute(null));
                Assert.True(command.CanExecute(null));
                await command.ExecuteAsync(null);
            }
            await Choose(vm.SetUpGitRepositoryCommand);

            var repository = Path.GetDirectoryName(package)!;
            Assert.True(Directory.Exists(repository), vm.StatusText);
            Assert.Equal("First", Git(repository, "log", "--format=%s").Trim());
            var source = vm.CurrentSolution!.Projects[0].Sources[0];
            vm.OpenFile(source);
            var tab = Assert.IsType<ItemTabViewModel>(vm.ActiveTab);
            tab.ActiveDocument!.Insert(tab.ActiveDocument.TextLength, "\nPrint(\"Second\")");
            await WaitUntil(() => vm.GetGitLineChange(source, tab.GetSourceLine(2)) != GitLineChangeKind.Unchanged);
            Assert.Equal(GitLineChangeKind.Added, vm.GetGitLineChange(source, tab.GetSourceLine(2)));
            Assert.Equal(GitLineChangeKind.Unchanged, vm.GetGitLineChange(source, tab.GetSourceLine(1)));
            Assert.Single(window.GetVisualDescendants().OfType<TelsarenCodeEditor>().Single().TextEditor.TextArea.LeftMargins.OfType<GitChangeMargin>());

            GitCommitDialogSelection? answer = null;
            vm.RequestCommitChangesDialog = request => Task.FromResult<GitCommitDialogSelection?>(answer! with { SelectedKeys = [.. request.LogicalItems.Select(item => item.Key)] });
            answer = new GitCommitDialogSelection([], "");
            await Choose(vm.CommitGitChangesCommand);
            Assert.Equal("Select at least one changed item and enter a commit message.", vm.StatusText);
            answer = new GitCommitDialogSelection([], "Second line");
            await Choose(vm.CommitGitChangesCommand);
            Assert.Equal("Selected Studio changes committed", vm.StatusText);
            Assert.Equal(["Second line", "First"], Git(repository, "log", "--format=%s").Trim().Split('\n'));

            vm.RequestCreateGitBranchDialog = _ => Task.FromResult<GitCreateBranchDialogSelection?>(new("feature"));
            await Choose(vm.CreateGitBranchCommand);
            Assert.Equal("feature", Git(repository, "branch", "--show-current").Trim());
            window.Close();
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
            Directory.Delete(folder, recursive: true);
        }
    }

    // Run Remotely as the Run menu starts it, on a remote debugger (here a listener that answers
    // the deployment and sends the app's output and end as the Remote Debugger does): each line the
    // app prints reaches the output once, and the status bar's message ends on Finished.
    [AvaloniaFact]
    public async Task RunRemotelyShowsEachLineOfTheAppsOutputOnce()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-remote-").FullName;
        StudioPaths.AppDataOverride = Path.Combine(folder, "data");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var debugger = Task.Run(async () =>
            {
                using var connection = await listener.AcceptTcpClientAsync();
                var stream = connection.GetStream();
                var envelope = await DeploymentProtocol.ReadEnvelopeAsync(stream, CancellationToken.None);
                await DeploymentProtocol.WriteResponseAsync(stream, new DeploymentResponse { Success = true }, CancellationToken.None);
                // The app starts once the Studio has sent its breakpoints and watchpoints.
                while (DebugProtocolSerializer.ReadMessage(stream) is not SetWatchpointsCommand) { }
                DebugProtocolSerializer.WriteMessage(stream, new OutputEvent { Text = "Hello, world!\n" });
                DebugProtocolSerializer.WriteMessage(stream, new TerminatedEvent { ExitCode = 0 });
                return envelope.AppName;
            });
            var path = Path.Combine(folder, "Hello.telsaren");
            SolutionWriter.Save(SolutionFactory.CreateNew("Hello"), path);
            var vm = new MainWindowViewModel();
            await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
            var output = new StringBuilder();
            vm.WriteTerminalOutput += text => output.Append(text);
            var target = new RemoteTarget { Name = "Debugger", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };

            await vm.RunRemotelyCommand.ExecuteAsync(new RunTargetItem(target.Name, target));

            Assert.Equal("Hello", await debugger);
            await WaitUntil(() => output.ToString().Contains("Hello, world!"));
            Assert.Single(output.ToString().Split('\n'), line => line == "Hello, world!");
            Assert.Equal("Finished", vm.StatusText);
        }
        finally
        {
            listener.Stop();
            StudioPaths.AppDataOverride = null;
            Directory.Delete(folder, recursive: true);
        }
    }

    // An AI connection and a remote target as a new user adds them in Settings (opened on the saved
    // preferences): Add Connection, its base URL pointed at the provider stand-in, Use Connection;
    // Add Target. The chat panel then answers two messages and keeps the conversation in the
    // Studio's data folder.
    [AvaloniaFact]
    public async Task SettingsAddsAConnectionTheChatAnswersOnAndARemoteTarget()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-ai-").FullName;
        StudioPaths.AppDataOverride = folder;
        using var provider = ProviderStandIn.Start();
        try
        {
            var preferences = PreferencesService.Load();
            var window = new SettingsWindow(preferences, AppearanceThemes.All, preferences.Theme,
                StudioLicensing.CreateLicenseService());
            window.Show();
            void Click(string name) => window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Click("AiAddConnectionButton");
            var baseUrl = window.FindControl<TextBox>("AiBaseUrlBox")!;
            baseUrl.Focus();
            baseUrl.Text = provider.BaseUrl;
            window.FindControl<TextBox>("AiConnectionNameBox")!.Focus();
            Click("AiUseConnectionButton");
            Click("AddRemoteTargetButton");
            window.Close();

            var saved = PreferencesService.Load();
            Assert.Equal(provider.BaseUrl, saved.AiSettings.ActiveConnection?.BaseUrl);
            Assert.Single(saved.RemoteTargets);
            var chat = new ChatPanelViewModel(new MainWindowViewModel());
            foreach (var question in new[] { "What does App print?", "And the other sources?" })
            {
                chat.InputText = question;
                await chat.SendMessageCommand.ExecuteAsync(null);
            }
            var replies = chat.Messages.Where(message => message.Role == ChatRole.Assistant).ToList();
            Assert.Equal(2, replies.Count);
            Assert.All(replies, reply => Assert.False(string.IsNullOrWhiteSpace(reply.Content)));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Conversations")));
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
            Directory.Delete(folder, recursive: true);
        }
    }

    // Help > Documentation opens the bundled documentation in its window, and the status bar shows
    // the message the command leaves.
    [AvaloniaFact]
    public void HelpDocumentationOpensItsWindowAndTheStatusBarShowsItsMessage()
    {
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        vm.OpenDocumentationCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var documentation = Assert.Single(window.OwnedWindows.OfType<DocumentationWindow>());
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Opening documentation...");
        documentation.Close();
        window.Close();
    }

    // Add Project opens on the type its request names: a Worker default shows the application
    // picker, and OK returns a Worker that joins the default application.
    [AvaloniaFact]
    public void AddProjectOpensOnTheRequestedWorkerTypeWithItsApplicationPicker()
    {
        var dialog = new AddProjectDialog(new AddProjectDialogRequest(
            ["App"], ProjectType.Worker, [new AddProjectApplicationOption("app-1", "App")], "app-1"));
        dialog.Show();

        Assert.Equal("Worker", ((ComboBoxItem)dialog.FindControl<ComboBox>("ProjectTypeCombo")!.SelectedItem!).Content);
        Assert.True(dialog.FindControl<StackPanel>("WorkerApplicationPanel")!.IsVisible);
        dialog.FindControl<TextBox>("ProjectNameBox")!.Text = "Cruncher";
        dialog.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal((true, ProjectType.Worker, "app-1"), (dialog.Confirmed, dialog.SelectedType, dialog.SelectedApplicationProjectId));
    }
}
