/*
 * Tests the Switch Branch command against the real git executable, run in a temporary folder. Git
 * starts git with its arguments added one by one and returns standard output after the process
 * exits. WaitUntil pumps the UI dispatcher every 50 ms until its condition holds or 30 seconds
 * pass, returning quietly either way, so the caller's assertion reports a timeout. The test saves
 * the solution as a package, checks the command is disabled there, turns the package folder into a
 * repository with two branches, refreshes, and picks a branch through a replaced dialog callback.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

public sealed class SwitchBranchTests
{
    private static string Git(string directory, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        // Only standard output is redirected; reading it to the end before WaitForExit keeps a
        // full pipe from stalling git.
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

    // Source Control > Switch Branch… stays disabled while the solution's folder is no Git
    // repository; once the folder holds a repository with a second branch, Refresh enables it, and
    // choosing that branch checks it out.
    [AvaloniaFact]
    public async Task SwitchBranchIsDisabledWithoutARepositoryAndSwitchesOnceOneHasAnotherBranch()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-switch-").FullName;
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
            // Saves the solution as a package inside a Hello subfolder; that subfolder, not the
            // temporary root, becomes the repository below.
            await vm.SaveSolutionAsAsync(package, false);
            var switchItem = window.FindControl<MenuItem>("SwitchSourceControlMenuItem")!;
            // The Source Control menu stands open, as the user sees it.
            ((MenuItem)switchItem.Parent!).IsSubMenuOpen = true;

            await vm.RefreshGitStatusCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.False(vm.SwitchGitBranchCommand.CanExecute(null));
            // IsEffectivelyEnabled is checked alongside CanExecute, so the menu item's link to the
            // command is tested, not just the command.
            Assert.False(switchItem.IsEffectivelyEnabled);

            var repository = Path.GetDirectoryName(package)!;
            Git(repository, "init", "-q", "-b", "main");
            Git(repository, "add", "-A");
            // User name and email are passed with -c for this one commit, so it does not depend on
            // the machine's git configuration.
            Git(repository, "-c", "user.name=Tester", "-c", "user.email=tester@example.invalid", "commit", "-q", "-m", "First");
            // Creates other at the same commit without checking it out, so main stays the current
            // branch.
            Git(repository, "branch", "other");
            await vm.RefreshGitStatusCommand.ExecuteAsync(null);
            await WaitUntil(() => vm.SwitchGitBranchCommand.CanExecute(null));
            // GitStatusToolTip is the assertion's message, shown if the item is still disabled.
            Assert.True(switchItem.IsEffectivelyEnabled, vm.GitStatusToolTip);
            ((MenuItem)switchItem.Parent!).IsSubMenuOpen = false;

            // Replaces the dialog: it picks the single branch marked CanSwitch and returns its
            // full reference name; Single fails if none or several are offered.
            vm.RequestSwitchGitBranchDialog = request => Task.FromResult<GitBranchDialogSelection?>(
                new(request.Branches.Single(choice => choice.CanSwitch).Branch.FullReferenceName));
            await vm.SwitchGitBranchCommand.ExecuteAsync(null);
            Assert.Equal("Switched to branch other", vm.StatusText);
            // Asks git itself, so the check covers the working copy, not only the Studio's status
            // text.
            Assert.Equal("other", Git(repository, "branch", "--show-current").Trim());
            window.Close();
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
            Directory.Delete(folder, recursive: true);
        }
    }
}
