/*
 * Abstracts running a deployment process, reporting progress text and optionally capturing all of
 * standard output.
 */
using System.Diagnostics;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

internal interface IMobileDeploymentProcessRunner
{
    Task<MobileProbeProcessResult> RunAsync(ProcessStartInfo info, IProgress<string> progress, CancellationToken ct, bool captureFullStandardOutput = false);
}
