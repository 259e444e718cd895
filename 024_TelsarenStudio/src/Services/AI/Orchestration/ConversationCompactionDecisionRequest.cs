/*
 * Carries how many turns were omitted into a compaction decision.
 */
namespace Telsaren.Studio.Services.AI.Orchestration;

public sealed record ConversationCompactionDecisionRequest(int OmittedTurnCount);
