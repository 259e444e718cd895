namespace Telsaren.Testing;

// Role: immutable discoverable test metadata record.
// Responsibilities: carry stable identity, source attribution, lifecycle metadata, and callable identity.
public sealed record TestDescriptor(
    string StableId,
    string DisplayName,
    string FullyQualifiedName,
    string SolutionId,
    string ProjectId,
    string SourceId,
    string SourceKey,
    string SourcePath,
    TestSourceScope SourceScope,
    int Line,
    int Column,
    int ClassLine,
    int ClassColumn,
    string DeclaringClassCanonicalName,
    string MethodName,
    string CanonicalMethodSignature,
    string CallableIdentity,
    bool IsAsync,
    TestLifecycleDescriptor? SetUp,
    TestLifecycleDescriptor? TearDown
);
