namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Current model-visible member source for read-only response grounding.
/// </summary>
internal sealed record ChatProjectMemberSource(
    string FileName,
    string MemberName,
    string Code);

/// <summary>
/// Project truth for checking read-only chat responses.
/// </summary>
internal sealed record ChatResponseValidationContext(
    IReadOnlyList<ChatProjectMemberSource> ProjectMembers);
