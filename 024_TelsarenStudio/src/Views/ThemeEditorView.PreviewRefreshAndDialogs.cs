/*
 * Builds a live preview gallery of themed sample controls for the theme being edited, and provides
 * two dialogs: one confirming deletion of a theme that is in use and one importing a theme file.
 * RefreshPreview compiles the model's definition only when it changes and installs the compiled
 * theme on the preview surface. It then clears and recreates every sample control inside a
 * control-creation scope, and finally refreshes rows, the rest of the editor and the selection
 * outline. ConfirmDeleteAsync deletes at once when nothing references the theme and otherwise asks
 * in a modal window. PickThemeAsync reads the chosen file in chunks, capped at 1 MiB, before
 * deserializing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.AppThemes;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ThemeEditorView : UserControl
{
	private void RefreshPreview()
	{
		if (_model == null)
			return;
		// While a colour is being chosen outside a colour-preview render, the rebuild is skipped.
		// Each call replaces the pending timer, so the flag clears only 60 ms after the last such
		// call, and the next refresh after that rebuilds normally.
		if (_isChoosingColour && !_renderingColourPreview)
		{
			_colourPreviewDelay?.Dispose();
			_colourPreviewDelay = DispatcherTimer.RunOnce(() => _isChoosingColour = false, TimeSpan.FromMilliseconds(60));
			return;
		}
		this.FindControl<ThemeVariantScope>("PreviewScope")!.RequestedThemeVariant = _model.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
		var surface = this.FindControl<Border>("PreviewSurface")!;
		// Base styles are added only once, when the surface has none yet. Fluent goes first so
		// that the default control styles added after it take precedence.
		if (surface.Styles.Count == 0)
		{
			surface.Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
			foreach (var style in DesktopRuntimeTheme.CreateDefaultControlStyles())
				surface.Styles.Add(style);
		}
		var definition = _model.Definition;
		// Compiling is cached: the compiled theme is reused until the model's definition differs
		// from the one last compiled.
		if (definition != _compiledDefinition)
		{
			_compiledTheme = ThemeCompiler.Compile(definition);
			_compiledDefinition = definition;
		}
		var compiled = _compiledTheme!;
		// The theme is installed on the surface the first time and again whenever the definition
		// differs from the installed one.
		if (_installation == null || _installedDefinition != definition)
		{
			_installation = DesktopThemeManager.Install(surface, compiled);
			_installedDefinition = definition;
		}
		var gallery = this.FindControl<StackPanel>("Gallery")!;
		// The gallery is rebuilt from scratch on every refresh, so the old targets and controls
		// are cleared first.
		_previewTargets.Clear();
		gallery.Children.Clear();
		// Every sample below is created while this scope is open. The scope is disposed when the
		// method returns.
		using var scope = DesktopThemeManager.BeginControlCreation(compiled, _model.Dark ? ThemeVariant.Dark : ThemeVariant.Light, surface);
		var buttons = new WrapPanel();
		// Only "Default button" gets the accent class, only "Disabled" is disabled, and "Button"
		// is an ordinary enabled button.
		foreach (var label in new[] { "Default button", "Button", "Disabled" })
			buttons.Children.Add(new Button
			{
				Content = label,
				Classes = { label == "Default button" ? "accent" : "telsaren-ordinary-button" },
				IsEnabled = label != "Disabled",
				Margin = new Thickness(0, 0, 8, 0),
			});
		Section("Buttons", buttons, new ToggleButton { Content = "Toggle", IsChecked = true, HorizontalAlignment = HorizontalAlignment.Left });
		Section("Text entry",
			new TextBox { Text = "Select some text to preview selection", SelectionStart = 0, SelectionEnd = 6, Width = 310, HorizontalAlignment = HorizontalAlignment.Left },
			new TextBox { PlaceholderText = "Placeholder text", Width = 310, HorizontalAlignment = HorizontalAlignment.Left },
			new NumericUpDown { Value = 42, Width = 140, HorizontalAlignment = HorizontalAlignment.Left });
		Section("Choices",
			new CheckBox { Content = "Checked option", IsChecked = true },
			new RadioButton { Content = "Selected option", IsChecked = true });
		Section("Pickers",
			new ComboBox { ItemsSource = new[] { "First choice", "Second choice", "Third choice" }, SelectedIndex = 0, Width = 200 },
			new CalendarDatePicker { SelectedDate = new DateTime(2026, 11, 11), Width = 200 },
			new TimePicker { SelectedTime = TimeSpan.FromHours(9), Width = 200 });
		var tabs = new TabControl
		{
			AutoScrollToSelectedItem = false,
			ItemsSource = new[]
			{
				new TabItem { Header = "General", Content = new TextBlock { Text = "Tab content", Margin = new Thickness(12) } },
				new TabItem { Header = "Details" }
			}
		};
		// Marking the bring-into-view request handled and clearing its target stops it at the tab
		// control, so it does not bubble on to the containers around it.
		tabs.AddHandler(RequestBringIntoViewEvent, (_, e) => { e.Handled = true; (e as RequestBringIntoViewEventArgs)!.TargetObject = null; }, global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble);
		Section("Lists and tabs", new ListBox { ItemsSource = new[] { "Selected row", "Second row", "Third row" }, SelectedIndex = 0, Height = 100, AutoScrollToSelectedItem = false }, tabs);
		var rows = new DataGrid
		{
			Height = 130,
			AutoGenerateColumns = true,
			IsReadOnly = true,
			ItemsSource = new[]{new { Name="First row", Count=12 },new { Name="Second row", Count=24}},
			SelectedIndex = 0
		};
		DesktopRuntimeTheme.ApplyDataGridBandHeightStyles(rows);
		Section("ListBox and TreeView", rows,
			new TreeView { Height = 90, AutoScrollToSelectedItem = false, ItemsSource = new[] { new TreeViewItem { Header = "Expanded branch", IsExpanded = true, ItemsSource = new[] { new TreeViewItem { Header = "Child row" } } } } });
		var tags = new TagFieldControl { Width = 310, Height = 34 };
		tags.ResetTags(["Tag", "Another tag"]);
		var segmented = new SegmentedButtonView { Width = 280, Height = 28 };
		segmented.Update([new SegmentedButtonRow(1, "First", 0, true, true), new SegmentedButtonRow(2, "Second", 0, true, false)], false, true, 0);
		Section("Composite controls", tags, segmented);
		var markdown = MarkdownViewerMethods.CreateThemePreview(state => state.MarkdownText = "### Markdown preview\nText, **emphasis** and `code`.\n\n[Link](https://project.example)");
		markdown.Border.Width = 310;
		markdown.Border.Height = 150;
		var chart = new ChartControl { Width = 310, Height = 180 };
		chart.SetSnapshot(new()
		{
			Labels = ["First", "Second", "Third"],
			Series = [new() { Name = "Preview", Values = [20, 50, 35] }]
		});
		Section("Custom controls", markdown.Border, chart, new CalendarSchedulerControl { Width = 310, Height = 360 }, new SeparatorControl { Width = 310, Height = 8 });
		Section("Progress and display",
			new Slider { Value = 42, Width = 260 },
			new ProgressBar { Value = 65, Width = 260, Height = 8 });
		Section("Menus", new Menu { ItemsSource = new[] { new MenuItem { Header = "Actions", ItemsSource = new[] { new MenuItem { Header = "Open" }, new MenuItem { Header = "Disabled", IsEnabled = false } } } } });
		// The surface takes the theme's WindowBackground colour and falls back to transparent when
		// there is none.
		surface.Background = new SolidColorBrush(DesktopThemeManager.SemanticColour(surface, "WindowBackground", Colors.Transparent));
		_previewWarnings = string.Join(" ", DesktopThemeManager.PreviewWarnings(surface, compiled));
		// These refreshes run after the gallery is rebuilt, so they see the new controls and the
		// new warnings.
		RefreshRows();
		Refresh();
		RefreshSelectionOutline();
	}

	internal static async Task ConfirmDeleteAsync(
		Control owner,
		MainWindowViewModel vm,
		TelsarenProject project,
		string id)
	{
		// Collects every platform whose resolved theme is this id, with MacOS shown as "macOS".
		// The project default is then put at the front of the list.
		var references = Enum.GetValues<AppThemePlatform>()
			.Where(x => project.Metadata.DesktopAppearance.ResolveThemeId(x) == id)
			.Select(x => x == AppThemePlatform.MacOS ? "macOS" : x.ToString()).ToList();
		if (project.Metadata.DesktopAppearance.DefaultThemeId == id)
			references.Insert(0, "project default");
		if (references.Count == 0)
		{
			vm.DeleteApplicationTheme(project, id);
			return;
		}
		// Without an owning Window no dialog can be shown, so the method returns and nothing is
		// deleted.
		if (TopLevel.GetTopLevel(owner) is not Window parent)
			return;
		// Single throws unless exactly one theme has this id.
		var name = project.Themes.Single(x => x.Id == id).Name;
		var cancel = new Button { Content = "Cancel" };
		var delete = new Button { Content = "Delete Theme" };
		var buttons = new StackPanel
		{
			Orientation = Avalonia.Layout.Orientation.Horizontal,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
			Spacing = 8,
			Children = { cancel, delete }
		};
		var dialog = new Window
		{
			Title = "Delete Active UI Theme",
			Width = 480,
			SizeToContent = SizeToContent.Height,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			Content = new StackPanel
			{
				Margin = new Thickness(20),
				Spacing = 16,
				Children =
				{
					new TextBlock { Text = $"Deleting '{name}' switches these selections to System (Telsaren Fluent): {string.Join(", ", references)}. You can undo this change.", TextWrapping = TextWrapping.Wrap },
					buttons
				}
			}
		};
		cancel.Click += (_, _) => dialog.Close(false);
		delete.Click += (_, _) => dialog.Close(true);
		// Only the Delete button closes the dialog with true. Cancel closes it with false, and
		// closing it any other way gives the default false, so the theme is kept.
		if (await dialog.ShowDialog<bool>(parent))
			vm.DeleteApplicationTheme(project, id);
	}

	private static async Task<AppThemeDefinition?> PickThemeAsync(Control owner)
	{
		// With no top-level there is no storage provider, so no file can be picked.
		if (TopLevel.GetTopLevel(owner)is not { } top)
			return null;
		using var pickerMenu = App.BeginMacOSFilePickerEditMenuScope();
		var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Import UI Theme",
			AllowMultiple = false,
			FileTypeFilter = [ThemeFile]
		});
		// An empty list means the picker was cancelled.
		if (files.Count == 0)
			return null;
		await using var stream = await files[0].OpenReadAsync();
		using var bytes = new MemoryStream();
		var buffer = new byte[8192];
		int count;
		while ((count = await stream.ReadAsync(buffer)) > 0)
		{
			// The size is checked before each write. For example, after 128 full 8192-byte reads
			// the stream holds exactly 1,048,576 bytes, which is allowed, but any further byte
			// throws.
			if (bytes.Length + count > 1048576)
				throw new InvalidDataException("Theme files must not exceed 1 MiB.");
			bytes.Write(buffer, 0, count);
		}
		// Deserializes the collected bytes; the signature allows the result to be null.
		return ThemeCompiler.Deserialize(bytes.ToArray());
	}
}
