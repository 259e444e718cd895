/*
 * Sets up the add-project dialog from a request. It fills the worker-application combo, keeps the
 * OK button tied to whether the name is valid, and maps the project-type combo to SelectedType and
 * SelectedApplicationProjectId. It records the result when OK or Cancel closes the window, and the
 * caller reads the result properties afterwards.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Views;

/// <summary>
/// Dialog for adding a new project to the solution.
/// </summary>
public partial class AddProjectDialog
{
    public AddProjectDialog(AddProjectDialogRequest request)
    {
        InitializeComponent();

        // Index 0 always holds the null choice, so a worker project can be left without an
        // application.
        var applications = new List<ApplicationChoice>
        {
            new(null, "(None)")
        };
        applications.AddRange(request.MobileApplications.Select(application =>
            new ApplicationChoice(application.Id, application.Name)));
        // A count of 1 means the request held no mobile applications, so the placeholder text says
        // so instead of offering a choice.
        if (applications.Count == 1)
            applications[0] = new ApplicationChoice(null, "(No applications available)");
        WorkerApplicationCombo.ItemsSource = applications;
        // A missing or unmatched default id gives -1, which falls back to index 0, the null
        // choice.
        var defaultIndex = request.DefaultApplicationProjectId is null
            ? -1
            : applications.FindIndex(choice =>
                string.Equals(choice.ProjectId, request.DefaultApplicationProjectId, StringComparison.OrdinalIgnoreCase));
        WorkerApplicationCombo.SelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;

        // Names are compared trimmed and case-insensitively, so if "Api" exists, " api " is
        // rejected.
        bool IsValidName(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.Trim();
            foreach (var existing in request.ExistingProjectNames)
                if (existing.Equals(t, StringComparison.OrdinalIgnoreCase))
                    return false;
            return true;
        }

        ProjectNameBox.TextChanged += (_, _) => OkButton.IsEnabled = IsValidName(ProjectNameBox.Text);

        void UpdateSelection()
        {
            // Index 0 and any other unlisted index, including -1, map to CommandLine.
            SelectedType = ProjectTypeCombo.SelectedIndex switch
            {
                1 => ProjectType.Desktop,
                2 => ProjectType.Web,
                3 => ProjectType.Worker,
                4 => ProjectType.Mobile,
                _ => ProjectType.CommandLine
            };
            WorkerApplicationPanel.IsVisible = SelectedType == ProjectType.Worker;
            // The application id is cleared for non-worker types, so switching away from Worker
            // drops an earlier pick.
            SelectedApplicationProjectId = SelectedType == ProjectType.Worker
                ? (WorkerApplicationCombo.SelectedItem as ApplicationChoice)?.ProjectId
                : null;
        }

        ProjectTypeCombo.SelectionChanged += (_, _) => UpdateSelection();
        WorkerApplicationCombo.SelectionChanged += (_, _) => UpdateSelection();
        // The combo lists the types in ProjectType's order; selecting the default runs
        // UpdateSelection.
        ProjectTypeCombo.SelectedIndex = (int)request.DefaultType;

        CancelButton.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };

        OkButton.Click += (_, _) =>
        {
            Confirmed = true;
            ProjectName = ProjectNameBox.Text?.Trim() ?? "";
            // Re-reads both combos so that the stored type and application match what is shown
            // when the dialog closes.
            UpdateSelection();
            Close();
        };

        Opened += (_, _) =>
        {
            ProjectNameBox.SelectAll();
            ProjectNameBox.Focus();
        };
    }
}
