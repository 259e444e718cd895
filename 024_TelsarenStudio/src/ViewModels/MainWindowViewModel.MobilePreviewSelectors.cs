/*
 * Immutable record pairing a mobile execution target with its display name.
 */
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed record MobileTargetOption(
    MobileExecutionTarget Target,
    string DisplayName);
