/*
 * Immutable records describe a rendered control tree: each control has named properties, grid
 * placements keyed by breakpoint, optional child slots of nested controls, and optional view
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.StdLib.Web.Protocol;

namespace Telsaren.StdLib.Web;

public sealed record WebRenderControl(Guid Id, string Type, string Name, IReadOnlyList<WebRenderProperty> Properties,
    IReadOnlyList<WebRenderPlacement> Placements, IReadOnlyList<WebRenderSlot>? Slots = null,
    WebListBoxView? ListBoxView = null, WebChartSnapshot? ChartView = null, WebComboBoxView? ComboBoxView = null,
    WebTreeViewSnapshot? TreeViewView = null, WebMarkdownDocument? MarkdownView = null,
    WebPdfViewerStateSnapshot? PdfView = null, WebNavigationBarSnapshot? NavigationBar = null)
{
    /// <summary>
    /// Null Slots becomes an empty array, so callers can enumerate children without a null check.
    /// </summary>
    public IReadOnlyList<WebRenderSlot> ChildSlots => Slots ?? Array.Empty<WebRenderSlot>();

    public WebPropertyValue Property(string name)
    {
        // The name match ignores case and the first match wins when names repeat; First throws
        // InvalidOperationException when no property matches.
        return Properties.First(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    }
}

public sealed record WebRenderSlot(Guid Id, string Name, string Caption, IReadOnlyList<WebRenderControl> Controls);

/// <summary>
/// Omitted values mean a single row at a fixed height.
/// </summary>
public sealed record WebRenderPlacement(string Breakpoint, int Row, int Column, int ColumnSpan, int RowSpan = 1,
    WebHeightMode HeightMode = WebHeightMode.Fixed);
