using Telsaren.StdLib.Web.Controls;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession
{
    /// <summary>What <see cref="BuildActiveTree"/> carries down the layout: whether to set up tab and page structure, and the states it activates.</summary>
    private struct ActiveTreeState
    {
        public bool initialiseTabStructure;
        public List<WebControlState> result;
    }

    /// <summary>A control's state with the property updates still pending for it, newest last.</summary>
    private struct PatchProbe
    {
        public WebControlState state;
        public IReadOnlyList<(string, WebPropertyValue?)> updates;
    }
}
