/*
 * Record pairing a missing locked package with an installed plugin library item within one
 * solution.
 */
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed record PluginVersionSwitchOption(
    TelsarenSolution Solution,
    LockPackage MissingPackage,
    SolutionPluginReference Reference,
    string TargetName,
    PluginLibraryItem Installed)
{
    /// <summary>
    /// For package P at version 1.0, installed version 2.0 and target T, this gives "P 1.0 → 2.0
    /// (T)".
    /// </summary>
    public override string ToString() =>
        $"{MissingPackage.PackageId} {MissingPackage.Version} → {Installed.Version} ({TargetName})";
}
