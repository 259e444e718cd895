/*
 * Immutable record of a simulator's id, display name and availability flag.
 */
namespace Telsaren.Studio.ViewModels;

public sealed record MobileSimulatorOption(
    string Id,
    string DisplayName,
    bool Available);
