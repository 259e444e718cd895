/*
 * Pushes the theme editor model's state into this view's named controls and rebuilds one editing
 * row per theme value. Refresh copies model fields into pickers, text boxes and state checkboxes
 * while _refreshing is raised. RefreshRows clears the Values panel and recreates every row under
 * _rebuildingRows, so handlers that check that flag ignore changes made while controls are being
 * built. Opening a colour flyout sets _isChoosingColour, which makes RefreshRows return at once
 * until the flyout closes; closing it ends the colour gesture and calls RefreshPreview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Telsaren.AppThemes;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using Thickness = Avalonia.Thickness;

namespace Telsaren.Studio.Views;

public partial class ThemeEditorView : UserControl
{
	private void Refresh()
	{
		if (_model is null)
		{
			return;
		}

		// The flag is cleared in the finally block, so it drops even when an exception escapes the
		// body.
		_refreshing = true;
		try
		{
			this.FindControl<TextBox>("ThemeName")!.IsReadOnly = !_model.CanEdit;
			var projectPicker = this.FindControl<ComboBox>("ProjectThemePicker")!;
			var themes = _model.ProjectThemes;
			var existing = projectPicker.ItemsSource as IReadOnlyList<ThemeEditorViewModel.ThemeOption>;

			// ItemsSource is replaced only when the option sequence differs, using ThemeOption's
			// default equality, so an unchanged list is not reassigned on every refresh.
			if (existing is null || !existing.SequenceEqual(themes))
			{
				projectPicker.ItemsSource = themes;
			}

			// The selection is matched by name against the items now shown. When no option
			// matches, SelectedItem becomes null.
			projectPicker.SelectedItem = projectPicker.Items.OfType<ThemeEditorViewModel.ThemeOption>()
				.FirstOrDefault(t => t.Name == _model.EditingName);
			// With one project theme or fewer, the picker panel hides and the name label reads
			// "Custom theme" instead of "Name".
			this.FindControl<StackPanel>("ProjectThemePickerPanel")!.IsVisible = themes.Count > 1;
			this.FindControl<TextBlock>("ThemeNameLabel")!.Text = themes.Count > 1 ? "Name" : "Custom theme";
			this.FindControl<ComboBox>("BasePicker")!.IsEnabled = _model.CanEdit;
			this.FindControl<StackPanel>("Values")!.IsEnabled = _model.CanEdit;
			foreach (var id in new[] { "DuplicateButton", "ImportButton", "ResetButton" })
			{
				this.FindControl<Button>(id)!.IsEnabled = _model.CanEdit;
			}
			this.FindControl<TextBox>("ThemeName")!.Text = _model.EditingName;
			// Single throws if BaseDesignSystem matches no choice or matches more than one.
			this.FindControl<ComboBox>("BasePicker")!.SelectedItem = ApplicationThemeBaseOption.Choices.Single(c => c.Id == _model.BaseDesignSystem);
			// Index 1 is the dark variant and 0 is light.
			this.FindControl<ComboBox>("VariantPicker")!.SelectedIndex = _model.Dark ? 1 : 0;
			this.FindControl<ComboBox>("PreviewModePicker")!.SelectedItem = _model.PreviewMode;
			this.FindControl<TextBox>("CategorySearch")!.Text = _model.CategorySearch;
			this.FindControl<ListBox>("Categories")!.ItemsSource = _model.Categories;
			this.FindControl<ListBox>("Categories")!.SelectedItem = _model.Category;
			this.FindControl<StackPanel>("RecipeSelectors")!.IsVisible = _model.IsRecipe;
			this.FindControl<ComboBox>("PartPicker")!.ItemsSource = _model.Parts;
			this.FindControl<ComboBox>("PartPicker")!.SelectedItem = _model.Part;
			this.FindControl<ComboBox>("VisualVariantPicker")!.ItemsSource = _model.Variants;
			this.FindControl<ComboBox>("VisualVariantPicker")!.SelectedItem = _model.VisualVariant;
			var states = this.FindControl<WrapPanel>("StateFlags")!;
			// The checkboxes are recreated on each refresh, so the panel is emptied first to avoid
			// duplicates.
			states.Children.Clear();
			var supported = ThemeCatalog.Families.FirstOrDefault(f => f.Id == _model.Category)?.States
				?? ThemeControlState.Default;
			// Default is not a flag a user can toggle. Only the states the current family supports
			// get a checkbox; an unknown family yields Default, so no boxes appear.
			foreach (var state in Enum.GetValues<ThemeControlState>().Where(s => s is not ThemeControlState.Default && (supported & s) == s))
			{
				var check = new CheckBox
				{
					Content = state.ToString(),
					IsChecked = (_model.State & state) != 0,
					Margin = new Thickness(0, 0, 8, 4)
				};
				// The handler rebuilds the whole flag value from every enabled, checked box
				// instead of toggling one bit. For example, two checked boxes produce the OR of
				// both flags starting from Default.
				check.IsCheckedChanged += (_, _) =>
				{
					var value = ThemeControlState.Default;
					foreach (var child in states.Children.OfType<CheckBox>())
					{
						if (child.IsEnabled && child.IsChecked == true)
						{
							// Parsing works because each box's Content was set from
							// state.ToString().
							value |= Enum.Parse<ThemeControlState>((string)child.Content!);
						}
					}
					_model.State = value;
				};
				states.Children.Add(check);
			}
			// Default stays disabled when editing is locked or this theme is already the default.
			this.FindControl<Button>("DefaultButton")!.IsEnabled = _model.CanEdit && !_model.IsDefault;
			this.FindControl<TextBlock>("Message")!.Text = string.IsNullOrEmpty(_model.Message)
				? "Changes preview immediately. Project Settings selects the default theme, platform overrides and appearance. Control bounds stay fixed."
				: _model.Message;
			// Preview warnings are appended after a space to whichever message was chosen above.
			if (_previewWarnings.Length > 0)
			{
				var message = this.FindControl<TextBlock>("Message")!;
				message.Text += " " + _previewWarnings;
			}
			// This call still runs with _refreshing raised.
			RefreshPreviewSelection();
		}
		finally
		{
			_refreshing = false;
		}
	}

	void RefreshRows()
	{
		// A native color dialog can make Avalonia discard the active ComboBox
		// visual. Rebuilding on that no-module-selected notification would
		// throw away the exact picker the completed dialog must restore.
		if (_isChoosingColour)
		{
			return;
		}
		var panel = this.FindControl<StackPanel>("Values")!;
		// While this is true, handlers on the rebuilt controls skip row.Edit, so programmatic
		// changes made during construction do not count as edits. The finally block clears it even
		// after the early return when there is no model.
		_rebuildingRows = true;
		try
		{
		// Every call recreates all row controls. With no model, the panel is left empty.
		panel.Children.Clear();
		if (_model is null)
		{
			return;
		}
		foreach (var row in _model.Values)
		{
			// A recipe that sets this value counts like an authored value: the effective value is
			// not sampled, so the row keeps its own value.
			var recipeHasAlias = _model.IsRecipe && _model.Definition
				.Variant(_model.Dark).Recipes.Any(r => r.Values.ContainsKey(row.Descriptor.Id));
			// A value is sampled from the preview surface only for rows with no authored value, no
			// draft and no recipe entry. Other rows keep their own text.
			if (!row.IsAuthored && !row.HasDraft && !recipeHasAlias)
			{
				// In recipe mode, the lookup role is the foundation for this descriptor and the
				// current part. Otherwise it is the descriptor id itself.
				var role = _model.IsRecipe
					? ThemeCatalog.FoundationFor(row.Descriptor.Id, _model.Part)
					: row.Descriptor.Id;
				if (DesktopThemeManager.TryGetSemanticValue(
						this.FindControl<Border>("PreviewSurface")!, role, out var effective))
				{
					// The resolved resource becomes text. A brush becomes a colour literal, a
					// weight becomes its integer (SemiBold gives "600"), a thickness keeps only
					// Left and a corner radius keeps only TopLeft. Any other type keeps row.Value.
					row.SetEffectiveValue(effective switch
					{
						ISolidColorBrush brush => ColourLiteral(DesktopThemeResources.EffectiveColour(brush)),
						FontFamily family => family.Name,
						FontWeight weight => ((int)weight).ToString(System.Globalization.CultureInfo.InvariantCulture),
						double number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
						Thickness insets => insets.Left.ToString(System.Globalization.CultureInfo.InvariantCulture),
						CornerRadius corners => corners.TopLeft.ToString(System.Globalization.CultureInfo.InvariantCulture),
						_ => row.Value
					});
				}
			}
			var container = new StackPanel { Spacing = 4 };
			container.Children.Add(new TextBlock { Text = row.Label, FontWeight = FontWeight.SemiBold });
			container.Children.Add(new TextBlock { Text = row.Origin, FontSize = 11 });
			// Only Number and Choice rows show the hint text.
			if (row.Descriptor.Kind is ThemeValueKind.Number or ThemeValueKind.Choice)
			{
				container.Children.Add(new TextBlock { Text = row.Hint, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
			}
			var validation = new TextBlock { TextWrapping = TextWrapping.Wrap };
			AutomationProperties.SetName(validation, row.Label + " validation");
			// The validation line shows the row's Error and is hidden while Error is null or
			// empty.
			validation.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Error") { Source = row });
			validation.Bind(TextBlock.IsVisibleProperty, new Avalonia.Data.Binding("Error") { Source = row, Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
			var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
			if (row.IsChoice)
			{
				var box = new ComboBox { ItemsSource = row.Choices, SelectedItem = row.Value, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
				// A selection that is not a string falls back to the current value.
				box.SelectionChanged += (_, _) => { if (!_rebuildingRows) row.Edit(box.SelectedItem as string ?? row.Value); };
				grid.Children.Add(box);
			}
			else if (row.Descriptor.Kind == ThemeValueKind.FontFamily)
			{
				// Typography edits only family names. Weight and size are
				// token-level semantics and remain disclosed declarations.
				var font = new AutoCompleteBox
				{
					Text = row.Value,
					ItemsSource = FontChoices.Value,
					MinimumPrefixLength = 0,
					FilterMode = AutoCompleteFilterMode.Contains,
					IsTextCompletionEnabled = false
				};
				AutomationProperties.SetName(font, row.Label);
				// A font name is committed on each text change, on focus loss and on Enter, so the
				// same text can reach row.Edit more than once.
				font.PropertyChanged += (_, e) =>
				{
					if (!_rebuildingRows && e.Property == AutoCompleteBox.TextProperty)
					{
						row.Edit(font.Text ?? row.Value);
					}
				};
				font.LostFocus += (_, _) => row.Edit(font.Text ?? row.Value);
				font.KeyDown += (_, e) =>
				{
					if (e.Key == Avalonia.Input.Key.Enter)
					{
						row.Edit(font.Text ?? row.Value);
					}
				};
				grid.Children.Add(font);
			}
			else
			{
				// A colour row holding the literal "SystemAccent" gets a read-only text box,
				// because its value follows the accent resource.
				var systemAccent = row.Descriptor.Kind == ThemeValueKind.Colour
					&& row.Value == "SystemAccent";
				var input = new TextBox { Text = row.Value, IsReadOnly = systemAccent };
				AutomationProperties.SetName(input, row.Label);
				// The text shown at build time is captured, so focus loss or Enter only calls Edit
				// when the text differs from it.
				var displayedValue = row.Value;
				input.PropertyChanged += (_, e) =>
				{
					if (!_rebuildingRows && e.Property == TextBox.TextProperty && input.Text != displayedValue)
					{
						row.Edit(input.Text ?? row.Value);
					}
				};
				input.LostFocus += (_, _) =>
				{
					if (input.Text != displayedValue)
					{
						row.Edit(input.Text ?? row.Value);
					}
				};
				input.KeyDown += (_, e) =>
				{
					if (e.Key == Key.Enter && (input.Text ?? row.Value) != displayedValue)
					{
						row.Edit(input.Text ?? row.Value);
					}
				};
				if (row.Descriptor.Kind == ThemeValueKind.Colour)
				{
					var preview = this.FindControl<Border>("PreviewSurface")!;
					// The accent resolved on the preview surface, or the given literal when none
					// resolves, is used for swatches and as a fallback colour.
					var effectiveAccent = DesktopThemeManager.SemanticColour(
						preview, "SystemAccent", Avalonia.Media.Color.Parse("#FF0078D7"));
					// A value that does not parse as a colour, such as "SystemAccent", paints the
					// swatch with the effective accent.
					var colour = Avalonia.Media.Color.TryParse(row.Value, out var specified)
						? specified : effectiveAccent;
					// An inherited row has SelectedIndex -1, so the placeholder shows instead of a
					// mode.
					var mode = new ComboBox
					{
						ItemsSource = new[] { "Fixed colour", "System accent" },
						SelectedIndex = row.IsAuthored || row.HasDraft
							? (systemAccent ? 1 : 0) : -1,
						PlaceholderText = systemAccent
							? "Inherited system accent" : "Inherited colour",
						HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
					};
					AutomationProperties.SetName(mode, row.Label + " colour source");
					ToolTip.SetTip(mode, "System accent follows the operating system's colour. Appearance: System controls light/dark mode separately.");
					mode.SelectionChanged += (_, _) =>
					{
						if (!_rebuildingRows)
						{
							// Switching to a fixed colour keeps the text box colour if it parses.
							// Otherwise it freezes the current accent as a literal.
							row.Edit(mode.SelectedIndex == 1 ? "SystemAccent"
								: Avalonia.Media.Color.TryParse(input.Text, out var fixedColour) ? ColourLiteral(fixedColour) : ColourLiteral(effectiveAccent));
						}
					};
					container.Children.Add(mode);
					var swatch = new Button
					{
						Background = new Avalonia.Media.SolidColorBrush(colour), IsEnabled = !systemAccent,
						Width = 28, Height = 28, Margin = new Thickness(0, 0, 6, 0)
					};
					// In system-accent mode the swatch is the live effective
					// preview: update the application's adaptive accent token
					// and repaint it via binding, with no async value callback.
					if (systemAccent)
					{
						// The swatch background follows the live SystemAccent resource, so it
						// repaints when the accent changes without a rebuild.
						swatch.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
							preview.GetResourceObservable(
								Telsaren.StdLib.Desktop.DesktopThemeResources.Key("SystemAccent")));
					}
					AutomationProperties.SetName(swatch, "Choose " + row.Label);
					var paired = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
					// The swatch sits in the Auto column and the text box fills the star column.
					Grid.SetColumn(input, 1);
					paired.Children.Add(swatch);
					paired.Children.Add(input);
					swatch.Click += (_, _) =>
					{
						// All picker changes until the flyout closes belong to one colour gesture,
						// and the rows are not rebuilt under the open picker.
						var picker = new ColorView
						{
							Color = Avalonia.Media.Color.TryParse(row.Value, out var c) ? c : effectiveAccent,
							IsAlphaEnabled = true,
							Width = 300
						};
						var flyout = new Flyout { Content = picker };
						// The gesture is null when there is no model. The flag is raised before
						// the flyout opens, so rebuild requests during picking are ignored.
						var gesture = _model?.BeginColourGesture();
						_isChoosingColour = true;
						picker.ColorChanged += (_, _) =>
						{
							// Each picker change writes the row and mirrors the new literal into
							// the text box.
							row.Edit(ColourLiteral(picker.Color));
							input.Text = row.Value;
						};
						// Closing ends the gesture, lowers the flag, drops any pending preview
						// delay and then refreshes the preview once.
						flyout.Closed += (_, _) =>
						{
							gesture?.Dispose();
							_isChoosingColour = false;
							_colourPreviewDelay?.Dispose();
							_colourPreviewDelay = null;
							RefreshPreview();
						};
						flyout.ShowAt(swatch);
					};
					grid.Children.Add(paired);
				}
				else
				{
					grid.Children.Add(input);
				}
			}
			var reset = new Button { Content = "↺", IsEnabled = row.CanReset, Margin = new Thickness(6, 0, 0, 0) };
			AutomationProperties.SetName(reset, "Reset " + row.Label + " to theme base");
			ToolTip.SetTip(reset, "Reset to inherited value");
			// The binding keeps the reset button's enabled state in step with the row's CanReset
			// after the row is built, without a rebuild.
			reset.Bind(Button.IsEnabledProperty, new Avalonia.Data.Binding("CanReset") { Source = row });
			reset.Click += (_, _) => row.Reset();
			// Reset occupies the grid's Auto column, to the right of the editor.
			Grid.SetColumn(reset, 1);
			grid.Children.Add(reset);
			container.Children.Add(grid);
			container.Children.Add(validation);
			panel.Children.Add(container);
		}
		}
		finally
		{
			_rebuildingRows = false;
		}
	}
}
