/*
 * Holds the test protocol's fixed vocabulary as compile-time constants: version numbers for the
 * protocol, testing API, manifest and result schemas, the names of the two transport kinds, and
 * the message kind names.
 */
namespace Telsaren.TestProtocol;

public static class TestProtocolVersions
{
    /// <summary>
    /// Referencing assemblies copy const values in at compile time, so a change here needs those
    /// callers rebuilt.
    /// </summary>
    public const int Protocol = 1;
    public const int TestingApi = 1;
    public const int ManifestSchema = 1;
    public const int ResultSchema = 1;
}

public static class TestTransportKinds
{
    public const string NamedPipe = "named-pipe";
    public const string UnixDomainSocket = "unix-domain-socket";
}

public static class TestMessageKinds
{
    public const string Hello = "hello";
    public const string HelloAccepted = "helloAccepted";
    public const string RunStarted = "runStarted";
    public const string TestStarted = "testStarted";
    public const string Output = "output";
    public const string TestFinished = "testFinished";
    public const string RunFinished = "runFinished";
    public const string HostWarning = "hostWarning";
    public const string HostError = "hostError";
    public const string Cancel = "cancel";
}
