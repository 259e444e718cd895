/*
 * Lets the user enter a new name, builds a rename preview for it, and hands back the reviewed
 * rename only after that preview succeeds. The Preview button passes the current text to the
 * supplied build delegate under a fresh cancellation source. Editing the text cancels any pending
 * preview and clears the reviewed result. Apply is enabled only after a successful preview, so
 * Result holds a rename built for exactly the shown name, or stays null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Collects the replacement name and returns the reviewed rename after the
/// preview has been confirmed.
/// </summary>
public partial class SemanticRenameDialog : Window
{
    /// <summary>
    /// Source for the preview currently running, or null when none is pending; edits and closing
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _preparation;
    /// <summary>
    /// Set only by a successful preview whose text still matches the field; any edit resets it to
    /// null.
    /// </summary>
    private RenameWorkspaceCandidate? _reviewed;

    public SemanticRenameDialog()
    {
        InitializeComponent();
    }

    internal SemanticRenameDialog(
        RenameWorkspaceCandidate initial,
        Func<string, CancellationToken, Task<RenameWorkspaceResult>> build) : this()
    {
        var field = this.FindControl<TextBox>("NameField")!;
        var message = this.FindControl<TextBlock>("MessageText")!;
        var preview = this.FindControl<ItemsControl>("PreviewList")!;
        var apply = this.FindControl<Button>("ApplyButton")!;
        var prepare = this.FindControl<Button>("PreviewButton")!;
        this.FindControl<TextBlock>("TargetLabel")!.Text =
            $"Rename {initial.Plan.OriginalName}";
        field.Text = initial.Plan.ProposedName;
        field.TextChanged += (_, _) =>
        {
            _preparation?.Cancel();
            _reviewed = null;
            apply.IsEnabled = false;
            preview.ItemsSource = null;
            message.Text =
                "Preview checks the complete required rename. Every listed change is applied together.";
        };
        prepare.Click += async (_, _) =>
        {
            // A second click supersedes the earlier run, which then ends in its cancellation
            // handler or is dropped at the staleness check.
            _preparation?.Cancel();
            _preparation?.Dispose();
            using var cancellation = new CancellationTokenSource();
            _preparation = cancellation;
            var expected = field.Text ?? "";
            prepare.IsEnabled = false;
            apply.IsEnabled = false;
            message.Text = "Checking references and conflicts...";
            try
            {
                var result = await build(expected, cancellation.Token);
                // Drops stale results, for example a preview built for "Foo" that returns after
                // the user typed "Food".
                if (cancellation.IsCancellationRequested || field.Text != expected)
                    return;
                if (!result.Success)
                {
                    message.Text = result.Error!;
                    return;
                }
                _reviewed = result.Candidate!;
                preview.ItemsSource = _reviewed.Preview;
                message.Text = _reviewed.Plan.OriginalName == _reviewed.Plan.ProposedName
                    ? "The name is unchanged."
                    : $"{_reviewed.Plan.ReferenceCount} authored references and their declarations in {_reviewed.Sources.Length} sources. Undo restores the complete rename.";
                apply.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                message.Text = error.Message;
            }
            finally
            {
                // Only the newest run clears the source and re-enables Preview, so an older run
                // finishing late leaves a newer pending run untouched.
                if (ReferenceEquals(_preparation, cancellation))
                {
                    _preparation = null;
                    prepare.IsEnabled = true;
                }
            }
        };
        apply.Click += (_, _) =>
        {
            // Apply is only enabled once a preview has set the reviewed rename, so the dialog
            // returns that rename here.
            Result = _reviewed;
            Close();
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        Opened += (_, _) =>
        {
            field.Focus();
            field.SelectAll();
        };
        // Closing cancels a pending preview so its result is never shown or returned.
        Closed += (_, _) => _preparation?.Cancel();
    }

    internal RenameWorkspaceCandidate? Result { get; private set; }
}
