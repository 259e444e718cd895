/*
 * Window that binds a duration migration preview as its data context, records in Confirmed whether
 * Apply or Cancel was clicked, and closes itself after either click.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class DurationMigrationDialog : Window
{
	public bool Confirmed { get; private set; }

	public DurationMigrationDialog()
	{
		InitializeComponent();
	}

	internal DurationMigrationDialog(DurationMigrationPreview preview) : this()
	{
		// A null preview throws here, before either button's click handler is attached.
		DataContext = preview ?? throw new ArgumentNullException(nameof(preview));
		this.FindControl<Button>("ApplyButton")!.Click += (_, _) =>
		{
			Confirmed = true;
			Close();
		};
		this.FindControl<Button>("CancelButton")!.Click += (_, _) =>
		{
			Confirmed = false;
			Close();
		};
	}
}
