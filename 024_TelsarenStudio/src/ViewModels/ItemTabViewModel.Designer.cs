using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Skia;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.CompiledRuntime;
using Telsaren.Studio.Models;
using Telsaren.Studio.Editor;
using SkiaSharp;
using System.Xml.Serialization;


namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel
{
    private sealed record CachedMemberDocument(
        MemberInfo Member,
        ComputedPropertyAccessorKind? Accessor,
        TextDocument Document);

    private readonly record struct DesignerHierarchyMoveDestination(
        string ParentControlName,
        int ParentTabIndex,
        DesignerControlViewModel? RelativeControl,
        bool InsertAfter);

    internal readonly record struct DesignerPasteTarget(
        string ParentControlName,
        int ParentTabIndex);

    internal sealed record DeletedDesignerControlEntry(
        DesignerControlViewModel Control,
        List<(MemberInfo Member, TextDocument Document)> Handlers,
        int OriginalIndex,
        bool IsRoot,
        IReadOnlyDictionary<TextDocument, EditorViewState> HandlerViewStates);

    internal sealed record DuplicatedDesignerControlEntry(
        DesignerControlViewModel Control,
        List<(MemberInfo Member, TextDocument Document)> Handlers,
        bool IsRoot);

    private sealed record MenuHandlerDescriptor(
        string MenuBarName,
        string TargetName,
        string DisplayName,
        string EventName,
        string MethodName,
        MenuHandlerOwnerKind OwnerKind);

    private sealed record ToolbarHandlerDescriptor(
        string ToolbarName,
        string TargetName,
        string DisplayName,
        string EventName,
        string MethodName);
}
