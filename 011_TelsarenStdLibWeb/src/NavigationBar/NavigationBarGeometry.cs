/*
 * Checks a navigation frame's settings and computes its layout. Validate requires a non-empty id,
 * Left or Right placement, a width from 160 to 480, and exactly one native NavigationBar control
 * with that id. The geometry methods decide drawer mode and the rendered sidebar width.
 */
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.NavigationBar;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WebNavigationFrame(Guid ControlId, string Placement, int SidebarWidth)
{ public void Validate(IEnumerable<(Guid Id, string Type, bool Native)> controls) { if(ControlId==Guid.Empty||Placement is not "Left" and not "Right"||!WebNavigationFrameGeometry.IsValidWidth(SidebarWidth))throw new ArgumentException("Invalid navigation frame placement, width or control identity."); var root=controls.Where(control=>control.Id==ControlId).ToArray(); if(root.Length!=1||!root[0].Native||root[0].Type!="NavigationBar")throw new ArgumentException("Navigation frame requires exactly one root NavigationBar control.");}}

public static class WebNavigationFrameGeometry
{
    public const int DefaultSidebarWidth=240, MinimumSidebarWidth=160, MaximumSidebarWidth=480, AutomaticContentWidth=320;
    public static bool IsValidWidth(int width) =>width is >=MinimumSidebarWidth and <=MaximumSidebarWidth;
    /// <summary>
    /// Unlisted modes become a drawer below 1024 wide, or when the frame can't hold the sidebar, a
    /// 16 margin and 320 of content; a preferred width of 240 needs a frame of at least 576.
    /// </summary>
    public static bool IsDrawer(string collapseMode,double viewportWidth,double frameWidth,int preferredWidth)=>collapseMode switch{"Always"=>true,"Never"=>false,"Compact"=>viewportWidth<600d,"CompactAndMedium"=>viewportWidth<1024d,_=> viewportWidth<1024d||frameWidth<preferredWidth+16+AutomaticContentWidth};
    /// <summary>
    /// For example, frame 200 and preferred 240 give 184; the result never drops below zero.
    /// </summary>
    public static double EffectiveSidebarWidth(double frameWidth,int preferredWidth)=>Math.Min(preferredWidth,Math.Max(0d,frameWidth-16d));
}
