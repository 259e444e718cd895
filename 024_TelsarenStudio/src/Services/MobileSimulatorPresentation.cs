/*
 * Validates a simulator run and launches Device Hub from the selected Xcode with the simulator's
 * id. A process failure or timeout becomes a user-facing error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

/// <summary>
/// Focuses the user's selected simulator in the exact Xcode developer path.
/// This deliberately uses Device Hub's documented select URL; it never scans,
/// discovers, boots, creates, or deletes a simulator.
/// </summary>
internal sealed class MobileSimulatorPresentation {
  private readonly IMobileProbeProcessRunner _runner;
  private readonly Func<string, bool> _directoryExists;

  /// <summary>
  /// Omitted arguments fall back to the real process runner and `Directory.Exists`.
  /// </summary>
  public MobileSimulatorPresentation(IMobileProbeProcessRunner? runner = null,
      Func<string, bool>? directoryExists = null) {
    _runner = runner ?? new RealMobileProbeProcessRunner();
    _directoryExists = directoryExists ?? Directory.Exists;
  }

  internal async Task OpenAsync(MobileSimulatorRunRequest request, CancellationToken ct) {
    // Device and other targets return silently, so callers may invoke this for any run.
    if (request.Deployment.Context.Target != MobileExecutionTarget.IosSimulator) return;
    ct.ThrowIfCancellationRequested();
    // The id is re-emitted in hyphenated "D" form, so only a well-formed GUID reaches the URL.
    if (!Guid.TryParse(request.SimulatorId, out var id))
      throw new InvalidOperationException(
          "Select an available simulator in Studio and run again.");
    var developerDirectory =
        request.Deployment.Context.Tools.Xcode?.EffectiveDeveloperPath;
    if (string.IsNullOrEmpty(developerDirectory) ||
        !Path.IsPathFullyQualified(developerDirectory))
      throw new InvalidOperationException(
          "The selected Xcode path is unavailable. Open Mobile Setup and recheck.");
    // Device Hub sits next to the developer directory. For example,
    // /Applications/Xcode.app/Contents/Developer resolves to
    // /Applications/Xcode.app/Contents/Applications/DeviceHub.app.
    var deviceHub = Path.GetFullPath(Path.Combine(
        developerDirectory, "..", "Applications", "DeviceHub.app"));
    if (!_directoryExists(deviceHub))
      throw new InvalidOperationException(
          "Device Hub is missing from the selected Xcode. Repair Xcode, then recheck Mobile " +
          "Setup.");
    // DEVELOPER_DIR pins the launch to the same Xcode the path was derived from.
    var result = await _runner.RunAsync(new MobileProbeProcessRequest(
      "/usr/bin/open",
      new[] { "-a", deviceHub, "devices://manage/select?id=" + id.ToString("D") },
      new Dictionary<string, string> { ["DEVELOPER_DIR"] = developerDirectory },
      MobileProbeCategory.Local), ct).ConfigureAwait(false);
    // Cancellation during the run wins over any process failure report.
    ct.ThrowIfCancellationRequested();
    // The message prefers the runner's failure text, then a timeout note, then trimmed standard
    // error.
    if (result.ExitCode != 0 || result.TimedOut || result.FailedToStart)
      throw new InvalidOperationException(
          "Studio could not open Device Hub. " +
          (result.FailureMessage ?? (result.TimedOut
              ? "Opening it timed out."
              : result.StandardError.Trim())) +
          " Open Device Hub from the selected Xcode and run again.");
  }
}
