/*
 * Pairs a project snapshot with a solution snapshot in one record.
 */
using Telsaren.Studio.Automation.Models;

namespace Telsaren.Studio.ExtensionHost;

internal sealed record StudioProjectRuntimeState(
    AutomationProjectSnapshot Snapshot,
    AutomationSolutionSnapshot Solution);
