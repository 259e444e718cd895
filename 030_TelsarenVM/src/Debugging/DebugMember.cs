/*
 * Builds the member lists a debugger shows for an object instance or for a class's shared members.
 * ForInstance walks the instance's fields and drops '$'-prefixed names and names hidden anywhere
 * on the class chain. It splits the remaining fields into object values whose class chain includes
 * a class named Control and everything else. The control fields become one leading group entry.
 * The rest are merged with computed and optional native property names and sorted
 * case-insensitively. ControlFieldsOf applies the same filter and yields only the group's
 * contents, so the two loops must stay in step.
 */
namespace Telsaren.VM.Debugging;

/// <summary>Where a debugger member's value comes from.</summary>
public enum DebugMemberKind
{
    Field,
    ComputedProperty,
    NativeProperty,
    ControlGroup,
}

/// <summary>
/// A renderable member of an object or class.
/// </summary>
public sealed class DebugMember
{
    public string Name { get; }
    public DebugMemberKind Kind { get; }

    /// <summary>The current value. Present for fields and shared members;
    /// absent for computed and native properties.</summary>
    public Value? FieldValue { get; }

    /// <summary>A nested collection of members, populated only for a
    /// <see cref="DebugMemberKind.ControlGroup"/>.</summary>
    public IReadOnlyList<DebugMember>? GroupMembers { get; }

    /// <summary>
    /// Private so that only the factories below create members: FieldValue is null for every kind
    /// except Field, and GroupMembers is set only for ControlGroup.
    /// </summary>
    private DebugMember(
        string name,
        DebugMemberKind kind,
        Value? fieldValue,
        IReadOnlyList<DebugMember>? groupMembers = null)
    {
        Name = name;
        Kind = kind;
        FieldValue = fieldValue;
        GroupMembers = groupMembers;
    }

    public static DebugMember Field(string name, Value value) =>
        new(name, DebugMemberKind.Field, value);

    public static DebugMember ComputedProperty(string name) =>
        new(name, DebugMemberKind.ComputedProperty, null);

    public static DebugMember NativeProperty(string name) =>
        new(name, DebugMemberKind.NativeProperty, null);

    /// <summary>
    /// The display name carries the count, so three control fields give "Controls (3)". The list
    /// reference is stored as given, so callers sort it before passing it in.
    /// </summary>
    public static DebugMember ControlGroup(IReadOnlyList<DebugMember> fields) =>
        new($"Controls ({fields.Count})", DebugMemberKind.ControlGroup, null,
            fields);
}

/// <summary>
/// Enumerates the members of an instance or a class, with control-typed
/// fields collected into a single sorted group.
/// </summary>
public static class DebugMemberList
{
    public static IReadOnlyList<DebugMember> ForInstance(
        TelsarenInstance instance,
        IDebugInspection? vm,
        bool includeNativeProperties)
    {
        var ordinary = new List<DebugMember>();
        var controls = new List<DebugMember>();

        foreach (var (name, fieldValue) in instance.EnumerateFields())
        {
            if (IsHiddenField(instance.Class, name))
                continue;

            // IsObject is checked first because AsObject is only meaningful for object values.
            // Non-object values always land in the ordinary list.
            if (fieldValue.IsObject && InheritsFromControl(fieldValue.AsObject))
                controls.Add(DebugMember.Field(name, fieldValue));
            else
                ordinary.Add(DebugMember.Field(name, fieldValue));
        }

        // Names supplied by the inspection interface take precedence. The class-method scan is
        // used only when vm is null or returns null. Native properties appear only when a vm is
        // present and the caller asks for them.
        var computedProperties = vm?.GetComputedPropertyNames(instance)
            ?? GetComputedPropertyNames(instance.Class);
        var nativeProperties = vm is not null && includeNativeProperties
            ? vm.GetNativePropertyNames(instance)
            : Array.Empty<string>();

        var others = new List<DebugMember>();
        others.AddRange(ordinary);
        others.AddRange(computedProperties.Select(DebugMember.ComputedProperty));
        others.AddRange(nativeProperties.Select(DebugMember.NativeProperty));
        // Fields, computed properties and native properties are sorted together, so they
        // interleave alphabetically regardless of kind. For example, "alpha" (field), "Beta"
        // (computed) and "gamma" (field) stay in that order.
        others.Sort((a, b) => string.Compare(a.Name, b.Name,
            StringComparison.OrdinalIgnoreCase));

        // One extra slot is reserved for the control group, which is always inserted ahead of
        // every other member.
        var grouped = new List<DebugMember>(others.Count + 1);
        // No group entry is produced when there are no control fields, so an instance without
        // controls yields only its sorted members.
        if (controls.Count > 0)
        {
            controls.Sort((a, b) => string.Compare(a.Name, b.Name,
                StringComparison.OrdinalIgnoreCase));
            grouped.Add(DebugMember.ControlGroup(controls));
        }
        grouped.AddRange(others);
        return grouped;
    }

    /// <summary>Control-typed fields of the instance, sorted by name.</summary>
    public static IReadOnlyList<DebugMember> ControlFieldsOf(TelsarenInstance instance)
    {
        var controls = new List<DebugMember>();
        foreach (var (name, fieldValue) in instance.EnumerateFields())
        {
            if (IsHiddenField(instance.Class, name))
                continue;
            if (fieldValue.IsObject && InheritsFromControl(fieldValue.AsObject))
                controls.Add(DebugMember.Field(name, fieldValue));
        }
        controls.Sort((a, b) => string.Compare(a.Name, b.Name,
            StringComparison.OrdinalIgnoreCase));
        return controls;
    }

    public static IReadOnlyList<DebugMember> ForClassInfo(DebugClassInfo info)
    {
        var members = new List<DebugMember>(info.SharedMembers.Count);
        foreach (var shared in info.SharedMembers)
        {
            // Shared members whose Slot is -2 are listed as computed properties without a value.
            // Every other shared member is listed as a field with its stored value. Input order is
            // kept and nothing is sorted.
            if (shared.Slot == -2)
                members.Add(DebugMember.ComputedProperty(shared.Name));
            else
                members.Add(DebugMember.Field(shared.Name, shared.Value));
        }
        return members;
    }

    private static bool InheritsFromControl(TelsarenInstance instance)
    {
        // The instance's own class is checked first, then each superclass. A case-insensitive name
        // match at any depth counts.
        for (var cls = instance.Class; cls is not null; cls = cls.Superclass)
        {
            if (string.Equals(cls.Name, "Control", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // Synthetic '$' fields and fields a class marks as debugger-hidden
    // are not shown.
    private static bool IsHiddenField(TelsarenClass klass, string name)
    {
        if (name.StartsWith('$')) return true;
        // Hidden-name lists are inherited: a name hidden by any base class is also hidden in every
        // subclass.
        for (var cls = klass; cls is not null; cls = cls.Superclass)
        {
            if (cls.DebuggerHiddenFieldNames?.Contains(name) == true)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts only method keys of the form "$get_&lt;name&gt;/" with the slash as the last
    /// character. "$get_Width/" yields "Width", while "$get_Width/1" or "$get_Width" are skipped.
    /// Because the walk starts at klass and the set ignores case, the most-derived accessor wins
    /// and each name appears once. Results are ordered by class depth, then by dictionary key
    /// order.
    /// </summary>
    public static List<string> GetComputedPropertyNames(TelsarenClass klass)
    {
        var properties = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A child accessor overrides an inherited accessor with the same
        // name. Preserve the most-derived method key and visit each property
        // once.
        for (var cls = klass; cls is not null; cls = cls.Superclass)
        {
            foreach (var methodName in cls.Methods.Keys)
            {
                if (!methodName.StartsWith("$get_", StringComparison.OrdinalIgnoreCase))
                    continue;

                var slash = methodName.IndexOf('/');
                if (slash < 0 || slash != methodName.Length - 1)
                    continue;

                // 5 is the length of "$get_". The prefix test ignores case, so "$GET_x/" also
                // yields "x".
                var property = methodName[5..slash];
                // Field slots are checked on the starting class only, so a property whose name
                // matches one of that class's fields is left out.
                if (klass.FieldSlots.ContainsKey(property))
                    continue;

                if (seen.Add(property))
                    properties.Add(property);
            }
        }

        return properties;
    }
}
