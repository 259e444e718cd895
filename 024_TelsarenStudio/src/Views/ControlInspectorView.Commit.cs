using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView
{
    /// <summary>How an inspector text box commits: the commit itself, and whether Escape commits too.</summary>
    private sealed class InspectorCommitOptions
    {
        public required Action Commit { get; init; }

        public bool CommitOnEscape { get; init; } = true;
    }

    /// <summary>
    /// Commits on Enter (not in a multi-line box), on Escape when the options say so, and on
    /// losing focus when trackFocusLifecycle is set.
    /// </summary>
    private static void AttachInspectorCommit(TextBox textBox, InspectorCommitOptions options, bool trackFocusLifecycle = false)
    {
        textBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !textBox.AcceptsReturn
                || e.Key == Key.Escape && options.CommitOnEscape)
            {
                options.Commit();
                e.Handled = true;
            }
        };
        if (trackFocusLifecycle)
            textBox.LostFocus += (_, _) => options.Commit();
    }

    /// <summary>A control's rows as the inspector lists them: one per line of InitialRows; none when it is empty.</summary>
    private static List<string> ParseControlRows(string? rows)
        => string.IsNullOrEmpty(rows) ? [] : [.. rows.Split('\n')];
}
