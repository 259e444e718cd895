/*
 * Renames a solution IDE script through a name dialog whose callback performs the rename, and
 * exports a script tab through the save-as handler.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
  internal async Task RenameSolutionIdeScriptAsync(MainWindowViewModel vm, SolutionIdeScript script)
  {
    if (!vm.CanAddSolutionIdeScript) return;
    var solution = vm.CurrentSolution;
    await new IdeScriptNameDialog(
          script.Name,
          new Func<string, string>(name =>
          {
            // Comparing against the solution captured before the dialog opened stops a rename
            // after the current solution has been replaced.
            if (!ReferenceEquals(solution, vm.CurrentSolution))
              return "The solution changed. Close this window and try again.";
            // Returns null when the rename succeeds; otherwise returns the view model's status
            // text as the message.
            return vm.RenameSolutionIdeScript(script, name) ? null : vm.StatusText;
          }),
          "Rename IDE Script",
          "Rename").ShowDialog(this);
  }

  internal Task<bool> ExportSolutionIdeScriptAsync(MainWindowViewModel vm, IdeScriptTabViewModel script)
    => OnSaveIdeScriptAs(vm, script);
}
