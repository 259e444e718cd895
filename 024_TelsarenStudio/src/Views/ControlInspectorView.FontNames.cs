using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Views;

/// <summary>The font-name combo box of the Web inspector: the system fonts with a Default entry and type-ahead.</summary>
public partial class ControlInspectorView
{
    /// <summary>The entry that stands for no font name: the control uses its theme's font.</summary>
    internal const string FontNameDefault = "Default";

    /// <summary>The fonts a font-name combo box lists, and the one type-ahead points at.</summary>
    internal sealed class FontNameOptions
    {
        internal FontNameOptions(IReadOnlyList<string> items) => Items = items;

        internal IReadOnlyList<string> Items { get; }
        internal ComboBox? ComboBox { get; set; }
        internal string? Target { get; private set; }

        internal void ClearTarget() => Target = null;

        /// <summary>Points at the first listed font starting with the prefix and brings it into view; none matching clears.</summary>
        internal void SetTargetOrClear(string prefix)
        {
            Target = Items.FirstOrDefault(item => item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (Target is not null && ComboBox is { IsDropDownOpen: true } combo)
                combo.ScrollIntoView(Target);
        }
    }

    /// <summary>Default first, then the distinct font names in alphabetical order.</summary>
    internal static FontNameOptions CreateFontNameOptions(IEnumerable<string> fontNames) =>
        new([FontNameDefault, .. fontNames
            .Where(name => !string.IsNullOrWhiteSpace(name) && !name.Equals(FontNameDefault, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)]);

    /// <summary>An editable combo box over the options showing the value; a mixed selection shows "Mixed".</summary>
    internal static ComboBox CreateFontNameComboBox(string value, FontNameOptions options, bool mixed)
    {
        var combo = InspectorVisualContract.CreateComboBox(options.Items, null);
        combo.IsEditable = true;
        options.ComboBox = combo;
        combo.SelectedItem = mixed ? null : options.Items.FirstOrDefault(item => item.Equals(FontNameDisplayValue(value), StringComparison.OrdinalIgnoreCase));
        combo.Text = mixed ? "Mixed" : FontNameDisplayValue(value);
        return combo;
    }

    /// <summary>The name shown for a stored font name: Default for none.</summary>
    internal static string FontNameDisplayValue(string? fontName) =>
        string.IsNullOrWhiteSpace(fontName) ? FontNameDefault : fontName;

    /// <summary>The value stored for a chosen entry: Default stores no font name.</summary>
    internal static string ResolveCommittedFontName(string selected, WebControlPropertyDescriptor descriptor) =>
        selected.Equals(FontNameDefault, StringComparison.OrdinalIgnoreCase) ? "" : selected;

    /// <summary>Type-ahead runs while the typed text differs from the selected entry.</summary>
    internal static bool TryGetVisibleFontPrefix(string? selectedItem, string? text, FontNameOptions options, out string prefix)
    {
        var typed = text?.Trim() ?? "";
        prefix = typed;
        return typed.Length > 0 && !string.Equals(typed, selectedItem, StringComparison.Ordinal) &&
            options.Items.Any(item => item.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Typed text names a font: Default stores none; a listed system font takes its own spelling;
    /// any other name within the property's length is kept as typed, since a Web page can name a
    /// font the browser has. Empty text, or text equal to the selected entry, is no typed name.
    /// </summary>
    internal static bool TryResolveTypedFontName(string text, string? selectedItem, WebControlPropertyDescriptor descriptor,
        out string typed, out string displayText)
    {
        var name = text.Trim();
        typed = displayText = "";
        if (name.Length == 0 || name.Length > descriptor.MaximumStringLength || name == selectedItem) return false;
        if (name.Equals(FontNameDefault, StringComparison.OrdinalIgnoreCase))
        {
            displayText = FontNameDefault;
            return true;
        }
        typed = FontManager.Current.SystemFonts.Select(font => font.Name)
            .FirstOrDefault(font => font.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;
        displayText = typed;
        return true;
    }
}
