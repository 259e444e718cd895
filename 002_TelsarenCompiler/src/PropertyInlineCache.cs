/*
 * Records the receiver class and field slot cached for a property access, tagged with a
 * PropertyCacheKind.
 */
using System.Collections.Frozen;

namespace Telsaren.Compiler;

public struct PropertyInlineCache
{
    public object ReceiverClass;
    public int FieldSlot;
    public PropertyCacheKind Kind;
}
