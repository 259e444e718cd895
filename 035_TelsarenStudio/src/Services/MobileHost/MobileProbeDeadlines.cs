/*
 * Collects the time limits for mobile host probes in one immutable record. The shared Default
 * instance holds the standard values, and a `with` expression can override single limits.
 */
using System;

namespace Telsaren.Studio.Services.MobileHost;

internal sealed record MobileProbeDeadlines
{
    internal static readonly MobileProbeDeadlines Default = new();
    internal TimeSpan FastEnvironment { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan ToolInventory { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan DeviceDetail { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan SigningInventory { get; init; } = TimeSpan.FromSeconds(20);
    internal TimeSpan ManifestFetch { get; init; } = TimeSpan.FromSeconds(60);
    internal TimeSpan WholeEvaluation { get; init; } = TimeSpan.FromSeconds(120);
}
