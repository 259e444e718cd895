using System.Buffers.Binary;

namespace Telsaren.DebugProtocol
{
    /// <summary>
    /// Deployment capabilities of a runtime target.
    /// </summary>
    public sealed record DeploymentCapabilities(
        string Rid,
        string SdkVersion,
        string? CompiledRuntimeAbi = null,
        int CompiledImageSchema = 0);

    /// <summary>
    /// Outcome of a deployment.
    /// </summary>
    public sealed class DeploymentResponse
    {
        /// <summary>
        /// Init-only, so a response's outcome, error and launch URL cannot change after it is
        /// built.
        /// </summary>
        public bool Success { get; init; }
        public string? Error { get; init; }
        public string? LaunchUrl { get; init; }
    }

    /// <summary>
    /// One file deployed with an app, at its path relative to the deployment root.
    /// </summary>
    public sealed class DeployResource
    {
        public string RelativePath { get; set; } = "";
        public byte[] Data { get; set; } = [];
        public bool IsExecutable { get; set; }
    }
}
