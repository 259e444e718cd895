/*
 * Shows a full string value in its own window, headed by the variable's name and type, with its
 * character and UTF-8 byte counts below.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class StringViewerWindow : Window
{
	public StringViewerWindow()
	{
		this.InitializeComponent(true);
	}

	public StringViewerWindow(string variableName, string variableType, string fullValue)
		: this()
	{
		this.HeaderText.Text = variableName + " As " + variableType;
		this.ContentBox.Text = fullValue;

		int length = fullValue.Length;
		// Length counts UTF-16 code units, while this counts encoded bytes, so "é" gives length 1
		// but 2 bytes.
		int bytes = Encoding.UTF8.GetByteCount(fullValue);
		this.InfoText.Text = $"Length: {length:N0} / Bytes: {bytes:N0} (UTF-8)";

		this.CloseButton.Click += (_, _) => this.Close();
	}
}
