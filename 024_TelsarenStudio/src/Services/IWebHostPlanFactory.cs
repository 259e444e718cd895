/*
 * A factory turns launch input into a web host launch plan. A starter turns ProcessStartInfo into
 * a running web host process. That process's standard output and error can be read one line at a
 * time, its exit can be awaited and its exit code read, and its process tree can be killed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

internal interface IWebHostPlanFactory
{
    WebHostLaunchPlan Create(WebHostLaunchInput input);
}

internal interface IWebHostProcess : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    int? ExitCode { get; }
    bool TerminationRequested { get; }
    Task<string?> ReadStandardOutputLineAsync(CancellationToken ct);
    Task<string?> ReadStandardErrorLineAsync(CancellationToken ct);
    Task WaitForExitAsync(CancellationToken ct);
    void KillTree();
}

internal interface IWebHostProcessStarter
{
    IWebHostProcess Start(ProcessStartInfo startInfo);
}
