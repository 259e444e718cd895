/*
 * Builds the colour customisation rows of the settings window for code tokens, editor colours and
 * markdown rendering. It writes each user edit into the preference dictionaries of whichever theme
 * variant the variant combo box selects. PopulateSyntaxColourRows shows each row's value as the
 * stored override, or the theme default when there is none, and CreateColourRow wires the row's
 * swatch, hex box, reset button and style toggles to the handlers further down. Colour and style
 * writes and resets go through handlers that pick the light or dark dictionaries, save the
 * preferences, and then clear the syntax cache or re-apply theme overrides. The shared
 * _suppressSave flag stops those writes while it is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Clears _colourRows and all three panels before refilling them, so repeated calls replace the
    /// rows instead of adding a second set.
    /// </summary>
    private void PopulateSyntaxColourRows()
    {
        _colourRows.Clear();
        var tokenPanel  = this.FindControl<StackPanel>("TokenColourRows")!;
        var editorPanel = this.FindControl<StackPanel>("EditorColourRows")!;
        tokenPanel.Children.Clear();
        editorPanel.Children.Clear();

        // Index 1 of the variant combo means dark. Any other index, including -1 for no selection,
        // means light. The handlers below repeat this same test, so they always write to the
        // variant the rows were built for, as long as the combo has not changed since.
        var isDark = this.FindControl<ComboBox>("ThemeVariantCombo")!.SelectedIndex == 1;

        // Code token rows — show current override hex, fall back to theme default
        var codeOverrides = isDark ? _preferences.DarkTokenColours : _preferences.LightTokenColours;
        // Style overrides are not merged here; ResolveTokenStyle combines them with the variant's
        // default style to get the toggle states.
        var tokenOverrides = isDark ? _preferences.DarkTokenStyles : _preferences.LightTokenStyles;
        var themeDefaults = isDark
            ? SyntaxHighlightingLoader.DefaultDarkColours
            : SyntaxHighlightingLoader.DefaultLightColours;

        foreach (var key in SyntaxHighlightingLoader.TokenNames)
        {
            // Only these three token names get friendlier labels; every other token is labelled
            // with its raw key.
            var label = key switch
            {
                "TypeKeyword"       => "Type Keyword",
                "CompilerDirective" => "Compiler Directives",
                "PragmaType"        => "Pragmas",
                _                   => key,
            };
            // An override wins when present. Otherwise the theme default is read through the
            // indexer, which assumes every name in TokenNames has a default entry; a missing key
            // would throw KeyNotFoundException.
            var hex = codeOverrides is not null && codeOverrides.TryGetValue(key, out var ov)
                ? ov
                : themeDefaults[key];
            var tokenStyle = SyntaxHighlightingLoader.ResolveTokenStyle(isDark, key, tokenOverrides);
            var colourRow = CreateColourRow(key, label, hex, ColourCategory.Token, tokenStyle);
            _colourRows.Add(colourRow);
            tokenPanel.Children.Add(BuildRowPanel(colourRow));
        }

        // Editor colour rows — resolved value: preference override → theme default
        var editorOverrides = isDark ? _preferences.DarkEditorColours : _preferences.LightEditorColours;
        // Each catalogue entry carries both the light and dark defaults, so only the isDark flag
        // chooses between them.
        foreach (var (key, label, lightDef, darkDef) in EditorThemeCatalogue.EditorColourEntries)
        {
            var themeDefault = isDark ? darkDef : lightDef;
            var hex = editorOverrides is not null && editorOverrides.TryGetValue(key, out var ov)
                ? ov
                : themeDefault;
            var colourRow = CreateColourRow(key, label, hex, ColourCategory.Editor);
            _colourRows.Add(colourRow);
            editorPanel.Children.Add(BuildRowPanel(colourRow));
        }

        // Markdown rendering colour rows
        var markdownPanel = this.FindControl<StackPanel>("MarkdownColourRows")!;
        markdownPanel.Children.Clear();
        var mdOverrides = isDark ? _preferences.DarkMarkdownColours : _preferences.LightMarkdownColours;
        foreach (var (key, label, lightDef, darkDef) in EditorThemeCatalogue.MarkdownColourEntries)
        {
            var themeDefault = isDark ? darkDef : lightDef;
            var hex = mdOverrides is not null && mdOverrides.TryGetValue(key, out var ov)
                ? ov
                : themeDefault;
            var colourRow = CreateColourRow(key, label, hex, ColourCategory.Markdown);
            _colourRows.Add(colourRow);
            markdownPanel.Children.Add(BuildRowPanel(colourRow));
        }
    }

    /// <summary>
    /// Creates a <see cref="ColourRow"/> with wired click / hex-edit / reset event handlers.
    /// </summary>
    private ColourRow CreateColourRow(string key, string label, string colourHex, ColourCategory category, ResolvedTokenTextStyle? tokenStyle = null)
    {
        // The hex box always shows upper case, so the text matches what ApplyHexBoxValue and
        // ResetSingleColour write back.
        var swatch = new Button { Classes = { "colourSwatch" }, Background = ParseBrush(colourHex) };
        var hexBox = new TextBox { Text = colourHex.ToUpperInvariant(), Width = 110, FontSize = 12 };
        var resetBtn = new Button { Content = "Reset", FontSize = 12, Padding = new Thickness(8, 2) };
        ToggleButton? boldButton = null;
        ToggleButton? italicButton = null;
        ToggleButton? underlineButton = null;

        // Only token rows that have a resolved style get bold, italic and underline toggles.
        // Editor and markdown rows keep null buttons, which BuildRowPanel, ApplyTokenStyleChange
        // and SetStyleButtons all check for.
        if (category == ColourCategory.Token && tokenStyle is not null)
        {
            boldButton = CreateTextStyleToggle("B", "Bold", tokenStyle.Value.Bold, FontWeight.Bold, FontStyle.Normal, false);
            italicButton = CreateIconStyleToggle(ItalicIconGeometry, "Italic", tokenStyle.Value.Italic);
            underlineButton = CreateTextStyleToggle("U", "Underline", tokenStyle.Value.Underline, FontWeight.Normal, FontStyle.Normal, true);
        }

        var row = new ColourRow(key, label, swatch, hexBox, boldButton, italicButton, underlineButton, resetBtn, category);

        // Each handler captures this row object, so it edits the same controls and key the row was
        // built with.
        swatch.Click += (_, _) => ShowColourPickerFlyout(row);

        // Enter commits the value without waiting for focus to leave. If focus then leaves as
        // well, ApplyHexBoxValue runs a second time with the same text.
        hexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                ApplyHexBoxValue(row);
        };
        hexBox.LostFocus += (_, _) => ApplyHexBoxValue(row);

        resetBtn.Click += (_, _) => ResetSingleColour(row);
        // The null-conditional subscription attaches style handlers only on token rows. IsChecked
        // was set before this point, so the initial state raises no save.
        boldButton?.IsCheckedChanged += (_, _) => ApplyTokenStyleChange(row);
        italicButton?.IsCheckedChanged += (_, _) => ApplyTokenStyleChange(row);
        underlineButton?.IsCheckedChanged += (_, _) => ApplyTokenStyleChange(row);

        return row;
    }

    /// <summary>
    /// Builds a text glyph toggle. The underline flag adds a text decoration, so the "U" glyph
    /// itself shows underlining.
    /// </summary>
    private static ToggleButton CreateTextStyleToggle(
        string content,
        string toolTip,
        bool isChecked,
        FontWeight fontWeight,
        FontStyle fontStyle,
        bool underline)
    {
        var icon = new TextBlock
        {
            Text = content,
            FontWeight = fontWeight,
            FontStyle = fontStyle,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        if (underline)
            icon.TextDecorations = TextDecorations.Underline;

        return CreateStyleToggle(icon, toolTip, isChecked);
    }

    /// <summary>
    /// Italic uses a vector icon drawn from the given geometry at 8 by 11, instead of a text glyph.
    /// </summary>
    private static ToggleButton CreateIconStyleToggle(Geometry geometry, string toolTip, bool isChecked)
    {
        var icon = new PathIcon
        {
            Data = geometry,
            Width = 8,
            Height = 11,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        return CreateStyleToggle(icon, toolTip, isChecked);
    }

    /// <summary>
    /// Shared 28 by 28 toggle with no padding. The tooltip carries the style's name because the
    /// glyph alone is terse.
    /// </summary>
    private static ToggleButton CreateStyleToggle(Control content, string toolTip, bool isChecked)
    {
        var toggle = new ToggleButton
        {
            Content = content,
            IsChecked = isChecked,
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            FontSize = 12,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        ToolTip.SetTip(toggle, toolTip);
        return toggle;
    }

    /// <summary>Builds the horizontal row panel for a single colour entry.</summary>
    private static Panel BuildRowPanel(ColourRow row)
    {
        // Four columns: label, 28 px swatch, 110 px hex box matching the TextBox width, and an
        // auto-sized button strip.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(
                $"{ColourNameMinWidth},28,110,Auto"),
            Height = 32,
            ColumnSpacing = 8,
        };
        panel.ColumnDefinitions[0].MinWidth = ColourNameMinWidth;
        panel.ColumnDefinitions[0].MaxWidth = ColourNameMaxWidth;
        // On every resize the label column is set to the panel width times ColourNameWidthRatio,
        // clamped between ColourNameMinWidth and ColourNameMaxWidth, so long labels get more room
        // on wide windows without crowding the controls.
        panel.SizeChanged += (_, args) =>
        {
            var targetWidth = Math.Clamp(args.NewSize.Width * ColourNameWidthRatio, ColourNameMinWidth, ColourNameMaxWidth);
            panel.ColumnDefinitions[0].Width = new GridLength(targetWidth);
        };

        // The label sets no column, so it stays in column 0.
        var label = new TextBlock { Text = row.Label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 13 };
        panel.Children.Add(label);

        row.Swatch.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(row.Swatch, 1);
        panel.Children.Add(row.Swatch);

        row.HexBox.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(row.HexBox, 2);
        panel.Children.Add(row.HexBox);

        // Buttons appear in a fixed order: bold, italic, underline, then reset. Non-token rows get
        // only reset.
        var buttonPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
        };
        Grid.SetColumn(buttonPanel, 3);

        if (row.BoldButton is not null)
        {
            row.BoldButton.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            buttonPanel.Children.Add(row.BoldButton);
        }
        if (row.ItalicButton is not null)
        {
            row.ItalicButton.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            buttonPanel.Children.Add(row.ItalicButton);
        }
        if (row.UnderlineButton is not null)
        {
            row.UnderlineButton.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            buttonPanel.Children.Add(row.UnderlineButton);
        }
        row.ResetButton.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        buttonPanel.Children.Add(row.ResetButton);
        panel.Children.Add(buttonPanel);

        return panel;
    }

    /// <summary>
    /// Shows a <see cref="Flyout"/> containing an Avalonia <see cref="ColorView"/> anchored to the swatch button.
    /// </summary>
    private void ShowColourPickerFlyout(ColourRow row)
    {
        // Text that does not parse opens the picker on gray instead of failing.
        var currentColor = ParseColour(row.HexBox.Text) ?? Colors.Gray;
        var colorView = new ColorView { Color = currentColor };

        var flyout = new Flyout
        {
            Content = colorView,
            Placement = PlacementMode.Bottom
        };

        // Every colour change in the picker writes through at once: hex box, swatch and saved
        // preferences. Dragging inside the picker therefore saves many times.
        colorView.ColorChanged += (_, args) =>
        {
            var c = args.NewColor;
            // Alpha is dropped and each channel becomes two upper-case hex digits; for example
            // R=255, G=128, B=0 gives "#FF8000".
            var newHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            row.HexBox.Text = newHex;
            row.Swatch.Background = new SolidColorBrush(c);
            ApplyColourChange(row, newHex);
        };

        // A new flyout and ColorView are created on each swatch click.
        flyout.ShowAt(row.Swatch);
    }

    /// <summary>Parses the hex box value, validates, and applies if valid.</summary>
    private void ApplyHexBoxValue(ColourRow row)
    {
        // Empty or whitespace input is ignored, and whatever the user typed stays in the box.
        var text = row.HexBox.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // A missing '#' is added, so "ff8000" becomes "#ff8000" and is stored and shown as
        // "#FF8000".
        if (!text.StartsWith('#'))
            text = "#" + text;

        var colour = ParseColour(text);
        // Text that will not parse returns here without saving and without restoring the previous
        // value in the box.
        if (colour is null) return;

        row.HexBox.Text = text.ToUpperInvariant();
        row.Swatch.Background = new SolidColorBrush(colour.Value);
        ApplyColourChange(row, text.ToUpperInvariant());
    }

    /// <summary>
    /// Persists the given colour under the matching override key for the active theme variant.
    /// Skipped during theme-switch re-renders to avoid bogus writes.
    /// </summary>
    private void ApplyColourChange(ColourRow row, string colourHex)
    {
        // While suppressed, the caller may already have updated the hex box and swatch; only the
        // preference write and refresh are skipped.
        if (_suppressSave) return;

        var isDark = this.FindControl<ComboBox>("ThemeVariantCombo")!.SelectedIndex == 1;
        switch (row.Category)
        {
            case ColourCategory.Token:
                if (isDark)
                {
                    // Override dictionaries stay null until the first edit, so each branch creates
                    // one lazily before writing.
                    _preferences.DarkTokenColours ??= new Dictionary<string, string>();
                    _preferences.DarkTokenColours[row.Key] = colourHex;
                }
                else
                {
                    _preferences.LightTokenColours ??= new Dictionary<string, string>();
                    _preferences.LightTokenColours[row.Key] = colourHex;
                }
                // The save comes first; clearing the cache then makes the next highlighting pass
                // read the new token colours.
                PreferencesService.Save(_preferences);
                SyntaxHighlightingLoader.InvalidateCache();
                break;

            case ColourCategory.Editor:
                if (isDark)
                {
                    _preferences.DarkEditorColours ??= new Dictionary<string, string>();
                    _preferences.DarkEditorColours[row.Key] = colourHex;
                }
                else
                {
                    _preferences.LightEditorColours ??= new Dictionary<string, string>();
                    _preferences.LightEditorColours[row.Key] = colourHex;
                }
                PreferencesService.Save(_preferences);

                // Re-apply the overrides to the active theme and reload the editor.
                ApplyThemeOverrides();
                EditorTheme.Refresh();
                break;

            case ColourCategory.Markdown:
                if (isDark)
                {
                    _preferences.DarkMarkdownColours ??= new Dictionary<string, string>();
                    _preferences.DarkMarkdownColours[row.Key] = colourHex;
                }
                else
                {
                    _preferences.LightMarkdownColours ??= new Dictionary<string, string>();
                    _preferences.LightMarkdownColours[row.Key] = colourHex;
                }
                PreferencesService.Save(_preferences);

                // Re-apply the overrides to the active theme.
                ApplyThemeOverrides();
                break;
        }
    }

    private void ApplyTokenStyleChange(ColourRow row)
    {
        // Returns for suppressed saves and for rows without all three toggles, that is, editor and
        // markdown rows.
        if (_suppressSave || row.Category != ColourCategory.Token || row.BoldButton is null || row.ItalicButton is null || row.UnderlineButton is null)
            return;

        var isDark = this.FindControl<ComboBox>("ThemeVariantCombo")!.SelectedIndex == 1;
        var defaultStyles = isDark ? SyntaxHighlightingLoader.DefaultDarkStyles : SyntaxHighlightingLoader.DefaultLightStyles;
        // The default style is needed because only differences from it are stored.
        var defaultStyle = defaultStyles[row.Key];
        // A null IsChecked counts as unchecked, because only true compares equal to true.
        var selectedStyle = new ResolvedTokenTextStyle(
            row.BoldButton.IsChecked == true,
            row.ItalicButton.IsChecked == true,
            row.UnderlineButton.IsChecked == true);

        // For example, if the default is bold and not italic and the user unchecks bold, the
        // override has Bold=false and Italic and Underline null.
        var styleOverride = CreateStyleOverride(selectedStyle, defaultStyle);
        if (isDark)
            ApplyStyleOverride(_preferences.DarkTokenStyles, row.Key, styleOverride, value => _preferences.DarkTokenStyles = value);
        else
            ApplyStyleOverride(_preferences.LightTokenStyles, row.Key, styleOverride, value => _preferences.LightTokenStyles = value);

        PreferencesService.Save(_preferences);
        SyntaxHighlightingLoader.InvalidateCache();
    }

    /// <summary>
    /// A field is kept only when it differs from the default; a field matching the default becomes
    /// null, so a later change to that default still applies.
    /// </summary>
    private static TokenTextStyle CreateStyleOverride(ResolvedTokenTextStyle selectedStyle, ResolvedTokenTextStyle defaultStyle) => new()
    {
        Bold = selectedStyle.Bold != defaultStyle.Bold ? selectedStyle.Bold : null,
        Italic = selectedStyle.Italic != defaultStyle.Italic ? selectedStyle.Italic : null,
        Underline = selectedStyle.Underline != defaultStyle.Underline ? selectedStyle.Underline : null,
    };

    /// <summary>
    /// Takes an assign callback because the dictionary property may be null or may need to become
    /// null, which a plain reference argument cannot change on the preferences object.
    /// </summary>
    private static void ApplyStyleOverride(
        Dictionary<string, TokenTextStyle>? styles,
        string key,
        TokenTextStyle styleOverride,
        Action<Dictionary<string, TokenTextStyle>?> assign)
    {
        // An empty override means the toggles match the default. The key is removed, and the
        // dictionary is nulled once empty so the preferences keep no empty map. When styles is
        // already null, the count check is false and nothing is assigned.
        if (styleOverride.IsEmpty)
        {
            styles?.Remove(key);
            if (styles?.Count == 0)
                assign(null);
            return;
        }

        // A new dictionary created here reaches the preferences only through the assign call
        // below.
        styles ??= new Dictionary<string, TokenTextStyle>();
        styles[key] = styleOverride;
        assign(styles);
    }

    /// <summary>
    /// Re-applies the colour overrides to the application's active theme.
    /// </summary>
    private void ApplyThemeOverrides()
    {
        // Passes the general overrides and both variants' editor and markdown dictionaries, not
        // only the active variant's.
        ThemeOverrideService.Apply(
            _preferences.ColourOverrides,
            _preferences.LightEditorColours,
            _preferences.DarkEditorColours,
            _preferences.LightMarkdownColours,
            _preferences.DarkMarkdownColours);
    }

    /// <summary>
    /// Removes the override for a single colour row and persists the change.
    /// </summary>
    private void ResetSingleColour(ColourRow row)
    {
        // Unlike the picker and hex paths, a suppressed reset also leaves the row's displayed
        // value untouched.
        if (_suppressSave) return;

        var isDark = this.FindControl<ComboBox>("ThemeVariantCombo")!.SelectedIndex == 1;
        string themeDef;

        switch (row.Category)
        {
            case ColourCategory.Token:
                // The default colour is read before the override is removed, so the row can show
                // it after the save.
                themeDef = (isDark ? SyntaxHighlightingLoader.DefaultDarkColours : SyntaxHighlightingLoader.DefaultLightColours)[row.Key];
                var target = isDark ? _preferences.DarkTokenColours : _preferences.LightTokenColours;
                target?.Remove(row.Key);
                // The dictionary is nulled once its last entry is removed, matching the lazy
                // creation in ApplyColourChange.
                if (isDark && _preferences.DarkTokenColours?.Count == 0) _preferences.DarkTokenColours = null;
                if (!isDark && _preferences.LightTokenColours?.Count == 0) _preferences.LightTokenColours = null;

                // Resetting a token also drops its bold, italic and underline override.
                var targetStyles = isDark ? _preferences.DarkTokenStyles : _preferences.LightTokenStyles;
                targetStyles?.Remove(row.Key);
                if (isDark && _preferences.DarkTokenStyles?.Count == 0) _preferences.DarkTokenStyles = null;
                if (!isDark && _preferences.LightTokenStyles?.Count == 0) _preferences.LightTokenStyles = null;

                PreferencesService.Save(_preferences);
                SyntaxHighlightingLoader.InvalidateCache();
                var defaultStyles = isDark ? SyntaxHighlightingLoader.DefaultDarkStyles : SyntaxHighlightingLoader.DefaultLightStyles;
                // Done after saving. SetStyleButtons suppresses saves, so putting the toggles back
                // to the defaults does not write the style again through ApplyTokenStyleChange.
                SetStyleButtons(row, defaultStyles[row.Key]);
                break;

            case ColourCategory.Editor:
                // Editor rows built by PopulateSyntaxColourRows take their keys from this same
                // array, so the lookup finds the entry and its defaults.
                var editorEntry = Array.Find(EditorThemeCatalogue.EditorColourEntries, e => e.Key == row.Key);
                themeDef = isDark ? editorEntry.Dark : editorEntry.Light;
                var editorTarget = isDark ? _preferences.DarkEditorColours : _preferences.LightEditorColours;
                editorTarget?.Remove(row.Key);
                if (isDark && _preferences.DarkEditorColours?.Count == 0) _preferences.DarkEditorColours = null;
                if (!isDark && _preferences.LightEditorColours?.Count == 0) _preferences.LightEditorColours = null;

                PreferencesService.Save(_preferences);
                ApplyThemeOverrides();
                EditorTheme.Refresh();
                break;

            // Any category other than Token and Editor is treated as markdown.
            default: // Markdown
                var mdEntry = Array.Find(EditorThemeCatalogue.MarkdownColourEntries, e => e.Key == row.Key);
                themeDef = isDark ? mdEntry.Dark : mdEntry.Light;
                var mdTarget = isDark ? _preferences.DarkMarkdownColours : _preferences.LightMarkdownColours;
                mdTarget?.Remove(row.Key);
                if (isDark && _preferences.DarkMarkdownColours?.Count == 0) _preferences.DarkMarkdownColours = null;
                if (!isDark && _preferences.LightMarkdownColours?.Count == 0) _preferences.LightMarkdownColours = null;

                PreferencesService.Save(_preferences);
                ApplyThemeOverrides();
                break;
        }

        // The row now shows the variant's default, upper-cased like every other value written to
        // the hex box.
        row.HexBox.Text = themeDef.ToUpperInvariant();
        row.Swatch.Background = ParseBrush(themeDef);
    }

    /// <summary>
    /// Changes the toggle states without saving. The earlier flag value is kept and restored in
    /// finally, so a caller that already suppressed saves stays suppressed, and an exception cannot
    /// leave saving switched off.
    /// </summary>
    private void SetStyleButtons(ColourRow row, ResolvedTokenTextStyle style)
    {
        if (row.BoldButton is null || row.ItalicButton is null || row.UnderlineButton is null)
            return;

        var suppressed = _suppressSave;
        _suppressSave = true;
        try
        {
            row.BoldButton.IsChecked = style.Bold;
            row.ItalicButton.IsChecked = style.Italic;
            row.UnderlineButton.IsChecked = style.Underline;
        }
        finally
        {
            _suppressSave = suppressed;
        }
    }
}
