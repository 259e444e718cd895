/*
 * Saves the chat panel's conversation diagnostics text to a file the user chooses. The click
 * handler finds the control's top level, shows a save picker offering .txt files, opens the chosen
 * file for writing and then writes the diagnostics as UTF-8 bytes.
 */
namespace Telsaren.Studio.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Styling;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

/// <summary>ChatPanelView class.</summary>
public partial class ChatPanelView : UserControl
{
	private async void OnExportConversationDiagnosticsClick(object? sender, RoutedEventArgs e)
	{
		TopLevel? topLevel = TopLevel.GetTopLevel(this);
		// Without a top level there is no storage provider to show the picker, so nothing happens.
		if (topLevel is null)
		{
			return;
		}

		IStorageFile? file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Export Conversation Diagnostics", SuggestedFileName = "telsaren-conversation-diagnostics.txt", FileTypeChoices = [new FilePickerFileType("Text files") { Patterns = ["*.txt"] }] });
		// A cancelled picker yields null, and no stream is opened.
		await using Stream? writer = file is not null ? await file.OpenWriteAsync() : null;
		if (writer is null)
		{
			return;
		}

		// Only a ChatPanelViewModel whose ConversationDiagnostics is non-null and non-empty gets
		// written.
		if (DataContext is not ChatPanelViewModel { ConversationDiagnostics: { Length: > 0, } diagnostics, })
		{
			return;
		}

		// Encoding.UTF8.GetBytes emits no byte-order mark, so the file holds only the text bytes;
		// the await using disposes the stream when the handler returns.
		await writer.WriteAsync(Encoding.UTF8.GetBytes(diagnostics));
	}
}
