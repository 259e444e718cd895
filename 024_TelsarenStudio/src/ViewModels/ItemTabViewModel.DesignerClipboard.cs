using System.Xml;
using System.Xml.Linq;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Copying, pasting and duplicating designer controls. The clipboard text is the controls' layout
/// XML, parents before the controls they host, inside a DesignerClipboard element.
/// </summary>
public partial class ItemTabViewModel
{
    private const string DesignerClipboardElement = "DesignerClipboard";

    /// <summary>The selected visual controls with everything they host, or null when none is selected.</summary>
    public string? GetDesignerClipboardText()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var controls = new List<DesignerControlViewModel>();
        foreach (var control in DesignerControls.Where(control => SelectedDesignerControls.Contains(control) && !control.IsNonVisual))
            CollectAbsolute(control, seen, controls);
        if (controls.Count == 0) return null;
        return new XElement(DesignerClipboardElement, controls.Select(LayoutSerializer.SerializeControlElement))
            .ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Adds the copied controls under the target host (the window when null), renamed where their
    /// names are taken, and selects them; false when the text is not copied designer controls.
    /// </summary>
    internal bool PasteDesignerClipboardText(string? text, DesignerPasteTarget? target)
    {
        if (string.IsNullOrWhiteSpace(text) || target is not { } destination) return false;
        XElement root;
        try
        {
            root = XElement.Parse(text);
        }
        catch (XmlException)
        {
            return false;
        }
        if (root.Name.LocalName != DesignerClipboardElement) return false;
        var pasted = root.Elements().Select(LayoutSerializer.DeserializeControlElement).ToList();
        if (pasted.Count == 0) return false;

        var copiedNames = pasted.Select(control => control.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var usedNames = DesignerControls.Select(control => control.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var control in pasted)
        {
            string name = UniqueDesignerControlName(control.Name, usedNames);
            usedNames.Add(name);
            renamed[control.Name] = name;
        }
        foreach (var control in pasted)
        {
            bool hasCopiedParent = control.IsHostedChild && copiedNames.Contains(control.ParentControlName);
            control.Name = renamed[control.Name];
            if (hasCopiedParent)
            {
                control.ParentControlName = renamed[control.ParentControlName];
            }
            else
            {
                // Pasted beside the originals, a little lower and to the right so both stay visible.
                control.ParentControlName = destination.ParentControlName;
                control.ParentTabIndex = destination.ParentTabIndex;
                control.X += 10;
                control.Y += 10;
            }
        }

        var oldOrder = DesignerControls.ToList();
        var newOrder = oldOrder.Concat(pasted).ToList();
        ApplyDesignerControlList(newOrder);
        SetSelection(pasted);
        PushPropertyUndoAction(() => ApplyDesignerControlList(oldOrder), () => ApplyDesignerControlList(newOrder));
        return true;
    }

    /// <summary>Pastes into the single selected control's host (or beside it), else into the window.</summary>
    public bool PasteDesignerClipboardTextIntoSelection(string? text) =>
        PasteDesignerClipboardText(text, ResolveDesignerPasteTarget(SelectedDesignerControl));

    /// <summary>Copies and pastes the selection in one step, beside the originals.</summary>
    public bool DuplicateSelectedDesignerControls()
    {
        var first = DesignerControls.FirstOrDefault(control => SelectedDesignerControls.Contains(control) && !control.IsNonVisual);
        if (first is null) return false;
        return PasteDesignerClipboardText(
            GetDesignerClipboardText(),
            new DesignerPasteTarget(first.ParentControlName, first.ParentTabIndex));
    }

    /// <summary>"Button1" stays when free; otherwise the trailing number goes up until the name is free.</summary>
    private static string UniqueDesignerControlName(string name, HashSet<string> usedNames)
    {
        if (!usedNames.Contains(name)) return name;
        string stem = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        if (stem.Length == 0) stem = name;
        int number = 2;
        while (usedNames.Contains(stem + number)) number++;
        return stem + number;
    }
}
