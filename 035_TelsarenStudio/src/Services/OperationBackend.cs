/*
 * Which backend runs an operation: Vm or CSharp.
 */
namespace Telsaren.Studio.Services;

internal enum OperationBackend
{
    Vm = 0,
    CSharp = 1,
}
