using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

/// <summary>Captured Web Request Handler identity used when a compile result is applied later.</summary>
internal sealed record WebRequestHandlerReferenceSnapshot(TelsarenProject Project, string HandlerClass);

/// <summary>Captured SharedSource identity whose Designer layout publication was validated.</summary>
internal sealed record SourceLayoutSnapshot(SourceFile SourceFile, string Layout);

/// <summary>Outcome of a navigator clipboard paste, with an optional error message.</summary>
internal readonly record struct NavigatorClipboardPasteResult(
    NavigatorClipboardPasteOutcome Outcome,
    string? ErrorMessage = null);

/// <summary>Non-secret facts shown before deleting inspectable project image assets.</summary>
public sealed record ImageAssetRemovalConfirmation(
    TelsarenProject Project,
    string ScopeDescription,
    int ImageAssetCount,
    int DesignerLayoutReferenceCount);

/// <summary>Item displayed in the Run target selector combo box.</summary>
public class RunTargetItem
{
    public string DisplayName { get; }
    public RemoteTarget? Remote { get; }
    /// <summary>
    /// A null Remote is what marks a local target; Local is built that way.
    /// </summary>
    public bool IsRemote => Remote != null;

    /// <summary>True if this target was discovered via mDNS.</summary>
    public bool IsDiscovered { get; init; }

    /// <summary>The mDNS instance name, if discovered.</summary>
    public string? DiscoveredInstanceName { get; init; }

    public RunTargetItem(string displayName, RemoteTarget? remote)
    {
        DisplayName = displayName;
        Remote = remote;
    }

    /// <summary>
    /// The combo box shows items through ToString, so this returns the display name.
    /// </summary>
    public override string ToString() => DisplayName;

    /// <summary>
    /// Shared instance, so a selection can be compared against it by reference.
    /// </summary>
    public static readonly RunTargetItem Local = new("Local", null);
}

public record class CallStackEntry(string Name, string File, int Line, int FrameIndex)
{
    /// <summary>Line number for editor navigation.</summary>
    public int DisplayLine { get; init; } = Line;
}

public record class BreakpointListEntry(string File, string Member, int Line, int SourceLine, string? Condition)
{
}
