/*
 * Reports whether a relative path is the lock file or a package archive under Packages/archives,
 * matching case-insensitively with either slash.
 */
using System;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Studio.IO;

static class SolutionPluginPaths {
	internal static bool IsManagedPath(string relativePath) {
		string normalized = relativePath.Replace('\\', '/');
		if (normalized.Equals("Packages/telsaren.lock.json", StringComparison.OrdinalIgnoreCase)) {
			return true;
		}
		// A leading slash or extra folder adds a segment, breaking the exact five-part match.
		string[] parts = normalized.Split('/');
		return parts.Length == 5
			&& parts[0].Equals("Packages", StringComparison.OrdinalIgnoreCase)
			&& parts[1].Equals("archives", StringComparison.OrdinalIgnoreCase)
			&& PackageId.IsValid(parts[2])
			&& SemanticVersion.IsValid(parts[3])
			&& parts[4].Equals("archive.objopackage", StringComparison.OrdinalIgnoreCase);
	}
}
