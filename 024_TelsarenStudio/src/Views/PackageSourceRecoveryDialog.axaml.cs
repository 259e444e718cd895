/*
 * Presents a package source recovery plan for confirmation, listing each proposed source and then
 * each issue, and closes with true when the user applies it or false otherwise.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.IO;

namespace Telsaren.Studio.Views;

public partial class PackageSourceRecoveryDialog : Window
{
    public PackageSourceRecoveryDialog() => InitializeComponent();

    internal PackageSourceRecoveryDialog(PackageSourceRecoveryPlan plan)
        : this()
    {
        // Empty namespaces show as (global), and a missing project, parent module or layout falls
        // back to Shared, (top level) or (none) so every field has text.
        var sources = plan.Sources.Select(source =>
            $"{source.Kind} {source.Name}\n" +
            $"Placement: {source.Project ?? "Shared"} · {source.Scope}\n" +
            $"Namespace: {(source.Namespace.Length == 0 ? "(global)" : source.Namespace)} · Container: {source.ParentModule ?? "(top level)"}\n" +
            $"New identity: {source.NewId:D}\n" +
            $"Code: {source.CodePath}\nMetadata to add: {source.MetadataPath}\n" +
            $"Layout: {source.LayoutPath ?? "(none)"}");
        var issues = plan.Issues.Select(issue => issue.CodePath + "\n" + issue.Message);
        ProposalText.Text = string.Join("\n\n", sources.Concat(issues));
        SummaryText.Text = plan.Sources.Count > 0
            ? "Review the metadata to add. The original source and layout files stay in place. Each listed source will receive a new identity. " +
              $"The undo receipt ID is {plan.ReceiptId:D}."
            : "Studio could not safely recover the listed sources. Inspect the details before repairing the package.";
        // With no recoverable sources only issues remain, so applying is hidden and cancel becomes
        // Close, leaving false as the only result.
        ApplyButton.IsVisible = plan.Sources.Count > 0;
        if (!ApplyButton.IsVisible) CancelButton.Content = "Close";
        CancelButton.Click += (_, _) => Close(false);
        ApplyButton.Click += (_, _) => Close(true);
    }
}
