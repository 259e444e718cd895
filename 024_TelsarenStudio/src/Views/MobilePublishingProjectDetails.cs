/*
 * Helps the mobile publishing UI send the user to project settings. One method builds a panel
 * listing export diagnostics with a button that awaits a caller-supplied callback. The other opens
 * the settings dialog for the current application project and commits edits only when the same
 * solution and project are still loaded.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telsaren.Studio.Views;

internal static class MobilePublishingProjectDetails
{
    internal static StackPanel CreateRequiredPanel(IReadOnlyList<MobileExportDiagnostic> problems, Func<Task> open)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new SelectableTextBlock
        {
            Text = "Complete your app’s details before publishing",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        foreach (var problem in problems)
            panel.Children.Add(new SelectableTextBlock { Text = problem.Message, TextWrapping = TextWrapping.Wrap });
        var button = new Button { Content = "Open Project Settings…", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // The button has no handling of its own; it awaits whatever the caller passed, such as
        // OpenAsync.
        button.Click += async (_, _) => await open();
        panel.Children.Add(button);
        return panel;
    }

    internal static async Task OpenAsync(MainWindowViewModel vm, Window owner)
    {
        // If no application project or solution is loaded, the method returns without showing a
        // dialog.
        if (vm.ApplicationProject is not { } project || vm.CurrentSolution is not { } solution)
            return;
        var settings = new ProjectSettingsWindow(
            vm.CreateProjectSettingsViewModel(project),
            (before, after) =>
            {
                // The commit is dropped if another solution or project was loaded while the dialog
                // was open.
                if (ReferenceEquals(vm.CurrentSolution, solution) && ReferenceEquals(vm.ApplicationProject, project))
                    vm.CommitProjectSettings(project, before, after);
            },
            ProjectSettingsSection.General,
            null);
        // The dialog is modal to the owner, and the task finishes when it closes.
        await settings.ShowDialog(owner);
    }
}
