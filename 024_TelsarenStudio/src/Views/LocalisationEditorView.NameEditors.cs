using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class LocalisationEditorView
{
    /// <summary>The key-name text box of each row the table has laid out, by its row.</summary>
    private IReadOnlyDictionary<object, TextBox> NameEditorByItem =>
        this.GetVisualDescendants()
            .OfType<TextBox>()
            .Where(box => box.DataContext is LocalisationKeyRowViewModel
                && AutomationProperties.GetName(box) == "String key")
            .GroupBy(box => box.DataContext!)
            .ToDictionary(group => group.Key, group => group.First());
}
