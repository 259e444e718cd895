/*
 * Looks up web control descriptors by type name and builds each control's effective property list
 * by walking its base-type chain. Property and LayoutProperty both go through Properties, which
 * rebuilds the chain on every call. The catalogue is built once in static initializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib.Web.Controls;

public static partial class WebControlDescriptors
{
    private static readonly string[] SystemSymbolNames = SystemSymbolRegistry.All.Select(definition => definition.Name).ToArray();
    public static IReadOnlyList<WebControlDescriptor> All { get; } = CreateCatalogue();
    /// <summary>
    /// This relies on All being set first: static initializers run in textual order, so moving this
    /// line above All would make it read null.
    /// </summary>
    public static IReadOnlyList<WebControlDescriptor> PaletteControls { get; } = All.Where(descriptor => descriptor.IsPaletteControl).ToArray();
    /// <summary>
    /// The match ignores case, the first matching catalogue entry wins, and a null name yields
    /// null.
    /// </summary>
    public static WebControlDescriptor? Find(string typeName) => typeName is null ? null : All.FirstOrDefault(descriptor => descriptor.TypeName.Equals(typeName, StringComparison.OrdinalIgnoreCase));
    public static string? CanonicalType(string typeName) => Find(typeName)?.TypeName;

    public static IReadOnlyList<WebControlPropertyDescriptor> Properties(string typeName, bool layoutOnly = false, bool renderOnly = false)
    {
        var descriptor = Find(typeName);
        if (descriptor is null) return Array.Empty<WebControlPropertyDescriptor>();
        var chain = new Stack<WebControlDescriptor>();
        // The chain ends when a base name is null or unknown; the stack makes the root base pop
        // first.
        for (var current = descriptor; current is not null; current = Find(current.BaseTypeName)) chain.Push(current);
        var declared = new List<WebControlPropertyDescriptor>();
        while (chain.Count > 0) declared.AddRange(chain.Pop().DeclaredProperties);
        // Only the first property named exactly TabStop takes this control's default.
        if (descriptor.DefaultTabStop is { } defaultTabStop)
            for (var i = 0; i < declared.Count; i++)
                if (declared[i].Name.Equals("TabStop", StringComparison.Ordinal))
                { declared[i] = declared[i].WithDefaultValue(_ => WebPropertyValue.Boolean(defaultTabStop)); break; }
        // For each name, compared without case, the last declaration wins, so a derived Width
        // replaces an inherited width but keeps the inherited position.
        return declared
            .GroupBy(property => property.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Where(property => !layoutOnly || property.IsLayoutProperty)
            .Where(property => !renderOnly || property.IsRenderProperty)
            .ToArray();
    }

    public static WebControlPropertyDescriptor? Property(string typeName, string propertyName)
        => Properties(typeName).FirstOrDefault(property => property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike Property, this layout-name match is case-sensitive.
    /// </summary>
    public static WebControlPropertyDescriptor? LayoutProperty(string typeName, string layoutName)
        => Properties(typeName, layoutOnly: true).FirstOrDefault(property => property.LayoutName.Equals(layoutName, StringComparison.Ordinal));

}
