/*
 * Kinds of class member, from constants and properties through subs and functions to events.
 */
namespace Telsaren.Studio.Models;

public enum MemberKind
{
    Constant = 0,
    Property = 1,
    ComputedProperty = 2,
    Sub = 3,
    Function = 4,
    Constructor = 5,
    Destructor = 6,
    Event = 7,
    Enumeration = 8,
}
