using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;
using Avalonia.Markup.Xaml;

namespace Telsaren.Studio.Views;

/// <summary>
/// Confirmation for removing a project from the solution.
/// </summary>
public partial class DeleteProjectDialog : Window
{
    /// <summary>True when the user confirmed the delete; false on Cancel or window close.</summary>
    public bool Confirmed { get; private set; }

    // Parameterless overload for the XAML loader.
    public DeleteProjectDialog()
    {
        // Must run first so FindControl can locate the named controls.
        InitializeComponent();
    }

    /// <summary>
    /// <param name="referencedBy">Project names whose Worker references would be removed.</param>
    /// </summary>
    internal DeleteProjectDialog(TelsarenProject project, IReadOnlyList<string>? referencedBy = null)
        : this()
    {
        // Null or empty list gives an empty note, so the message ends at the question. Each name
        // is quoted and joined with ", ": ["A","B"] gives "referenced by \"A\", \"B\"".
        var refNote = referencedBy is { Count: > 0 }
            ? " It is referenced by " + string.Join(", ", referencedBy.Select(n => $"\"{n}\"")) + "; those Worker references will also be removed."
            : "";
        this.FindControl<TextBlock>("MessageText")!.Text =
            $"Delete the project \"{project.Name}\" from this solution?" + refNote;

        // Confirmed starts false, so closing the window without Delete leaves it false; Cancel
        // sets it explicitly too.
        this.FindControl<Button>("DeleteButton")!.Click += (_, _) => { Confirmed = true; Close(); };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => { Confirmed = false; Close(); };
    }
}
