/*
 * Pairs a type symbol with construction and inheritance flags and its members.
 */
using Telsaren.Compiler;
namespace Telsaren.StdLib;
public sealed record MobileApiTypeDescriptor(TypeSymbol Type, bool Constructible, bool Inheritable, IReadOnlyList<MemberDescriptor> Members);
