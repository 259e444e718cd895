/*
 * Lets a debugger list and read native property names and values, with computed property names by
 * default taken from the instance's class.
 */
using System.Collections.Generic;
using Telsaren.VM.Debugging;

namespace Telsaren.VM;

public interface IDebugInspection
{
    IReadOnlyList<string> GetNativePropertyNames(TelsarenInstance instance);
    IReadOnlyList<string> GetComputedPropertyNames(TelsarenInstance instance) => DebugMemberList.GetComputedPropertyNames(instance.Class);
    bool TryGetNativePropertyValue(TelsarenInstance instance, string propertyName, out Value value);
}
