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

}
