/*
 * Declares the record types that this part of the item tab view model uses for the designer. They
 * carry paste and hierarchy-move destinations, the state kept for deleted or duplicated controls
 * along with their handler documents, cached member documents, and menu handler descriptors; they
 * hold data only and define no behavior.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Indentation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Services;
using Avalonia.Controls.Primitives;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
    /// <summary>
    /// Names a paste destination by the parent control's name together with an index within that
    /// parent.
    /// </summary>
    internal readonly record struct DesignerPasteTarget(string ParentControlName, int ParentTabIndex);

    /// <summary>
    /// RelativeControl is nullable, and InsertAfter says which side of it the moved control goes
    /// on.
    /// </summary>
    private readonly record struct DesignerHierarchyMoveDestination(
        string ParentControlName,
        int ParentTabIndex,
        DesignerControlViewModel? RelativeControl,
        bool InsertAfter);


    /// <summary>
    /// Keeps a deleted control with its handler member and document pairs, its original index,
    /// whether it was a root, and editor view states keyed by each handler document.
    /// </summary>
    internal sealed record DeletedDesignerControlEntry(
        DesignerControlViewModel Control,
        List<(MemberInfo Member, TextDocument Document)> Handlers,
        int OriginalIndex,
        bool IsRoot,
        IReadOnlyDictionary<TextDocument, EditorViewState> HandlerViewStates);

    /// <summary>
    /// Holds the same control, handlers and root flag as a deleted entry, but has no index or view
    /// states.
    /// </summary>
    internal sealed record DuplicatedDesignerControlEntry(
        DesignerControlViewModel Control,
        List<(MemberInfo Member, TextDocument Document)> Handlers,
        bool IsRoot);

    /// <summary>
    /// Ties a member to a text document, and Accessor is null when no accessor kind applies.
    /// </summary>
    private sealed record CachedMemberDocument(
        MemberInfo Member,
        ComputedPropertyAccessorKind? Accessor,
        TextDocument Document);

    /// <summary>
    /// Pairs a menu bar and target with the event and the handler method name bound to it.
    /// </summary>
    private sealed record MenuHandlerDescriptor(
        string MenuBarName,
        string TargetName,
        string DisplayName,
        string EventName,
        string MethodName,
        MenuHandlerOwnerKind OwnerKind);

    private sealed partial record ToolbarHandlerDescriptor(
        string ToolbarName,
        string TargetName,
        string DisplayName,
        string EventName,
        string MethodName,
        MenuHandlerOwnerKind OwnerKind);
}
