/*
 * Runs a mobile setup action while reporting progress text.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal interface IMobileSetupActionRunner
{
    Task<MobileSetupActionResult> RunAsync(MobileSetupActionRequest request, IProgress<string> progress, CancellationToken ct);
}
