/*
 * These are messages the web client sends about one Markdown control, each tagged with activation,
 * control and revision: state snapshots, render acknowledgements and command results.
 */
namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Each selection end is a run index plus an offset within that run.
/// </summary>
public sealed record WebMarkdownStateRequest(long ActivationId, Guid ControlId, long Revision, bool Dark, int ScrollX, int ScrollY, long AppliedCommandId, bool HasSelection,int StartRun,int StartOffset,int EndRun,int EndOffset):WebClientMessage;
public sealed record WebMarkdownRenderAcknowledgementRequest(long ActivationId, Guid ControlId, long Revision, bool Ok, string Error):WebClientMessage;
public sealed record WebMarkdownCommandResultRequest(long ActivationId, Guid ControlId, long CommandId, long Revision, bool Ok, string Clipboard):WebClientMessage;
