namespace Telsaren.Studio.Services;

/// <summary>A compatible Test Host process.</summary>
public sealed record TestHostProcessSpec(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null);
