/*
 * Defines the library inventory and the internal records for archive inspections and catalogue
 * entries. OtherVersions keeps only valid items of the given package whose version differs from
 * the pin, then sorts them newest first using PluginLibraryService.VersionComparer. An empty or
 * non-matching inventory yields an empty array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// The complete inventory of packages in the library.
/// </summary>
public sealed record PluginLibraryInventory(
	IReadOnlyList<PluginLibraryItem> Items,
	bool RecoveredFromDamagedSnapshot)
{
	/// <summary>
	/// Gets the valid alternatives to a pin, newest first.
	/// </summary>
	public IReadOnlyList<PluginLibraryItem> OtherVersions(
		PackageId packageId,
		SemanticVersion pinnedVersion) =>
		Items
			.Where(item =>
				item.IsValid &&
				item.PackageId == packageId &&
				item.Version != pinnedVersion)
			.OrderByDescending(item => item.Version, PluginLibraryService.VersionComparer)
			.ToArray();
}

/// <summary>
/// Pairs a validated archive with its file path. Unavailability is nullable, so an inspection can
/// carry no unavailability.
/// </summary>
internal sealed record PluginLibraryArchiveInspection(
	ValidatedPackageArchive Archive,
	string Path,
	LibraryPackageUnavailability? Unavailability);

/// <summary>
/// Links a library item to its archive path and native targets. DependencyError is a nullable
/// string.
/// </summary>
internal sealed record PluginLibraryCatalogueItem(
	PluginLibraryItem Package,
	string ArchivePath,
	IReadOnlyList<string> NativeTargets,
	string? DependencyError);

/// <summary>
/// Because RecommendedVersions is keyed by PackageId, each package has at most one recommended
/// version.
/// </summary>
internal sealed record PluginLibraryCatalogue(
	IReadOnlyList<PluginLibraryCatalogueItem> Items,
	IReadOnlyDictionary<PackageId, SemanticVersion> RecommendedVersions,
	bool RecoveredFromDamagedSnapshot);
