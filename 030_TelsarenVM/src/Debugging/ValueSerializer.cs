/*
 * Builds debugger variable nodes from runtime values, one level at a time. SerializeShallowRoot
 * gives a node its display text and child count and, when it has children, an id from the caller's
 * registerReference callback. A later expansion passes the matching DebugValueReference to
 * SerializeChildrenPage, which walks EnumerateChildren and makes each child another shallow node.
 * SerializeWithBudget does the same for a top-level value and fills its first page at once. Every
 * label, display string and child node goes through the shared budget, so one budget used across
 * several calls limits all of them together.
 */
using Telsaren.DebugProtocol;

namespace Telsaren.VM.Debugging;

/// <summary>
/// Turns runtime values into the debugger's variable trees. A root is sent shallow: its children
/// are fetched later, a page at a time, through the reference id the debugger registers for it.
/// Every string and child node is charged to the caller's budget.
/// </summary>
public static class ValueSerializer
{
    /// <summary>A value and one level of its children.</summary>
    public static DebugVariable SerializeWithBudget(
        string name,
        Value value,
        DebugValueSerializationBudget budget,
        IDebugInspection? vm = null,
        IDebugInspection? childInspection = null,
        int depth = 0,
        string? path = null,
        bool selectedComputedPropertiesOnly = false,
        Func<DebugValueReference, int>? registerReference = null)
    {
        // vm is preferred over childInspection. Either may be null, and then native properties are
        // skipped when the children are listed.
        var variable = SerializeShallowRoot(name, value, budget, vm ?? childInspection, path, registerReference);
        // A computed property's own value is shown without listing its members.
        if (selectedComputedPropertiesOnly || depth > 0 || !variable.HasChildren)
            return variable;

        // The first page starts at child 0 and is sized to the budget's collection limit. If
        // registerReference was null, the node's VariablesReference stays at its default, but the
        // children are still filled in here.
        variable.Children = SerializeChildrenPage(
            DebugValueReference.ForValue(value), variable.VariablesReference, 0,
            budget.MaxCollectionChildren, budget, vm ?? childInspection, path, registerReference);
        return variable;
    }

    /// <summary>A value with its child count; its children stay behind the reference id.</summary>
    public static DebugVariable SerializeShallowRoot(
        string name,
        Value value,
        DebugValueSerializationBudget budget,
        IDebugInspection? vm,
        string? path = null,
        Func<DebugValueReference, int>? registerReference = null)
    {
        // The count follows the same cases as EnumerateChildren: a completed Task counts 2 (State
        // and Result), a pending one 1, and objects count their members with native properties
        // included.
        var childCount = CountChildren(value, vm);
        var variable = new DebugVariable
        {
            Name = budget.LimitLabel(name),
            Value = budget.LimitString(Display(value)),
            Type = value.TypeName,
            HasChildren = childCount > 0,
            ChildCount = childCount,
            ExpressionPath = path,
        };
        // An id is requested only for a node with children, so leaf values add no entries to the
        // caller's reference table.
        if (childCount > 0 && registerReference is not null)
            variable.VariablesReference = registerReference(DebugValueReference.ForValue(value));
        return variable;
    }

    /// <summary>A class or module with its shared members behind a reference id.</summary>
    public static DebugVariable SerializeClassInfo(
        DebugClassInfo info,
        DebugValueSerializationBudget budget,
        Func<DebugValueReference, int>? registerReference = null)
    {
        // A class has no display text. Its path is its own name, so its member paths read as
        // Name.Member.
        var variable = new DebugVariable
        {
            Name = budget.LimitLabel(info.Name),
            Value = "",
            Type = info.Kind.ToDisplayName(),
            HasChildren = info.SharedMembers.Count > 0,
            ChildCount = info.SharedMembers.Count,
            ExpressionPath = info.Name,
        };
        if (variable.HasChildren && registerReference is not null)
            variable.VariablesReference = registerReference(DebugValueReference.ForClassInfo(info));
        return variable;
    }

    /// <summary>The children from start, at most count of them, of the value a reference names.</summary>
    public static List<DebugVariable> SerializeChildrenPage(
        DebugValueReference reference,
        int variablesReference,
        int start,
        int count,
        DebugValueSerializationBudget budget,
        IDebugInspection? vm,
        string? expressionPath,
        Func<DebugValueReference, int>? registerReference = null)
    {
        // start is a position among the enumerated children; a start past the end gives an empty
        // page because Skip yields nothing.
        ArgumentOutOfRangeException.ThrowIfNegative(start);
        var children = new List<DebugVariable>();
        // Enumeration is lazy, so skipped children are still walked but not serialized.
        foreach (var (name, value, childPath, kind) in EnumerateChildren(reference, vm, expressionPath).Skip(start))
        {
            // The page ends at the smaller of count and the budget's collection limit, or when the
            // budget refuses another node. The limit is tested first, so no node is reserved that
            // is not then added. Example: start 40, count 50 and limit 20 give children [40] to
            // [59].
            if (children.Count >= Math.Min(count, budget.MaxCollectionChildren) || !budget.TryReserveChildNode())
                break;
            // Computed properties are listed by name only, so paging never runs their code. Native
            // properties arrive here already read and marked as fields.
            children.Add(kind switch
            {
                DebugMemberKind.ComputedProperty => new DebugVariable
                {
                    Name = budget.LimitLabel(name), Value = "", Type = "Property", ExpressionPath = childPath,
                },
                DebugMemberKind.ControlGroup => Group(name, reference, budget, registerReference),
                _ => SerializeShallowRoot(name, value, budget, vm, childPath, registerReference),
            });
        }
        return children;
    }

    private static DebugVariable Group(
        string name,
        DebugValueReference owner,
        DebugValueSerializationBudget budget,
        Func<DebugValueReference, int>? registerReference)
    {
        // A group always claims children, even when no id can be registered for it.
        var group = new DebugVariable { Name = budget.LimitLabel(name), Value = "", Type = "", HasChildren = true };
        // The group's reference names this page's own container and keeps its native-property
        // setting. A class-info reference has no container, so its groups get no id.
        if (registerReference is not null && owner.Container is { } container)
            group.VariablesReference = registerReference(DebugValueReference.ForControlGroup(container, owner.IncludeNativeProperties));
        return group;
    }

    private static IEnumerable<(string Name, Value Value, string? Path, DebugMemberKind Kind)> EnumerateChildren(
        DebugValueReference reference,
        IDebugInspection? vm,
        string? path)
    {
        // Class info is checked first, and nothing else is tried after it. Member paths hang off
        // the class name, not the incoming path.
        if (reference.ClassInfo is { } info)
        {
            foreach (var member in DebugMemberList.ForClassInfo(info))
                yield return (member.Name, member.FieldValue ?? Value.NothingValue, Member(info.Name, member.Name), member.Kind);
            yield break;
        }
        // A reference with neither class info nor a container has no children.
        if (reference.Container is not { } value)
            yield break;

        if (value.IsArray)
        {
            var index = 0;
            foreach (var item in value.AsArray)
            {
                // Array items use their index as the label and call syntax in the path: under arr
                // they become arr(0), arr(1) and so on.
                yield return ($"[{index}]", item, path is null ? null : $"{path}({index})", DebugMemberKind.Field);
                index++;
            }
        }
        else if (value.IsDictionary)
        {
            // Keys enter the path as literals, so a string key a"b under d becomes d("a""b"). The
            // label uses the key's plain text.
            foreach (var (key, item) in value.AsDictionary.Entries)
                yield return ($"[{key}]", item, path is null ? null : $"{path}({Literal(key)})", DebugMemberKind.Field);
        }
        else if (value.IsKeyValuePair)
        {
            yield return ("Key", value.AsKeyValuePair.Key, Member(path, "Key"), DebugMemberKind.Field);
            yield return ("Value", value.AsKeyValuePair.Val, Member(path, "Value"), DebugMemberKind.Field);
        }
        else if (value.IsRef)
        {
            // The boxed value keeps the Ref's own path rather than adding a member name.
            yield return ("Value", value.AsRef.Value, path, DebugMemberKind.Field);
        }
        else if (value.IsTask)
        {
            var task = value.AsTask;
            // The state is shown as its enum name. Result appears only after completion, which
            // matches the 2 or 1 that CountChildren gives.
            yield return ("State", Value.Str(task.State.ToString()), Member(path, "State"), DebugMemberKind.Field);
            if (task.State == TaskState.Completed)
                yield return ("Result", task.Result, Member(path, "Result"), DebugMemberKind.Field);
        }
        else if (value.IsObject)
        {
            var instance = value.AsObject;
            // Control-only references list just control fields; other references list all instance
            // members, with native properties as the reference asks.
            var members = reference.ControlsOnly
                ? DebugMemberList.ControlFieldsOf(instance)
                : DebugMemberList.ForInstance(instance, vm, reference.IncludeNativeProperties);
            foreach (var member in members)
            {
                var memberValue = member.FieldValue ?? Value.NothingValue;
                // A native property is dropped when there is no inspector or the inspector cannot
                // read it. One that is read is reported as a Field.
                if (member.Kind == DebugMemberKind.NativeProperty &&
                    (vm is null || !vm.TryGetNativePropertyValue(instance, member.Name, out memberValue)))
                    continue;
                yield return (member.Name, memberValue, Member(path, member.Name),
                    member.Kind == DebugMemberKind.NativeProperty ? DebugMemberKind.Field : member.Kind);
            }
        }
    }

    private static int CountChildren(Value value, IDebugInspection? vm) => value.Type switch
    {
        TelsarenType.Array => value.AsArray.Count,
        TelsarenType.Dictionary => value.AsDictionary.Count,
        TelsarenType.KeyValuePair => 2,
        TelsarenType.Ref => 1,
        TelsarenType.Task => value.AsTask.State == TaskState.Completed ? 2 : 1,
        TelsarenType.Object => DebugMemberList.ForInstance(value.AsObject, vm, includeNativeProperties: true).Count,
        _ => 0,
    };

    /// <summary>
    /// Strings are wrapped in quotes without escaping; other values use their display form.
    /// </summary>
    private static string Display(Value value) => value.IsString ? "\"" + value.AsString + "\"" : value.ToDisplayString();

    /// <summary>
    /// Non-string keys use ToString unchanged.
    /// </summary>
    private static string Literal(Value key) => key.IsString ? "\"" + key.AsString.Replace("\"", "\"\"") + "\"" : key.ToString();

    /// <summary>
    /// A null path stays null, so children of a value without a path have no paths either.
    /// </summary>
    private static string? Member(string? path, string name) => path is null ? null : path + "." + name;
}
