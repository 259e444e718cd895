/*
 * What opened a continuation: conditional compilation, If, Select, or none.
 */
namespace Telsaren.Studio.Services;

public enum TelsarenContinuationOwner
{
    None = 0,
    ConditionalCompilation = 1,
    If = 2,
    Select = 3,
}
