namespace Telsaren.Testing;

// Role: immutable lifecycle override descriptor used by unittest metadata.
// Responsibilities: carry callable identity and async shape for lifecycle invocation.
public sealed record TestLifecycleDescriptor(
    string CallableIdentity,
    bool IsAsync,
    string DeclaringClassCanonicalName
);
