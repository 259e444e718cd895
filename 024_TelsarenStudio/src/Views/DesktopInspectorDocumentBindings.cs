/*
 * Maps inspector row ids to readers of document-level designer settings and decides which rows
 * keep their own position. Reader matches the id exactly, with ordinal case-sensitive string
 * comparison, and returns a closure over the view model, so each call reads the property's current
 * value rather than a snapshot; unlisted ids give null. IsOwn treats any "document." id as own,
 * and otherwise any id without a shared field in DesktopInspectorFields.
 */
using Avalonia;
using Avalonia.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal static class DesktopInspectorDocumentBindings
{
    /// <summary>
    /// For example, "document.DesignerWindowTitle" yields a delegate returning
    /// vm.DesignerWindowTitle each time it runs, while "document.Unknown" yields null instead of a
    /// delegate.
    /// </summary>
    internal static Func<object?>? Reader(string id, ItemTabViewModel vm)
    {
        // Each value is boxed to object?, so one delegate type serves bool, number and string
        // settings alike.
        return id switch
        {
            "document.DesignerContainerClipContents" => () => vm.DesignerContainerClipContents,
            "document.DesignerMenuBar" => () => (object?)vm.DesignerMenuBar,
            "document.DesignerToolbar" => () => vm.DesignerToolbar,
            "document.DesignerWindowFullScreen" => () => vm.DesignerWindowFullScreen,
            "document.DesignerWindowHasBackgroundColour" => () => vm.DesignerWindowHasBackgroundColour,
            "document.DesignerWindowHasCloseButton" => () => vm.DesignerWindowHasCloseButton,
            "document.DesignerWindowHasResizeButton" => () => vm.DesignerWindowHasResizeButton,
            "document.DesignerWindowHeight" => () => vm.DesignerWindowHeight,
            "document.DesignerWindowLeft" => () => vm.DesignerWindowLeft,
            "document.DesignerWindowMaximisable" => () => vm.DesignerWindowMaximisable,
            "document.DesignerWindowMinimisable" => () => vm.DesignerWindowMinimisable,
            "document.DesignerWindowOpacity" => () => vm.DesignerWindowOpacity,
            "document.DesignerWindowResizeable" => () => vm.DesignerWindowResizeable,
            "document.DesignerWindowStayInFront" => () => vm.DesignerWindowStayInFront,
            "document.DesignerWindowTitle" => () => vm.DesignerWindowTitle,
            "document.DesignerWindowTitleBarVisible" => () => vm.DesignerWindowTitleBarVisible,
            "document.DesignerWindowTop" => () => vm.DesignerWindowTop,
            "document.DesignerWindowTransparentBackground" => () => vm.DesignerWindowTransparentBackground,
            "document.DesignerWindowWidth" => () => vm.DesignerWindowWidth,
            _ => null,
        };
    }

    /// <summary>
    /// A row keeps its own place in its section when it edits a document setting or is a fixed
    /// editor with no shared field; rows of shared fields are ordered among themselves.
    /// </summary>
    internal static bool IsOwn(string id, string? type) =>
        id.StartsWith("document.", StringComparison.Ordinal) || !DesktopInspectorFields.TryGet(id, out _);
}
