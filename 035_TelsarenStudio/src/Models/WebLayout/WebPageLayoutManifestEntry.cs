/*
 * Builds one web page's manifest record from a validated layout document and its source file,
 * converting each top-level control with the document's effective breakpoints; ControlsPreOrder
 * joins each top-level control's SelfAndDescendants sequence in list order.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Models.WebLayout;

public sealed record WebPageLayoutManifestEntry(
    Guid SourceId,
    string PageName,
    string Title,
    IReadOnlyList<WebPageLayoutControlEntry> Controls,
    WebNavigationFrame NavigationFrame = null,
    WebPageWidth PageWidth = WebPageWidth.FullWidth,
    int? ExtraWideThreshold = null) {
    public static WebPageLayoutManifestEntry FromValidated(
        WebPageLayoutDocument document,
        SourceFile source,
        string qualifiedTypeName = null,
        WebNavigationFrame navigationFrame = null) {
        // Guid.Parse throws if source.Id is not a GUID, and the threshold is kept only while
        // extra-wide is enabled, so a disabled document records null.
        return new WebPageLayoutManifestEntry(
            System.Guid.Parse(source.Id),
            qualifiedTypeName ?? source.Name,
            document.Title,
            [.. document.Controls.Select(c => WebPageLayoutControlEntry.From(c, document.EffectiveBreakpoints))],
            navigationFrame,
            document.PageWidth,
            document.ExtraWideEnabled ? document.ExtraWideThreshold : null);
    }

    public IEnumerable<WebPageLayoutControlEntry> ControlsPreOrder() {
        return Controls.SelectMany(control => control.SelfAndDescendants());
    }
}
