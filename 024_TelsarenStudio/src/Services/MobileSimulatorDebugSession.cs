/*
 * Prepares an authenticated remote debug session for a mobile run. It returns the session together
 * with a copy of the run request whose deployment carries the connection details the app needs.
 * The session binds to loopback on a simulator. On a physical iPhone it binds to all interfaces
 * and advertises the Mac's LAN address. The app side is checked against the session id, Telsaren
 * version, bundle identifier, bytecode digest and a fresh pairing secret.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

internal static class MobileSimulatorDebugSession {
  /// <summary>
  /// Exposed for callers. Nothing in this class reads it.
  /// </summary>
  internal static readonly TimeSpan ConnectionDeadline =
      TimeSpan.FromSeconds(45);

  /// <summary>
  /// Throws if the request or its authorisation is null, or if a device run finds no LAN address.
  /// The input request is never modified.
  /// </summary>
  internal static Launch Create(TelsarenFunction function, BuildSettings settings,
      ProjectMetadata metadata, MobileSimulatorRunRequest request) {
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(request.Authorisation);
    ArgumentNullException.ThrowIfNull(function);
    var lan = request.Deployment.Context.Target == MobileExecutionTarget.IosDevice;
    var host = null as string;
    if (lan)
      host = TryResolveLanAddress() ?? throw new InvalidOperationException(
          "mob.debug.start.failed: The Mac has no LAN address for the device debug session. Connect " +
          "the Mac and the iPhone to the same network.");
    var applicationId = request.Deployment.BundleIdentifier;
    // Lowercase hex SHA-256 of the same bytecode snapshot that ships with this bundle identifier,
    // so the server can match the exact build.
    var digest = Convert.ToHexString(SHA256.HashData(
        RunService.SnapshotBytecode(
            function, settings, metadata, applicationId))).ToLowerInvariant();
    // 32 random bytes shared only through the launch record. A new secret and session id are made
    // on every call.
    var pairingSecret = RandomNumberGenerator.GetBytes(32);
    var sessionId = Guid.NewGuid().ToString("N");
    var transport = new AuthenticatedMobileDebugServerTransport(
        lan ? IPAddress.Any : IPAddress.Loopback,
        new MobileDebugServerExpectations(sessionId, VM.VM.DefaultTelsarenVersion, applicationId,
            digest, pairingSecret, "1"));
    var session = new RemoteDebugSession(transport);
    // A device gets the resolved LAN IPv4 because the server's bound any-address would be useless
    // to it. A simulator gets the loopback address the transport reports.
    var launch = new MobileDebugLaunch(
        host ?? transport.Address.ToString(), transport.Port,
        sessionId, transport.CertificatePinSha256, pairingSecret);
    return new Launch(
        session, request with { Deployment = request.Deployment with { Debug = launch } });
  }

  /// <summary>
  /// Returns the first IPv4 unicast address on the first interface that is up and not loopback, in
  /// the order the OS lists them. Returns null if there is none, so IPv6-only hosts yield null.
  /// </summary>
  internal static string? TryResolveLanAddress() {
    foreach (var interfaceItem in NetworkInterface.GetAllNetworkInterfaces()
        .Where(item => item.OperationalStatus == OperationalStatus.Up &&
            item.NetworkInterfaceType != NetworkInterfaceType.Loopback)) {
      foreach (var address in interfaceItem.GetIPProperties().UnicastAddresses) {
        if (address.Address.AddressFamily == AddressFamily.InterNetwork) return address.Address.ToString();
      }
    }
    return null;
  }

  internal sealed record Launch(RemoteDebugSession Session,
      MobileSimulatorRunRequest Request);
}
