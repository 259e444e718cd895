using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Telsaren.DebugProtocol;

namespace Telsaren.Studio.Services;

/// <summary>
/// How a mobile app started under the debugger finds and proves itself to the Studio: the debug
/// server's address, the session, the pin of the server's certificate (launch arguments) and the
/// pairing secret (a file in the app's Documents folder, never on the command line).
/// </summary>
internal sealed record MobileDebugLaunch(string Host, int Port, string SessionId, string CertificatePinSha256, byte[] PairingSecret)
{
    /// <summary>The secret as the app reads it: 64 hex digits.</summary>
    internal string SecretHex => Convert.ToHexStringLower(PairingSecret);

    /// <summary>Where the secret goes inside the app's data container.</summary>
    internal string SecretPath(string dataContainer) =>
        Path.Combine(dataContainer, "Documents", MobileDebugTransportContract.SecretLaunchFileName);

    internal IEnumerable<string> ToLaunchArguments() =>
    [
        MobileDebugTransportContract.HostArgument, Host,
        MobileDebugTransportContract.PortArgument, Port.ToString(CultureInfo.InvariantCulture),
        MobileDebugTransportContract.SessionArgument, SessionId,
        MobileDebugTransportContract.CertificatePinArgument, CertificatePinSha256,
    ];
}
