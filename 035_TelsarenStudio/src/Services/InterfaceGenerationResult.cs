namespace Telsaren.Studio.Services;

/// <summary>
/// Result of generating a programming interface document.
/// </summary>
/// <param name="Code">Generated source code; null when nothing was generated.</param>
/// <param name="MemberCount">Number of members in the generated code.</param>
/// <param name="Error">Error message, if any.</param>
internal sealed record InterfaceGenerationResult(string Code, int MemberCount, string? Error)
{
    /// <summary>True when code was generated.</summary>
    public bool Success => Code != null;
}
