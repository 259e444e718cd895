/*
 * Declares the dialog's result properties, which the caller reads after the window closes. It also
 * adds two convenience constructors that build a request with no applications and no default
 * application.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;
using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Views;

public partial class AddProjectDialog : Window
{
    /// <summary>
    /// Stays false unless OK is clicked, so closing the window any other way reads as cancelled.
    /// </summary>
    public bool Confirmed { get; private set; }
    public string ProjectName { get; private set; } = "";
    public ProjectType SelectedType { get; private set; }
    public string? SelectedApplicationProjectId { get; private set; }

    /// <summary>Parameterless constructor for Avalonia XamlLoader.</summary>
    public AddProjectDialog() : this(new AddProjectDialogRequest(Array.Empty<string>(), ProjectType.Desktop, Array.Empty<AddProjectApplicationOption>(), null)) { }

    public AddProjectDialog(IReadOnlyList<string> existingNames, ProjectType defaultType)
        : this(new AddProjectDialogRequest(existingNames, defaultType, Array.Empty<AddProjectApplicationOption>(), null)) { }

    private sealed record ApplicationChoice(string? ProjectId, string Name)
    {
        /// <summary>
        /// Makes the combo show the Name instead of the record's generated text.
        /// </summary>
        public override string ToString() => Name;
    }
}
