/*
 * Builds a one-item drag payload that carries a typed value, plus plain text for drop targets that
 * read only text.
 */
using Avalonia;
using Avalonia.Input;

namespace Telsaren.Studio.Views;

internal static class StudioDragData
{
	internal static DataTransfer Create<T>(DataFormat<T> format, T value, string nativeTextFallback) where T: class
	{
		var item = DataTransferItem.Create(format, value);
		item.SetText(nativeTextFallback);
		var transfer = new DataTransfer();
		transfer.Add(item);
		return transfer;
	}
}
