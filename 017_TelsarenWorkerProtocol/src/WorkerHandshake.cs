/*
 * Checks a worker's hello against the values the launcher expects, throwing a coded
 * WorkerProtocolException at the first failed check: major protocol version, then process id, then
 * session secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Telsaren.WorkerProtocol;

public static class WorkerHandshake
{
    public static void ValidateHello(WorkerHello hello, string expectedSessionSecret, int expectedProcessId)
    {
        ArgumentNullException.ThrowIfNull(hello);
        ArgumentNullException.ThrowIfNull(expectedSessionSecret);

        // Only the major version must match; any minor version passes.
        if (hello.ProtocolMajor != 1)
        {
            throw new WorkerProtocolException("version_mismatch", "The Worker host uses an incompatible protocol version.");
        }
        // A process id of zero or below is refused even when the expected id is the same value.
        if (hello.ProcessId <= 0 || hello.ProcessId != expectedProcessId)
        {
            throw new WorkerProtocolException("handshake_identity", "The Worker Hello message does not identify the launched child process.");
        }

        var actual = Encoding.UTF8.GetBytes(hello.SessionSecret ?? "");
        var expected = Encoding.UTF8.GetBytes(expectedSessionSecret);
        // Both secrets are compared as UTF-8 bytes, and FixedTimeEquals takes the same time
        // wherever the bytes differ.
        if (actual.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new WorkerProtocolException("authentication_failed", "The Worker host did not authenticate.");
        }
    }
}

public sealed class WorkerProtocolException : Exception
{
    /// <summary>
    /// Holds a short reason string, such as version_mismatch or authentication_failed, alongside
    /// the readable message.
    /// </summary>
    public string Code { get; }

    public WorkerProtocolException(string code, string message) : base(message)
    {
        Code = code;
    }

    public WorkerProtocolException(string code, string message, Exception innerException) : base(message, innerException)
    {
        Code = code;
    }
}
