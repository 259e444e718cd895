/*
 * Tags property cache entries by kind; Field is 1, so a zero-initialised value matches no member.
 */
namespace Telsaren.Compiler;

public enum PropertyCacheKind : byte
{
    Field = 1
}
