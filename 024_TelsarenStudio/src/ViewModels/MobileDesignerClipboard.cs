using System;
using System.Collections.Generic;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// One item of the mobile designer's canvas clipboard: a row, a column or a
/// control, together with its copied children. A leaf carries the control
/// itself; a container carries its copied children.
/// </summary>
public sealed record MobileDesignerClipboardItem(
    MobileLayoutControl? Control,
    MobileLayoutRow? Row,
    MobileLayoutColumn? Column,
    IReadOnlyList<MobileDesignerClipboardItem> Children)
{
    public bool IsRow => Row is not null;
    public bool IsColumn => Column is not null;
    public bool IsLeaf => Control is not null;
    /// <summary>
    /// Null-safe: rows and columns without a control report false.
    /// </summary>
    public bool IsExpander => Control?.IsExpander ?? false;
}

/// <summary>
/// The mobile layout designer's native clipboard. Setting new contents drops
/// any handler code copied along with the previous contents.
/// </summary>
public static class MobileDesignerClipboard
{
    /// <summary>
    /// Current contents — root-level items in layout order. Null when empty.
    /// </summary>
    public static IReadOnlyList<MobileDesignerClipboardItem>? Contents
    {
        get;
        set
        {
            field = value;
            // Every assignment, including Set and Clear, empties the handler map, so stale handler
            // code from the previous contents can never pair with new items.
            HandlerSources.Clear();
        }
    }

    /// <summary>
    /// Stores the items and lifts each copied control's handler code off the
    /// page, keyed by the control's name, so a paste can carry it. Extracted
    /// once at copy time.
    /// </summary>
    internal static void Set(IReadOnlyList<MobileDesignerClipboardItem> items, string pageCode)
    {
        // Must run before the loop: assigning Contents clears HandlerSources, which would wipe any
        // handler code stored first.
        Contents = items;
        foreach (var control in ControlsOf(items))
        {
            // Keys ignore case, so controls whose names differ only in case share one entry and
            // the last one visited wins.
            HandlerSources[control.Name] = MobileDesignerHandlerCopy.Extract(pageCode, control);
        }
    }

    private static IEnumerable<MobileLayoutControl> ControlsOf(
        IReadOnlyList<MobileDesignerClipboardItem> items)
    {
        foreach (var item in items)
        {
            if (item.Control is { } control)
            {
                yield return control;
            }

            // Recurses into children of every item, leaves included, so nested controls are
            // reached in depth-first layout order.
            foreach (var child in ControlsOf(item.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>The copied handler source for a control's name, or empty.</summary>
    internal static string HandlerSource(string name) => HandlerSources.GetValueOrDefault(name, "");

    public static void Clear() => Contents = null;

    private static readonly Dictionary<string, string> HandlerSources =
        new(StringComparer.OrdinalIgnoreCase);
}
