/*
 * Identifies a plugin package by id, version, API hash, entry assembly and entry type.
 */
namespace Telsaren.Runtime.Loader;

public sealed record PackageIdentity(string PackageId, string Version, string ApiSha256, string EntryAssembly, string EntryType);
