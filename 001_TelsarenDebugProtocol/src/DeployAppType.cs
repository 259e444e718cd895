/*
 * Byte-backed enum of deployable app kinds: command line (0), desktop (1), web (2).
 */
namespace Telsaren.DebugProtocol;

public enum DeployAppType : byte
{
    CommandLine = 0,

    Desktop = 1,

    Web = 2,
}
