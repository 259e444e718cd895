/*
 * Byte-sized enum of two execution modes: Debug as 0, Profile as 1.
 */
namespace Telsaren.DebugProtocol;

public enum DeploymentExecutionMode : byte
{
    Debug = 0,

    Profile = 1,
}
