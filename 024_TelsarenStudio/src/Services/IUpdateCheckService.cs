/*
 * Asynchronously checks for an update against the current version string; the check can be
 * cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

public interface IUpdateCheckService
{
    Task<UpdateCheckResult> CheckAsync(
        string currentVersion,
        CancellationToken ct);
}
