namespace Telsaren.Studio.Models;

public enum MenuNodeKind { Menu, MenuItem, Separator }

/// <summary>
/// Chooses whether OwnerName refers to a page or to a control.
/// </summary>
public enum MenuHandlerOwnerKind { Page, Control }

/// <summary>
/// Native menu-event value (DxMENA) stored in the eventHandler arg, not the method name.
/// </summary>
public sealed class MenuHandlerBinding
{
    /// <summary>Native OnClick, OnUpdate, or OnValidate value; method name is not frozen yet.</summary>
    public string EventName { get; set; } = "";

    /// <summary>Page or control that owns the handler method.</summary>
    public MenuHandlerOwnerKind OwnerKind { get; set; }

    public string OwnerName { get; set; } = "";

    public string MethodName { get; set; } = "";

    /// <summary>
    /// All fields are strings or an enum, so copying them fully detaches the clone.
    /// </summary>
    public MenuHandlerBinding Clone() => new()
    {
        EventName = EventName,
        OwnerKind = OwnerKind,
        OwnerName = OwnerName,
        MethodName = MethodName
    };
}

/// <summary>A structural node in IDE-synthesised menu tree (DXMENU).</summary>
public sealed class MenuNode
{
    /// <summary>Stable synthetic identity. This GUID is not a frozen source property.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Normal menu, actionable item, or separator.</summary>
    public MenuNodeKind Kind { get; set; } = MenuNodeKind.MenuItem;

    /// <summary>Object reference name; starts empty.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Stored as typed; DisplayText shows a blank or whitespace-only value as "(Untitled)".
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>Separate native localisation key field; empty unless Text is localised.</summary>
    public string LocalisationKey { get; set; } = "";

    /// <summary>Native action; defaults to "None".</summary>
    public string Action { get; set; } = "None";

    /// <summary>Opaque user tag; empty by default.</summary>
    public string Tag { get; set; } = "";

    public string Shortcut { get; set; } = "";

    public string Role { get; set; } = "";

    /// <summary>
    /// Like Action, defaults to the literal "None" rather than empty.
    /// </summary>
    public string Symbol { get; set; } = "None";

    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;

    public bool Checked { get; set; }

    /// <summary>
    /// Get-only: callers edit the list's contents, and Clone rebuilds both lists.
    /// </summary>
    public List<MenuHandlerBinding> Handlers { get; } = [];

    public List<MenuNode> Children { get; } = [];

    public bool IsMenu => Kind == MenuNodeKind.Menu;

    public bool IsSeparator => Kind == MenuNodeKind.Separator;

    /// <summary>True for runtime-menu item leaves, excluding separators.</summary>
    public bool IsLeafItem => Kind == MenuNodeKind.MenuItem;

    /// <summary>
    /// A separator always shows "Separator" whatever its Text holds.
    /// </summary>
    public string DisplayText => Kind switch
    {
        MenuNodeKind.Separator => "Separator",
        _ => string.IsNullOrWhiteSpace(Text) ? "(Untitled)" : Text
    };

    /// <summary>Deep clone for undo or tool-window selection state.</summary>
    public MenuNode Clone()
    {
        // Id is copied rather than regenerated, so the clone matches the original by identity.
        var clone = new MenuNode
        {
            Id = Id,
            Kind = Kind,
            Name = Name,
            Text = Text,
            LocalisationKey = LocalisationKey,
            Action = Action,
            Tag = Tag,
            Shortcut = Shortcut,
            Role = Role,
            Symbol = Symbol,
            Checked = Checked,
            Enabled = Enabled,
            Visible = Visible
        };
        foreach (MenuHandlerBinding handler in Handlers)
        {
            clone.Handlers.Add(handler.Clone());
        }
        // Recurses through the whole subtree, so no child list or node is shared with the
        // original.
        foreach (MenuNode child in Children)
        {
            clone.Children.Add(child.Clone());
        }
        return clone;
    }
}
