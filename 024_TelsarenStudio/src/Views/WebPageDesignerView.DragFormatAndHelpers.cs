using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Views
{
    public partial class WebPageDesignerView : UserControl
    {
        /// <summary>
        /// Custom format used to drag a ControlType from the palette
        /// onto a surface drop target.
        /// </summary>
        private static readonly DataFormat<string> ControlTypeDragFormat =
            DataFormat.CreateInProcessFormat<string>("dev.telsaren.designer.controltype");

        // Shared, immutable BoxShadows used for the WebSlider thumb visual.
        private static readonly BoxShadows WebSliderThumbBoxShadow =
            BoxShadows.Parse("0 1 3 0 #3D000000");

        private bool IsFixedHeightControl(WebControlModel c)
        {
            // Placement is read for the current breakpoint, so the same control can be
            // fixed-height at one breakpoint and not at another.
            return c.GetPlacement(_vm.CurrentBreakpoint).HeightMode
                   == WebHeightMode.Fixed;
        }

        private bool IsRenderedInTabOrder(WebDesignerItemViewModel item)
        {
            // An eligible item is still excluded when it has no visual in _visuals or its visual
            // is hidden, so only rendered controls count.
            return _vm.IsTabOrderEligible(item)
                   && _visuals.TryGetValue(item.Id, out var visual)
                   && visual.IsVisible;
        }

        private void RenameBox_LostFocus(object? sender, FocusChangedEventArgs e)
        {
            // Focus leaving via click on another surface element — treat
            // like Enter so the name actually sticks.
            CommitRenameFromBox();
        }
    }
}
