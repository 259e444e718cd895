namespace Telsaren.Studio.Services.AI;

/// <summary>
/// Per-response metrics reported by the LLM provider. All fields are
/// optional because not every provider exposes the same metadata.
/// Display code should degrade gracefully when fields are absent.
/// </summary>
public record ResponseMetrics(
	int? OutputTokens,
	int? InputTokens,
	int? ContextSize,
	double? TokensPerSecond);

public class ChatChunk {
	/// <summary>
	/// A chunk with no kind set counts as plain text.
	/// </summary>
	public ChatChunkKind Kind { get; init; } = ChatChunkKind.Text;
	/// <summary>
	/// Text defaults to empty, never null, so callers can append it without checks.
	/// </summary>
	public string Text { get; init; } = "";

	// Only set for ToolCall chunks
	public string? ToolCallId { get; init; }
	public string? ToolName { get; init; }
	public string? ToolArguments { get; init; }

	// Preserved reasoning metadata, carried on yielded chunks so the
	// request loop can replay it.
	public string? ReasoningDetailsJson { get; init; }

	// Per-response metrics. Null when the provider didn't report any
	// metric data.
	public ResponseMetrics? Metrics { get; init; }
}

/// <summary>
/// ToolCallDelta is separate from ToolCall, so partial tool-call fragments can be told apart from
/// complete calls.
/// </summary>
public enum ChatChunkKind {
	Text,
	Thinking,
	ToolCall,
	ToolCallDelta,
}
