/*
 * Positional record of the version, arguments, target rids and feature flags; the TargetRids list
 * itself can still change.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Models;

public record BuildSettingsSnapshot(int Major, int Minor, int Patch, string Args, List<string> TargetRids, bool IncludeODBCSupport, bool IncludeVideoSupport = false);
