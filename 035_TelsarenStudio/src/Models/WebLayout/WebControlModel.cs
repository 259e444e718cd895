/*
 * Models one placed control as a type name with property values, grid placements per breakpoint,
 * child slots and navigation items, with the StdLib descriptors deciding which properties exist,
 * their kinds, defaults and bounds. Reads fall back to the descriptor default computed from Name
 * when nothing is stored, and writes are validated and marked explicit. Placements fall back by
 * breakpoint, with ExtraWide taking Wide's. DeepClone and ContentEquals recurse through slots and
 * navigation items, comparing effective values rather than raw storage.
 */
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>A supported Web control placed on a page or template.</summary>
public sealed class WebControlModel
{
    /// <summary>
    /// Keyed case-insensitively by the descriptor's own name; holds only values seeded by
    /// InitialiseDefaults or written by SetProperty.
    /// </summary>
    private readonly Dictionary<string, WebLayoutPropertyValue> _properties = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only by SetProperty and emptied per name by ResetColourProperty; seeded defaults are
    /// never listed here.
    /// </summary>
    private readonly HashSet<string> _explicitProperties = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<WebBreakpoint, WebControlPlacement> _placements = new(WebBreakpointInfo.All.Length);

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Type { get; set; } = WebControlContracts.Label;
    public string? InstanceClass { get; set; }
    /// <summary>
    /// Resolves InstanceClass first, then NavigationDefinitionClass, then Type.
    /// </summary>
    public string? DeclaredType => InstanceClass ?? NavigationDefinitionClass ?? Type;
    public string Name { get; set; } = "";
    public Guid? SelectedNavigationItemId { get; set; }
    public string? NavigationDefinitionClass { get; set; }
    public IEnumerable<WebNavigationBarItemModel> NavigationItemsPreOrder()
        => NavigationItems.SelectMany(item => item.SelfAndDescendants());
    public bool IsLocked { get; set; }
    public bool IsMouseDragLocked { get; set; }
    public List<WebControlSlotModel> Slots { get; } = [];

    /// <summary>This control and every control in its slots, in pre-order.</summary>
    public IEnumerable<WebControlModel> SelfAndDescendants() =>
        Slots.SelectMany(slot => slot.Controls).SelectMany(child => child.SelfAndDescendants()).Prepend(this);
    public List<WebNavigationBarItemModel> NavigationItems { get; } = [];

    /// <summary>
    /// Rebuilt on each read in descriptor order, with unset properties shown at their defaults.
    /// </summary>
    public IReadOnlyList<(string Name, WebLayoutPropertyValue Value)> Properties =>
    [
        .. WebControlDescriptors.Properties(Type, layoutOnly: true)
            .Select(descriptor => (descriptor.Name, GetProperty(descriptor.Name)))
    ];

    /// <summary>Seeds the canonical descriptor defaults for a newly-added or IDE-loaded control.</summary>
    public void InitialiseDefaults()
    {
        foreach (var descriptor in WebControlDescriptors.Properties(Type, layoutOnly: true))
        {
            // TryAdd keeps any value already stored, and the default is computed from Name now, so
            // a later rename does not change a seeded value.
            _properties.TryAdd(descriptor.Name, WebLayoutPropertyValue.FromRuntime(descriptor.DefaultValue(Name)));
        }
    }

    /// <summary>Seeds the descriptor-owned starter slots that are not present yet.</summary>
    public void InitialiseDefaultSlots()
    {
        var descriptor = WebControlDescriptors.Find(Type)
            ?? throw new InvalidOperationException($"Unknown Web control type '{Type}'.");
        // For example, a minimum of 1 and a default of 3 seeds indices 0 to 2.
        var target = Math.Max(descriptor.MinimumSlotCount, descriptor.DefaultSlotCount);
        for (var index = 0; index < target; index++)
        {
            var slotName = descriptor.DefaultSlotName(index);
            // Existing slots are matched by name ignoring case, so repeated calls add only missing
            // slots.
            if (Slots.All(slot => !slot.Name.Equals(slotName, StringComparison.OrdinalIgnoreCase)))
            {
                // Captions count from zero, so the first tab is "Tab 0".
                Slots.Add(new WebControlSlotModel
                {
                    Name = slotName,
                    Caption = descriptor.SlotsHaveCaptions ? $"Tab {index}" : ""
                });
            }
        }
    }

    public WebLayoutPropertyValue GetProperty(string propertyName)
    {
        var descriptor = WebControlDescriptors.Property(Type, propertyName)
            ?? throw new ArgumentException($"Web control '{Type}' has no property '{propertyName}'.", nameof(propertyName));
        if (!descriptor.IsLayoutProperty)
        {
            throw new ArgumentException($"Web control property '{Type}.{descriptor.Name}' is not persisted in layouts.", nameof(propertyName));
        }

        // Without a stored value the default is recomputed from the current Name on every read.
        return _properties.TryGetValue(descriptor.Name, out var value)
            ? value
            : WebLayoutPropertyValue.FromRuntime(descriptor.DefaultValue(Name));
    }

    public string GetString(string propertyName) => GetProperty(propertyName).StringValue;
    public bool GetBoolean(string propertyName) => GetProperty(propertyName).BooleanValue;
    public long GetInteger(string propertyName) => GetProperty(propertyName).IntegerValue;
    public double GetDouble(string propertyName) => GetProperty(propertyName).DoubleValue;
    public Guid GetControlReference(string propertyName) => GetProperty(propertyName).ControlReferenceValue;
    public IReadOnlyList<string> GetStringList(string propertyName) => GetProperty(propertyName).StringListValue;
    /// <summary>
    /// Relies on the set's case-insensitive comparer rather than a descriptor lookup, so an unknown
    /// name returns false instead of throwing.
    /// </summary>
    public bool HasExplicitProperty(string propertyName) => _explicitProperties.Contains(propertyName);

    /// <summary>
    /// Sets a layout property after validating it against the shared StdLib descriptor.
    /// </summary>
    public void SetProperty(string propertyName, WebLayoutPropertyValue value)
    {
        var descriptor = WebControlDescriptors.Property(Type, propertyName)
            ?? throw new ArgumentException($"Web control '{Type}' has no property '{propertyName}'.", nameof(propertyName));
        // The kind must match before conversion, because the bounds check below runs on the
        // runtime form.
        if (!descriptor.IsLayoutProperty || value.Kind != descriptor.ValueKind)
        {
            throw new ArgumentException($"The value for {Type}.{descriptor.Name} does not match its layout descriptor.", nameof(value));
        }
        var runtime = value.ToRuntime(descriptor);
        if (!descriptor.IsValid(runtime))
        {
            throw new ArgumentException($"The value for {Type}.{descriptor.Name} is outside its descriptor bounds.", nameof(value));
        }

        // Stored only after both checks pass, so a rejected value leaves the previous one in
        // place.
        _properties[descriptor.Name] = value;
        _explicitProperties.Add(descriptor.Name);
    }

    public void ResetColourProperty(string propertyName)
    {
        if (WebControlDescriptors.Property(Type, propertyName) is not { IsLayoutProperty: true, EditorKind: WebControlPropertyEditorKind.Colour } descriptor)
        {
            throw new ArgumentException($"{Type}.{propertyName} is not an editable colour property.", nameof(propertyName));
        }

        // Removing both the value and its explicit mark makes GetProperty return the descriptor
        // default again.
        _properties.Remove(descriptor.Name);
        _explicitProperties.Remove(descriptor.Name);
    }

    /// <summary>
    /// Order: a stored placement; for ExtraWide, Wide's placement relabelled; otherwise 0, 0, the
    /// full column count, 1 and Fixed, so an unplaced Medium control gets (Medium, 0, 0, 8, 1,
    /// Fixed).
    /// </summary>
    public WebControlPlacement GetPlacement(WebBreakpoint breakpoint)
        => _placements.TryGetValue(breakpoint, out var placement)
            ? placement
            : breakpoint == WebBreakpoint.ExtraWide
                ? GetPlacement(WebBreakpoint.Wide) with { Breakpoint = WebBreakpoint.ExtraWide }
                : new WebControlPlacement(breakpoint, 0, 0, WebBreakpointInfo.ColumnCount(breakpoint), 1, WebHeightMode.Fixed);

    /// <summary>
    /// True only when ExtraWide was stored, not when it is derived from Wide.
    /// </summary>
    public bool HasExtraWidePlacement => _placements.ContainsKey(WebBreakpoint.ExtraWide);

    public void RemoveExtraWidePlacement() => _placements.Remove(WebBreakpoint.ExtraWide);

    public void SetPlacement(WebControlPlacement placement)
    {
        // Rejects cast values outside the enum; ExtraWide is accepted.
        if (!Enum.IsDefined(placement.Breakpoint))
        {
            throw new ArgumentOutOfRangeException(nameof(placement), "Unknown web breakpoint.");
        }

        _placements[placement.Breakpoint] = placement;
    }

    /// <summary>
    /// ExtraWide is not required, since GetPlacement derives it from Wide.
    /// </summary>
    public bool HasCompletePlacements => WebBreakpointInfo.All.All(_placements.ContainsKey);

    /// <summary>
    /// Yields only stored placements, in Known order, so a derived ExtraWide is left out.
    /// </summary>
    public IEnumerable<WebControlPlacement> Placements
        => WebBreakpointInfo.Known.Where(_placements.ContainsKey).Select(GetPlacement);

    public WebControlModel DeepClone()
    {
        var clone = new WebControlModel
        {
            Id = Id,
            Type = Type,
            InstanceClass = InstanceClass,
            Name = Name,
            IsLocked = IsLocked,
            IsMouseDragLocked = IsMouseDragLocked,
            SelectedNavigationItemId = SelectedNavigationItemId,
            NavigationDefinitionClass = NavigationDefinitionClass
        };

        foreach (var property in _properties)
        {
            clone._properties[property.Key] = property.Value.DeepClone();
        }

        foreach (var explicitProperty in _explicitProperties)
        {
            clone._explicitProperties.Add(explicitProperty);
        }

        // Placements are assigned as they are, while property values, slots and navigation items
        // are deep-cloned.
        foreach (var placement in _placements.Values)
        {
            clone._placements[placement.Breakpoint] = placement;
        }

        foreach (var slot in Slots)
        {
            clone.Slots.Add(slot.DeepClone());
        }

        clone.NavigationItems.AddRange(NavigationItems.Select(item => item.DeepClone()));

        return clone;
    }

    public bool ContentEquals(WebControlModel? other)
    {
        // Counts are compared before the navigation Zip, which would otherwise stop at the shorter
        // list.
        if (other is null
            || Id != other.Id
            || Type != other.Type
            || InstanceClass != other.InstanceClass
            || Name != other.Name
            || HasExtraWidePlacement != other.HasExtraWidePlacement
            || Slots.Count != other.Slots.Count
            || SelectedNavigationItemId != other.SelectedNavigationItemId
            || NavigationDefinitionClass != other.NavigationDefinitionClass
            || NavigationItems.Count != other.NavigationItems.Count
            || !NavigationItems.Zip(other.NavigationItems).All(pair => pair.First.ContentEquals(pair.Second))
            || IsLocked != other.IsLocked
            || IsMouseDragLocked != other.IsMouseDragLocked)
        {
            return false;
        }

        // Effective values are compared, so a stored default matches an unset property, except
        // that colours must also agree on being explicit.
        foreach (var descriptor in WebControlDescriptors.Properties(Type, layoutOnly: true))
        {
            if (!GetProperty(descriptor.Name).ContentEquals(other.GetProperty(descriptor.Name)))
            {
                return false;
            }

            if (descriptor.EditorKind == WebControlPropertyEditorKind.Colour && HasExplicitProperty(descriptor.Name) != other.HasExplicitProperty(descriptor.Name))
            {
                return false;
            }
        }

        // Covers a derived ExtraWide too; the HasExtraWidePlacement check above separates stored
        // from derived when both resolve equal.
        foreach (var breakpoint in WebBreakpointInfo.Known)
        {
            if (GetPlacement(breakpoint) != other.GetPlacement(breakpoint))
            {
                return false;
            }
        }

        // Counts already matched, so Zip pairs every slot in order.
        return Slots.Zip(other.Slots).All(pair => pair.First.ContentEquals(pair.Second));
    }
}
