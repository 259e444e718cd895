/*
 * Enumerations for the designers: mobile device families, which kind of menu or toolbar item is on
 * the clipboard, and the edit commands a mobile designer can apply. These commands cover the
 * clipboard, ordering, placement at the primary or secondary start and end, locking, sizing and
 * alignment.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Editor;

namespace Telsaren.Studio.Services;

internal enum MobileDesignerDeviceFamily
{
    All,
    Iphone,
    Ipad
}

internal enum MenuToolbarClipboardKind
{
    MenuNode,
    ToolbarItem
}

internal enum MobileDesignerEdit
{
    Cut,
    Copy,
    Paste,
    Duplicate,
    SelectAll,
    Delete,
    Earlier,
    Later,
    PrimaryStart,
    PrimaryEnd,
    SecondaryStart,
    SecondaryEnd,
    ResetLayout,
    Lock,
    Unlock,
    FillWidth,
    FitContent,
    AlignStart,
    AlignCentre,
    AlignEnd
}
