/*
 * Names the kinds of member a descriptor can describe.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public enum MemberDescriptorKind
{
    Method,
    Property,
    Event,
    Constructor,
    Field
}
