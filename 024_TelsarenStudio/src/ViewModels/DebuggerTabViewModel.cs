/*
 * Supplies fixed header and tooltip text for a debugger tab and holds no other state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public class DebuggerTabViewModel
   : ObservableObject
{
   public DebuggerTabViewModel()
   {
   }

   public string TabHeader => "Debugger";
   public string TabToolTip => "Debugger";
}
