using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

/// <summary>
/// The localisation key of a menu node in the toolbar editor: the project's keys are offered as the
/// user types; committing an existing key (or nothing) sets it, committing a new key creates it.
/// </summary>
internal sealed class MenuLocalisationField : StackPanel
{
    internal MenuLocalisationField(MenuNode node, TelsarenProject? project, Action<string> setKey, Action<string> createKey)
    {
        var keys = project?.LocalisedStrings.SelectMany(table => table.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToArray() ?? [];
        Children.Add(new TextBlock { Text = "Localisation Key", FontSize = 10, Foreground = Brushes.Gray });
        var box = new AutoCompleteBox
        {
            ItemsSource = keys,
            Text = node.LocalisationKey,
            FilterMode = AutoCompleteFilterMode.Contains,
            IsEnabled = project is not null
        };
        Children.Add(box);

        void Commit()
        {
            var key = (box.Text ?? "").Trim();
            if (key == node.LocalisationKey) return;
            if (key.Length == 0 || keys.Contains(key, StringComparer.Ordinal))
                setKey(key);
            else
                createKey(key);
        }

        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Commit();
            e.Handled = true;
        };
    }
}
