/*
 * Moves editor selections through the system clipboard as two forms of one copy: the exact
 * selected source, and a plain-text rendering built by the clipboard formatter from indentation
 * data. CreateSelectionContent builds the pair, WriteAsync stores both in a single clipboard item,
 * and ReadAsync fetches each form separately, so either one may come back null. Clipboard failures
 * become a false result or an all-null content.
 */
using Avalonia.Input;
using Avalonia.Input.Platform;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Telsaren.Studio.Editor;

namespace Telsaren.Studio.Views;

/// <summary>
/// Carries a normalized GUI-document copy and the exact source text in one clipboard item.
/// </summary>
internal sealed record TelsarenCodeClipboardContent(
	string? PlainText,
	string? RawSource);

internal static class TelsarenCodeClipboardTransfer
{
	private static readonly DataFormat<string> RawSourceFormat =
		DataFormat.CreateStringApplicationFormat("dev.telsaren.studio.source");

	/// <summary>
	/// Captures a non-empty source-code selection and its GUI-document plain text together.
	/// </summary>
	internal static TelsarenCodeClipboardContent? CreateSelectionContent(
		TextEditor editor,
		TelsarenIndentCalculator calculator)
	{
		ArgumentNullException.ThrowIfNull(editor, nameof(editor));
		ArgumentNullException.ThrowIfNull(calculator, nameof(calculator));
		var selection = editor.TextArea.Selection;
		// An empty selection yields null rather than empty strings.
		if (selection.IsEmpty)
			return null;

		var document = editor.Document;
		// Segment offsets are copied into standalone SimpleSegment values, which gives the
		// formatter a fixed array of regions.
		var regions = selection.Segments
			.Select(segment => (ISegment)new SimpleSegment(segment.StartOffset, segment.Length))
			.ToArray();
		var rawSource = selection.GetText();
		// The indent calculator is refreshed against the current document before the formatter
		// reads it.
		calculator.Recalculate(document);
		var plainText = TextUtilities.NormalizeNewLines(
			TelsarenClipboardTextFormatter.FormatSelection(document, regions, calculator),
			Environment.NewLine);
		return new TelsarenCodeClipboardContent(plainText, rawSource);
	}

	internal static async Task<bool> WriteAsync(
		IClipboard clipboard,
		string plainText,
		string rawSource)
	{
		ArgumentNullException.ThrowIfNull(clipboard, nameof(clipboard));
		ArgumentNullException.ThrowIfNull(plainText, nameof(plainText));
		ArgumentNullException.ThrowIfNull(rawSource, nameof(rawSource));
		try
		{
			var item = DataTransferItem.Create(RawSourceFormat, rawSource);
			// Both formats sit on one item, so a paste sees them as the same copy.
			item.SetText(plainText);
			var transfer = new DataTransfer();
			transfer.Add(item);
			await clipboard.SetDataAsync(transfer);
			return true;
		}
		catch
		{
			return false;
		}
	}

	internal static async Task<TelsarenCodeClipboardContent> ReadAsync(IClipboard clipboard)
	{
		ArgumentNullException.ThrowIfNull(clipboard, nameof(clipboard));
		try
		{
			var plainText = await clipboard.TryGetTextAsync();
			var rawSource = await clipboard.TryGetValueAsync(RawSourceFormat);
			return new TelsarenCodeClipboardContent(plainText, rawSource);
		}
		catch
		{
			// Any clipboard failure is reported as no content in either format.
			return new TelsarenCodeClipboardContent(null, null);
		}
	}
}
