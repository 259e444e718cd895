/*
 * Wraps a single solution snapshot in a record.
 */
using Telsaren.Studio.Automation.Models;

namespace Telsaren.Studio.ExtensionHost;

internal sealed record StudioSolutionRuntimeState(AutomationSolutionSnapshot Snapshot);
