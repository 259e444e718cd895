using Telsaren.Studio.Models;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using System.Linq;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
	/// <summary>
	/// Applies one typography value as a selected-control command. Revert operations replay each
	/// control's prior explicit value (including "absent"), so group-level use of the current property
	/// currency does not destroy unrelated per-control authored state.
	/// </summary>
	internal void ChangeDesignerTypography<T>(
		IReadOnlyList<DesignerControlViewModel> controls,
		string property,
		Func<DesignerControlViewModel, T> read,
		Action<DesignerControlViewModel, T> write,
		T value)
	{
		// The snapshot is taken before any write; revert replays it, including whether each
		// control had an explicit value at all.
		var before = controls
			.Select(control => (control, explicitValue: read(control), hadExplicitValue: DesignerTypographyValue.ExplicitValue(control, property) != null))
			.ToArray();
		// One routine serves the first application, redo and undo, so all three go through the
		// same synchronisation.
		void Apply(bool revert)
		{
			try
			{
				if (revert)
					ApplyDesignerTypographySnapshot(before, property, (c, v) => write(c, (T)v));
				else
					foreach (var item in before)
						write(item.control, value);
			}
			finally
			{
				// If mutation fails before every control receives the common property, never compare against
				// the group's current value and reset unrelated per-control overrides as though this command
				// had authored them. Synchronize can clear a partial selected-control effect before reporting.
				SyncAllDesignerTypographyProperties();
			}
		}
		// The value is applied before deciding whether the command is worth an undo entry.
		Apply(false);
		// No undo entry is pushed when every control's prior read value and explicit state already
		// agree with the applied value.
		if (before.All(items => items.explicitValue != null
			? items.hadExplicitValue && EqualityComparer<T>.Default.Equals(items.explicitValue, value)
			: !items.hadExplicitValue)) return;
		PushPropertyUndoAction(
			redo: () => Apply(false),
			revert: () => Apply(true));
	}

	/// <summary>
	/// Resets every typography command represented by the palette. Chart Name/Description fields are
	/// separate text properties and are deliberately preserved; only the authored axis-title and
	/// legend typography overrides are removed.
	/// </summary>
	internal void ResetDesignerChartTypography(IReadOnlyList<DesignerControlViewModel> controls)
	{
		// Only these four chart properties are reset; the chart Name and Description text stays
		// untouched.
		string[] properties = ["ChartTitleFontName", "ChartTitleFontSize", "ChartLegendFontName", "ChartLegendFontSize"];
		// The authored set per control lets revert tell an absent override apart from one that
		// merely held the same value.
		var before = controls
			.Select(control => (
				control,
				titleFont: control.ChartTitleFontName,
				titleSize: control.ChartTitleFontSize,
				legendFont: control.ChartLegendFontName,
				legendSize: control.ChartLegendFontSize,
				hadAuthored: properties.Where(property => DesignerTypographyValue.ExplicitValue(control, property) != null).ToHashSet(StringComparer.Ordinal)))
			.ToArray();
		// Skip a no-op reset, including a selection that is already displaying the inherited defaults.
		if (before.All(x => x.hadAuthored.Count == 0 && x.titleFont == "" &&
			x.titleSize == 15 &&
			x.legendFont == "" && x.legendSize == 11))
			return;
		// Undo replays the full snapshot rather than inverting the reset, so each control gets its
		// own prior state back.
		void Apply(bool revert)
		{
			if (revert)
				ApplyChartTypographySnapshot(before);
			else
				ApplyChartTypographyReset(before.Select(item => item.control).ToArray());
		}
		Apply(false);
		// Snapshot the absent state (as well as any authored state). Adding a first title-font override
		// then creates a new annotation preserving the remaining attributes; otherwise the exact
		// prior annotation text/span is restored instead of leaving a stale additive override behind.
		PushPropertyUndoAction(
			redo: () => Apply(false),
			revert: () => Apply(true));
	}

	/// <summary>
	/// Resets every command currently represented by the compact Text palette. Render typography now
	/// lives on control annotations, while Content.Name / Label authored with `text:` remains
	/// independent.
	/// </summary>
	internal void ResetDesignerTypography(IReadOnlyList<DesignerControlViewModel> controls)
	{
		// Text typography properties whose authored state is captured for revert.
		string[] properties = ["FontSize", "TabFontSize", "FontName", "Bold", "Italic"];
		var before = controls
			.Select(control => (
				control,
				fontSize: control.FontSize, tabFontSize: control.TabFontSize,
				fontName: control.FontName, bold: control.Bold, italic: control.Italic,
				hadAuthored: properties.Where(property => DesignerTypographyValue.ExplicitValue(control, property) != null).ToHashSet(StringComparer.Ordinal)))
			.ToArray();
		// A selection with nothing authored that already shows these values returns before any
		// write or undo entry.
		if (before.All(x => x.hadAuthored.Count == 0 && x.fontSize == 13 && x.fontName == "" && !x.bold && !x.italic)) return;
		void Apply(bool revert)
		{
			if (revert)
				ApplyDesignerTypographySnapshot(before);
			else
				ApplyDesignerTypographyReset(before.Select(item => item.control).ToArray());
		}
		// The shared VM currency, including the management-session path guard, coordinates all
		// surfaces and restores the display text if a canonical resource write fails.
		Apply(false);
		// The reset has already run; undo and redo reuse the same routine.
		PushPropertyUndoAction(
			redo: () => Apply(false),
			revert: () => Apply(true));
	}
}
