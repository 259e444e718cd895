/*
 * Immutable record pairing a base control type and base default size with optional default size
 * overrides.
 */
namespace Telsaren.Studio.Models;

public sealed record InspectorBehaviourDesignerDefaults(
    string BaseControlType,
    double BaseDefaultWidth,
    double BaseDefaultHeight,
    double? DefaultWidth,
    double? DefaultHeight);
