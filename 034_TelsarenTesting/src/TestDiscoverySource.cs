namespace Telsaren.Testing;

// Role: one source file known to discovery, keyed by its file key in TestDiscoveryContext.
// Responsibilities: carry the identity, build scope and display path that discovered tests inherit.
public sealed record TestDiscoverySource(
    string SourceId,
    string SourceKey,
    TestSourceScope BuildScope,
    string DisplayPath,
    string? PackagePath = null
);
