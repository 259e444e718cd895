/*
 * Wraps a single toolbar control (a label, a text box or a segmented button view) in a bordered
 * stack with a hidden heading above it, and sizes such items. Update pushes text, names, tooltip,
 * enabled state and width into the element. The width helpers measure text at size 13, the same
 * size the constructor gives labels and text boxes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Linq;
using ColorTextBlock.Avalonia;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal sealed class ToolbarContentCommandElement : Border, ICommandBarElement
{
	private bool _isInOverflow;
	private readonly StackPanel _content = new()
	{
		Spacing = 4
	};
	private readonly TextBlock _heading = new()
	{
		TextTrimming = TextTrimming.CharacterEllipsis
	};

	internal ToolbarContentCommandElement(Control content)
	{
		ContentView = content;
		if (content is TextBlock text)
			text.FontSize = 13;
		if (content is TextBox textBox)
			textBox.FontSize = 13;
		VerticalAlignment = VerticalAlignment.Center;
		_heading.IsVisible = false;
		_content.Children.Add(_heading);
		_content.Children.Add(content);
		Child = _content;
	}

	internal Control ContentView { get; }
	/// <summary>
	/// Null when the content is neither a SegmentedButtonView nor a TextBox.
	/// </summary>
	internal Control FocusTarget => ContentView is SegmentedButtonView ab ? ab.TabTarget : ContentView as TextBox;
	internal bool IsEditing => ContentView is TextBox or SegmentedButtonView;
	public bool IsCompact { get; set; }
	public bool IsInOverflow
	{
		get => _isInOverflow;
		set
		{
			_isInOverflow = value;
			_heading.IsVisible = value && ContentView is SegmentedButtonView && _heading.Text is { Length: > 0 };
		}
	}

	internal void Update(string? text, string name, string? tooltip, bool enabled, double width, int density)
	{
		Width = width;
		Margin = new Thickness(ToolbarActionMetrics.GetPrimaryItemSpacing(density), 4);
		IsEnabled = enabled;
		ContentView.IsEnabled = enabled;
		_heading.Text = text;
		// Reassigning the current value re-runs the heading visibility rule now that the heading
		// text may have changed.
		IsInOverflow = _isInOverflow;
		// Labels display the text themselves; other controls get a fixed height of 34 instead.
		if (ContentView is TextBlock label)
			label.Text = text;
		else
			ContentView.Height = 34;
		AutomationProperties.SetName(this, string.IsNullOrEmpty(text) ? name : text);
		// A text box's accessible name prefers the tooltip; other controls prefer the text, and
		// both fall back to name.
		AutomationProperties.SetName(ContentView, ContentView is TextBox ? (string.IsNullOrEmpty(tooltip) ? name : tooltip!) : (string.IsNullOrEmpty(text) ? name : text));
		AutomationProperties.SetHelpText(ContentView, tooltip);
		ToolTip.SetTip(ContentView, string.IsNullOrEmpty(tooltip) ? null : tooltip);
	}

	/// <summary>
	/// Only the content is removed, so the heading stays in the stack and ContentView still refers
	/// to the removed control.
	/// </summary>
	internal void DetachEditor() => _content.Children.Remove(ContentView);
}

internal static class ToolbarContentMetrics
{
	internal static double LayoutOverhead(int density) => 3 * ToolbarActionMetrics.GetPrimaryItemSpacing(density);
	internal static double LabelWidth(string? text, double width)
		=> width > 0 ? width : Math.Clamp(Math.Ceiling(ToolbarActionMetrics.MeasureLabelWidth(text, 13, null)) + 8, 8, 240);
	internal static double SegmentWidth(System.Collections.Generic.IReadOnlyList<SegmentedButtonRow> rows, bool equal,
		System.Collections.Generic.IReadOnlyList<bool>? imageItems = null, FontFamily? fontFamily = null)
	{
		if (rows.Count == 0)
			return 8;
		var widths = rows.Select((row, index) =>
		{
			var text = ToolbarActionMetrics.MeasureLabelWidth(row.Text, 13, fontFamily);
			// imageItems is read by row index, so when it is given it must have an entry for every
			// row.
			var image = row.Symbol != 0 || row.Icon != null || imageItems?[index] == true;
			return Math.Ceiling(text) + 28 + (image ? 22 : 0);
		}).ToArray();
		// For segment widths of 60 and 82, equal mode gives 82 × 2 + 6 = 170 and unequal mode
		// gives 148, kept within 32..600.
		return Math.Clamp((equal ? widths.Max() * rows.Count : widths.Sum()) + 6, 32, 600);
	}
}
