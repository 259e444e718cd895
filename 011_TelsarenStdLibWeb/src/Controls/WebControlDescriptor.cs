using System;
using System.Collections.Generic;

namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Describes a built-in web control: its palette entry, default placements,
/// declared properties and events, and supported slots.
/// </summary>
public sealed record WebControlDescriptor(
	string TypeName,
	string BaseTypeName,
	bool IsAbstract,
	string PaletteGroup,
	int PaletteOrder,
	WebControlPreviewKind PreviewKind,
	WebControlDefaultPlacement CompactPlacement,
	WebControlDefaultPlacement MediumPlacement,
	WebControlDefaultPlacement WidePlacement,
	IReadOnlyList<WebControlPropertyDescriptor> DeclaredProperties,
	IReadOnlyList<WebControlEventDescriptor> DeclaredEvents,
	IReadOnlyList<string> SupportedSlots,
	int MinimumSlotCount = 0,
	int MaximumSlotCount = 0,
	WebControlSlotKind SlotKind = WebControlSlotKind.None,
	int DefaultSlotCount = 0,
	bool? DefaultTabStop = null,
	bool IsPaletteControl = true)
{
	/// <summary>Gets the default tab stop setting, if the control defines one.</summary>
	public bool? DefaultTabStop { get; } = DefaultTabStop;

	/// <summary>
	/// Gets the canonical slot name for the supplied name at the given index,
	/// or null when the name does not match the slot at that index.
	/// </summary>
	public string? CanonicalSlotName(string name, int index)
	{
		// A negative index would throw inside the Fixed lookup and could match names such as
		// "Tab-1" for indexed kinds, so it is rejected up front as no match.
		if (index < 0)
			return null;

		// The name must match the slot at this exact index, ignoring case, and the stored casing
		// is returned, so "tab2" at index 2 yields "Tab2". Indexed kinds are bounded by
		// MaximumSlotCount rather than SupportedSlots, so with the default of 0 nothing matches.
		return SlotKind switch
		{
			WebControlSlotKind.None => null,
			WebControlSlotKind.Fixed when index < SupportedSlots.Count
				&& SupportedSlots[index].Equals(name, StringComparison.OrdinalIgnoreCase)
				=> SupportedSlots[index],
			WebControlSlotKind.IndexedTabs when index < MaximumSlotCount
				&& $"Tab{index}".Equals(name, StringComparison.OrdinalIgnoreCase)
				=> $"Tab{index}",
			WebControlSlotKind.IndexedPages when index < MaximumSlotCount
				&& $"Page{index}".Equals(name, StringComparison.OrdinalIgnoreCase)
				=> $"Page{index}",
			_ => null,
		};
	}

	/// <summary>
	/// Gets the deterministic default slot name for the supplied index.
	/// </summary>
	public string DefaultSlotName(int index)
		=> SlotKind switch
		{
			WebControlSlotKind.Fixed when index >= 0 && index < SupportedSlots.Count
				=> SupportedSlots[index],
			WebControlSlotKind.IndexedTabs when index >= 0 && index < MaximumSlotCount
				=> $"Tab{index}",
			WebControlSlotKind.IndexedPages when index >= 0 && index < MaximumSlotCount
				=> $"Page{index}",
			_ => throw new ArgumentOutOfRangeException(nameof(index)),
		};

	/// <summary>Gets whether the slots are indexed tabs.</summary>
	public bool SlotsHaveCaptions => SlotKind == WebControlSlotKind.IndexedTabs;
}
