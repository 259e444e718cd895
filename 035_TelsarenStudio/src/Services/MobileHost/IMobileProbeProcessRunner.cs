/*
 * Runs a mobile probe process request and returns its result.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal interface IMobileProbeProcessRunner
{
    Task<MobileProbeProcessResult> RunAsync(MobileProbeProcessRequest request, CancellationToken ct);
}
