using Telsaren.Studio.Services;

namespace Telsaren.Studio.Services;

/// <summary>
/// Describes the immutable runtime bundled beside the IDE.
/// </summary>
internal sealed record BundledHost(string DirectoryPath, string ExecutablePath);
