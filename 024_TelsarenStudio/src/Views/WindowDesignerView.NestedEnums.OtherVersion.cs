/*
 * Declares private enums nested in the partial WindowDesignerView that name fixed choices for
 * chrome button icons, list box width units, preview appearance, resize handles and snap edges.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views
{
    public partial class WindowDesignerView : UserControl, IDesignerMenuHost
    {
        private enum ChromeButtonIconKind
        {
            Minimise,
            Zoom,
            Close
        }

        private enum DesignerListBoxWidthUnit
        {
            Pixel,
            Percent,
            Star
        }

        private enum DesignerPreviewAppearance
        {
            FollowProject,
            FollowStudio,
            Light,
            Dark
        }

        /// <summary>
        /// The four corners come first, then the four single sides.
        /// </summary>
        private enum ResizeCorner
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
            Top,
            Bottom,
            Left,
            Right
        }

        /// <summary>
        /// Element edges and centre lines along each axis come first, then the four Window-prefixed
        /// edges.
        /// </summary>
        private enum SnapEdge
        {
            Left,
            Right,
            CentreX,
            Top,
            Bottom,
            CentreY,
            WindowLeft,
            WindowRight,
            WindowTop,
            WindowBottom
        }
    }
}
