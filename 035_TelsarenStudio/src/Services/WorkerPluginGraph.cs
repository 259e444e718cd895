using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// Self-contained plugin graph for worker execution: the plugin archive paths, plus the caller
/// project id and root editor package pin.
/// </summary>
public sealed record WorkerPluginGraph(
    string ProjectId,
    IReadOnlyList<string> ArchivePaths,
    string RootPackageId,
    string RootVersion);
