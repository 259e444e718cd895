using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;

namespace Telsaren.Studio.Models;

/// <summary>A connected review destination.</summary>
internal sealed record MobileReviewChoice(
    MobilePublishingConnection Connection,
    string Version,
    string BuildId,
    MobileAppStoreMetadata Listing,
    bool Submit,
    bool UploadNewBuild = false,
    Guid? PendingReviewId = null,
    Guid? PendingUploadId = null,
    int? ProposedBuildNumber = null)
{
    /// <summary>
    /// This fixed text replaces the record's generated ToString, so the connection, listing and ids
    /// are never printed.
    /// </summary>
    public override string ToString() => "Saved Apple App Review destination";
}

internal sealed record MobileOperationFailure(
    string Code,
    string Message,
    MobileReadinessReport? Readiness = null)
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the env-changed code alone enables setup, even without
    /// a readiness report.
    /// </summary>
    internal bool CanOpenSetup => Readiness is { } readiness && readiness.State != MobileReadinessState.VerifiedReady
        || Code == "mob.env.changed";
    /// <summary>
    /// A missing native code or message falls back to a generic export failure.
    /// </summary>
    internal static MobileOperationFailure FromExport(MobileExportWorkflowResult result) =>
        new(result.Native.FailureCode ?? "mob.export.failed",
            result.Native.FailureMessage ?? "Mobile export failed.",
            result.Readiness);

    /// <summary>
    /// The env-changed code is never chosen as the failure code. With no recovery actions, the
    /// message is a default prompt to open Mobile Setup.
    /// </summary>
    internal static MobileOperationFailure FromReadiness(MobileReadinessReport report) => new(
        report.DiagnosticCodes.FirstOrDefault(code => code != "mob.env.changed")
            ?? "mob.probe.evidence.missing",
        string.Join(" ", report.RecoveryActions.DefaultIfEmpty("Open Mobile Setup to check the tools for this operation.")),
        report);
}

/// <summary>A Studio preview/layout frame keyed by stable control identity.</summary>
[SuppressMessage(
    "Analysis", "CA1515",
    Justification = "The MSBuild OBJOSYNTAX variant cannot compile an accompanying public XDocument factory.")]
public sealed record MobileAuthoringItemFrame(
    Guid Id,
    MobileLayoutRect Frame,
    bool IsRowContainer,
    bool IsPlaceholder);

/// <summary>
/// Deterministic in-canvas row projection that reuses Mobile Layout's row
/// partition and exactly reproduces the packaged Column/Wrap geometry.
/// </summary>
[SuppressMessage(
    "Analysis", "CA1515",
    Justification = "The MSBuild OBJOSYNTAX variant cannot compile an accompanying public XDocument factory.")]
public static class MobileRowAuthoring
{
    /// <summary>Native Layout's nil-row empty-placeholder height. RM-LAY-114.</summary>
    public const double EmptyRowPlaceholderHeight = 44;

    /// <summary>
    /// Returns frames in the slot's document order. A measured control always gets a frame, even an
    /// empty one, and an unmeasured row gets a placeholder. Anything else is left out.
    /// </summary>
    public static IReadOnlyList<MobileAuthoringItemFrame> GroupItemFrames(
        MobileLayoutDocument document,
        MobileArrangementResult arrangement,
        MobileLayoutGroupSlot slot)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(arrangement);

        var group = slot == MobileLayoutGroupSlot.Primary
            ? arrangement.Primary
            : arrangement.Secondary;
        var viewport = arrangement.Geometry.Padded;
        if (arrangement.Footer is { } footer)
        {
            // The footer is the only group-width overflow member; layout always
            // reserves one row spacing above it.
            viewport.Height = Math.Max(
                0,
                footer.Bounds.Y - document.Spacing.RowSpacing - viewport.Y);
        }
        // Row cells are excluded, and a repeated control id keeps its last measured row.
        var rowsById = new Dictionary<Guid, MobileMeasuredRow>();
        if (group is not null)
        {
            foreach (var row in group.Rows)
            {
                if (!row.IsRowCell)
                {
                    rowsById[row.ControlId] = row;
                }
            }
        }

        // Preview the resting state. Only the active Wrap flow updates its
        // plan by scrolling the whole container; that flow's authoring owner
        // keeps a fixed origin instead, because a viewport scroll does not
        // move its children in the packaged app.
        var flowOrigin = group is not null
                && arrangement.Arrangement != MobileLayoutArrangement.Column
            ? group.Bounds.Y - group.ActualScroll
            : viewport.Y;
        var cursor = flowOrigin;
        var frames = new List<MobileAuthoringItemFrame>();
        double? empiricalFlowBottom = null;

        foreach (var id in document.ControlIdsForSlot(slot))
        {
            if (rowsById.TryGetValue(id, out var row))
            {
                var frame = row.VisibleBounds;
                if (!frame.IsEmpty)
                {
                    empiricalFlowBottom = frame.Bottom;
                }
                frames.Add(new MobileAuthoringItemFrame(
                    id, frame, document.Rows.ContainsKey(id), row.IsPlaceholderRow));
                continue;
            }

            if (!document.Rows.ContainsKey(id))
            {
                continue;
            }

            // Each placeholder sits one row spacing below the last non-empty frame, e.g. bottom
            // 120 with spacing 8 gives y 128. Before any such frame, it starts at the flow origin
            // with no spacing.
            var logicalY = (empiricalFlowBottom ?? cursor)
                + (empiricalFlowBottom is null ? 0
                    : document.Spacing.RowSpacing);
            // The packaged engine hands an empty row the same remaining-width
            // allocation that computes column x and wrap y, not the
            // alignment-inset content width.
            var logicalFrame = group is not null
                ? new MobileLayoutRect(
                    group.Bounds.X,
                    logicalY,
                    group.Bounds.Width,
                    EmptyRowPlaceholderHeight)
                : new MobileLayoutRect(
                    viewport.X,
                    logicalY,
                    viewport.Width,
                    EmptyRowPlaceholderHeight);
            // A placeholder that is clipped away entirely is dropped and leaves the flow bottom
            // unchanged, so later placeholders stack from the last visible frame.
            var visibleFrame = MobileContentGeometry.Clip(logicalFrame, viewport);
            if (!visibleFrame.IsEmpty)
            {
                frames.Add(new MobileAuthoringItemFrame(id, visibleFrame, true, true));
                empiricalFlowBottom = visibleFrame.Bottom;
            }
        }

        return frames;
    }
}
