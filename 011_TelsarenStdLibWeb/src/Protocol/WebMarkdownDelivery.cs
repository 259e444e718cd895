namespace Telsaren.StdLib.Web.Protocol;

/// <summary>A MarkdownViewer command waiting to be sent to the browser (scroll commands carry X and Y).</summary>
public sealed record WebMarkdownPendingCommand(long CommandId, string Operation, long TargetRevision, int X, int Y);

/// <summary>One MarkdownViewer's document and pending commands, delivered together.</summary>
public sealed record WebMarkdownDelivery(
    Guid ControlId,
    WebMarkdownDocument Document,
    IReadOnlyList<WebMarkdownPendingCommand> Commands);

/// <summary>The Markdown deliveries drained for one page activation.</summary>
public sealed record WebMarkdownDeliveryBatch(long ActivationId, IReadOnlyList<WebMarkdownDelivery> Deliveries);
