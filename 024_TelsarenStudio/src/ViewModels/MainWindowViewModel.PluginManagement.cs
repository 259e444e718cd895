/*
 * Switches a solution's plugin reference to an installed version of the package when the version
 * it references is unavailable. OfferPluginVersionSwitchAsync asks the view to pick one of the
 * offered options and passes only a listed pick to SwitchUnavailablePluginAsync. That method
 * resolves the exact package graph, previews the edit, asks for up to two confirmations, then
 * resolves the graph again and applies the edit. After every await it re-runs
 * EnsurePluginSwitchCurrent against the plugin state captured at the start, and it compares
 * archive hashes with the option. PluginReferenceChanged refreshes the views that depend on plugin
 * references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    public async Task OfferPluginVersionSwitchAsync(
      IReadOnlyList<PluginVersionSwitchOption> options)
    {
        // Nothing happens when there are no options or when no view has registered the picker.
        if (options.Count == 0 || RequestPluginVersionSwitch == null)
            return;
        PluginVersionSwitchOption selected = await RequestPluginVersionSwitch(options);
        // A null pick means the user cancelled; a pick not found in the offered list is ignored
        // rather than applied.
        if (selected != null && options.Contains(selected))
            await SwitchUnavailablePluginAsync(selected);
    }

    public async Task SwitchUnavailablePluginAsync(PluginVersionSwitchOption option,
      PluginLibraryService library = null)
    {
        // A caller that passes no library gets a newly created one for this call.
        library ??= new();
        TelsarenSolution solution = option.Solution;
        // This snapshot is the reference that each later EnsurePluginSwitchCurrent call is checked
        // against.
        SolutionPluginState before = solution.PluginState;
        EnsurePluginSwitchCurrent(solution, before);
        ResolvedPackageGraph graph = await library.GetExactGraphAsync(option.Installed.PackageId,
          option.Installed.Version);
        EnsurePluginSwitchCurrent(solution, before);
        // The resolved root must be the same archive the option was built from, matched by
        // SHA-256, so a package replaced after the choice is not switched in.
        if (graph.Root.ArchiveSha256 != option.Installed.ArchiveSha256)
            throw new InvalidOperationException("The installed plugin changed. Choose its version again.");
        // Every package in the graph other than the root is passed to the editor as a supporting
        // archive.
        byte[][] supporting = graph.Packages.Where(package => package != graph.Root)
          .Select(package => package.Archive.ArchiveBytes).ToArray();
        // This records whether the user accepted compile conflicts, so the final AddOrUpdate uses
        // the same setting as the preview it confirmed.
        bool waiveConflicts = false;
        SolutionPluginState preview;
        try
        {
            preview = SolutionPluginEditor.PreviewAddOrUpdate(solution,
              graph.Root.Archive.ArchiveBytes, option.Reference, supporting);
        }
        catch (PluginCompileConflictException exception)
        {
            // With no confirmation handler, or when the user declines, the switch is abandoned
            // before anything is changed.
            if (RequestPluginVersionSwitchConfirmation == null ||
              !await RequestPluginVersionSwitchConfirmation(new(
                "Plugin Change Conflicts", $"Project '{exception.ProjectName}' has "
                  + $"compile errors with {option.Installed.PackageId} {option.Installed.Version}. "
                  + "You can undo the change or fix the project code afterwards.",
                "Update Anyway", string.Join("\n", exception.Errors))))
            {
                return;
            }
            // The dialog awaited, so the solution is checked again before the preview is rebuilt
            // with conflicts waived.
            EnsurePluginSwitchCurrent(solution, before);
            waiveConflicts = true;
            preview = SolutionPluginEditor.PreviewAddOrUpdate(solution,
              graph.Root.Archive.ArchiveBytes, option.Reference, supporting,
              waiveCompilationConflicts: true);
        }
        string references = string.Join(", ", option.MissingPackage.References.Select(value =>
          value.ProjectName + "/" + value.SourceFilePath));
        // The second confirmation lists the source files that reference the package and shows the
        // graph change the preview computed.
        if (RequestPluginVersionSwitchConfirmation == null || !await RequestPluginVersionSwitchConfirmation(new(
            "Switch Plugin Version", $"Switch {option.MissingPackage.PackageId} from "
            + $"{option.MissingPackage.Version} to {option.Installed.Version} for "
            + $"{option.TargetName}?\n\nThis solution uses one version of this plugin. "
            + $"References in {references} will use the selected version. "
            + "The change is undoable. Save the solution to keep it.", "Switch Version",
            SolutionPluginEditor.DescribeGraphChange(solution, preview))))
        {
            return;
        }
        EnsurePluginSwitchCurrent(solution, before);
        // The graph is resolved again because the library may have changed while the dialog was
        // open, and the hash check is repeated on the new result.
        graph = await library.GetExactGraphAsync(option.Installed.PackageId,
          option.Installed.Version);
        EnsurePluginSwitchCurrent(solution, before);
        if (graph.Root.ArchiveSha256 != option.Installed.ArchiveSha256)
            throw new InvalidOperationException("The installed plugin changed. Choose its version again.");
        ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(solution,
          graph.Root.Archive.ArchiveBytes, option.Reference,
          graph.Packages.Where(package => package != graph.Root)
            .Select(package => package.Archive.ArchiveBytes).ToArray(), waiveConflicts));
        StatusText = $"Switched {option.MissingPackage.PackageId} to {option.Installed.Version}.";
    }

    /// <summary>
    /// Runs after a plugin reference changes: it marks the structure dirty, then refreshes type
    /// hints, navigator, editor language context and dirty state, in that order.
    /// </summary>
    private void PluginReferenceChanged()
    {
        _structureDirty = true;
        RefreshPluginTypeHintInventoryAsync();
        RebuildNavigator(true);
        RefreshEditorLanguageContext();
        UpdateDirtyState();
    }
}
