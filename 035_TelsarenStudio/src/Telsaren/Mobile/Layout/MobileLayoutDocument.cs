// The mobile page layout model (namespace Telsaren.Mobile.Layout), written from the Studio's callers:
// the layout serializer, the page designer and the native exporter.
namespace Telsaren.Mobile.Layout;

/// <summary>
/// One mobile page: two groups of top-level items (controls, rows, sections, expanders), an optional
/// footer row, the toolbar actions and every control record. Rows, columns and controls are kept by ID;
/// containers hold the IDs of their children.
/// </summary>
public sealed class MobileLayoutDocument
{
    public int Version { get; set; } = 14;
    public Guid PageId { get; set; }
    public string Header { get; set; } = "";
    public MobilePageTitleStyle TitleStyle { get; set; }
    public MobileLayoutSpacing Spacing { get; set; } = new();
    public List<Guid> PrimaryControlIds { get; } = [];
    public List<Guid> SecondaryControlIds { get; } = [];
    public MobileLayoutGroupSize PrimaryGroupSize { get; set; } = new();
    public MobileLayoutGroupSize SecondaryGroupSize { get; set; } = new();
    public Guid? FooterRowId { get; set; }
    public Dictionary<Guid, MobileLayoutRow> Rows { get; } = [];
    public Dictionary<Guid, MobileLayoutColumn> Columns { get; } = [];
    public Dictionary<Guid, MobileLayoutControl> Controls { get; } = [];
    public List<MobileToolbarAction> ToolbarActions { get; } = [];
    public MobileToolbarPlacement ToolbarPlacement { get; set; }

    /// <summary>The top-level IDs of a group.</summary>
    public List<Guid> ControlIdsForSlot(MobileLayoutGroupSlot slot) =>
        slot == MobileLayoutGroupSlot.Primary ? PrimaryControlIds : SecondaryControlIds;

    public MobileLayoutGroupSize GroupSizeForSlot(MobileLayoutGroupSlot slot) =>
        slot == MobileLayoutGroupSlot.Primary ? PrimaryGroupSize : SecondaryGroupSize;

    /// <summary>The top-level items in compact (single column) order: the primary group, then the secondary.</summary>
    public IEnumerable<Guid> ControlIdsCompactOrder() => PrimaryControlIds.Concat(SecondaryControlIds);

    /// <summary>The top-level items of both groups, then the footer row.</summary>
    public IEnumerable<Guid> RootContainerIds =>
        FooterRowId is { } footer ? ControlIdsCompactOrder().Append(footer) : ControlIdsCompactOrder();

    /// <summary>The children of a section, in order.</summary>
    public IReadOnlyList<Guid> SectionChildIdsOf(Guid id) =>
        Columns.TryGetValue(id, out var column) && column.IsSection ? column.ChildIds : [];

    /// <summary>The components with no view on the page (timers), in authored order.</summary>
    public IEnumerable<MobileLayoutControl> NonVisualComponents =>
        AuthoredControlsInOrder().Where(control => control.IsNonVisual);

    /// <summary>The IDs a row, column or expander holds directly; empty for a plain control.</summary>
    public IReadOnlyList<Guid> ChildIdsOf(Guid id) =>
        Rows.TryGetValue(id, out var row) ? row.ChildIds
        : Columns.TryGetValue(id, out var column) ? column.ChildIds
        : Controls.TryGetValue(id, out var control) ? control.ExpanderChildIds
        : [];

    /// <summary>Every item ID in authored order: the primary group, the secondary group, then the footer.</summary>
    public IEnumerable<Guid> ItemIdsInOrder()
    {
        IEnumerable<Guid> Walk(Guid id)
        {
            yield return id;
            foreach (var child in ChildIdsOf(id))
                foreach (var nested in Walk(child))
                    yield return nested;
        }

        var roots = PrimaryControlIds.Concat(SecondaryControlIds);
        if (FooterRowId is { } footer) roots = roots.Append(footer);
        return roots.SelectMany(Walk);
    }

    /// <summary>
    /// The control records in authored order; records that no group, container or footer places
    /// (such as non-visual components) follow in the order they were added.
    /// </summary>
    public IEnumerable<MobileLayoutControl> AuthoredControlsInOrder()
    {
        var seen = new HashSet<Guid>();
        foreach (var id in ItemIdsInOrder())
        {
            if (Controls.TryGetValue(id, out var control) && seen.Add(id)) yield return control;
        }
        foreach (var control in Controls.Values)
        {
            if (seen.Add(control.Id)) yield return control;
        }
    }

    /// <summary>Every leaf control (no row, column, section or expander) in authored order.</summary>
    public IEnumerable<Guid> LeafControlIdsInOrder() =>
        ItemIdsInOrder().Where(id => Controls.TryGetValue(id, out var control) && !control.IsExpander);

    /// <summary>The row that holds <paramref name="id"/>, or null.</summary>
    public MobileLayoutRow? RowOf(Guid id) => Rows.Values.FirstOrDefault(row => row.ChildIds.Contains(id));

    /// <summary>The column or section that holds <paramref name="id"/>, or null.</summary>
    public MobileLayoutColumn? ColumnOf(Guid id) => Columns.Values.FirstOrDefault(column => column.ChildIds.Contains(id));

    /// <summary>The expander control that holds <paramref name="id"/>, or null.</summary>
    public MobileLayoutControl? ExpanderOf(Guid id) =>
        Controls.Values.FirstOrDefault(control => control.ExpanderChildIds.Contains(id));

    /// <summary>The row, column or expander record that holds <paramref name="id"/>, or null for a top-level item.</summary>
    public object? ContainerOf(Guid id) => (object?)RowOf(id) ?? (object?)ColumnOf(id) ?? ExpanderOf(id);

    private Guid? ParentOf(Guid id) => ContainerOf(id) switch
    {
        MobileLayoutRow row => row.Id,
        MobileLayoutColumn column => column.Id,
        MobileLayoutControl expander => expander.Id,
        _ => null
    };

    private Guid TopOf(Guid id)
    {
        while (ParentOf(id) is { } parent) id = parent;
        return id;
    }

    /// <summary>The group whose tree holds <paramref name="id"/>; null for the footer or an unplaced item.</summary>
    public MobileLayoutGroupSlot? GroupOfItem(Guid id)
    {
        var top = TopOf(id);
        if (PrimaryControlIds.Contains(top)) return MobileLayoutGroupSlot.Primary;
        if (SecondaryControlIds.Contains(top)) return MobileLayoutGroupSlot.Secondary;
        return null;
    }

    /// <summary>True when <paramref name="id"/> is the footer row or sits inside it.</summary>
    public bool IsInFooter(Guid id) => FooterRowId is { } footer && TopOf(id) == footer;

    /// <summary>
    /// A row may hold columns when it sits in a group, in the footer or in a section; a row inside a
    /// plain column or an expander holds controls only, which is where nesting stops.
    /// </summary>
    public bool RowAcceptsColumns(Guid rowId) => ContainerOf(rowId) switch
    {
        null => Rows.ContainsKey(rowId),
        MobileLayoutColumn column => column.IsSection,
        _ => false
    };

    /// <summary>Removes an item and everything it holds from the groups, the containers and the records.</summary>
    public void RemoveControl(Guid id)
    {
        foreach (var child in ChildIdsOf(id).ToList()) RemoveControl(child);
        PrimaryControlIds.Remove(id);
        SecondaryControlIds.Remove(id);
        foreach (var row in Rows.Values) row.ChildIds.Remove(id);
        foreach (var column in Columns.Values) column.ChildIds.Remove(id);
        foreach (var control in Controls.Values) control.ExpanderChildIds.Remove(id);
        if (FooterRowId == id) FooterRowId = null;
        Rows.Remove(id);
        Columns.Remove(id);
        Controls.Remove(id);
    }

    /// <summary>The structural errors of the document: unknown or repeated references, bad names and sizes.</summary>
    public IReadOnlyList<MobileLayoutValidationError> Validate()
    {
        var errors = new List<MobileLayoutValidationError>();
        void Add(string message) => errors.Add(new MobileLayoutValidationError("mob.layout.invalid-document", message));

        if (PageId == Guid.Empty) Add("The layout document has no page ID.");
        var placed = new HashSet<Guid>();
        void Place(Guid id, string where)
        {
            if (!Rows.ContainsKey(id) && !Columns.ContainsKey(id) && !Controls.ContainsKey(id))
                Add($"{where} references the unknown item {id}.");
            else if (!placed.Add(id))
                Add($"The item {id} is placed more than once.");
        }

        foreach (var id in PrimaryControlIds) Place(id, "The Primary group");
        foreach (var id in SecondaryControlIds) Place(id, "The Secondary group");
        if (FooterRowId is { } footer)
        {
            if (!Rows.ContainsKey(footer)) Add("The footer references a missing row.");
            else Place(footer, "The footer");
        }
        foreach (var row in Rows.Values)
        {
            foreach (var id in row.ChildIds) Place(id, $"The row '{row.Name}'");
            if (row.Sizing.Columns is < 1) Add($"The row '{row.Name}' needs at least one column.");
        }
        foreach (var column in Columns.Values)
            foreach (var id in column.ChildIds) Place(id, $"The column '{column.Name}'");
        foreach (var control in Controls.Values)
        {
            if (control.ExpanderChildIds.Count > 0 && !control.IsExpander)
                Add($"Control '{control.Name}' is not an Expander but holds children.");
            foreach (var id in control.ExpanderChildIds) Place(id, $"The expander '{control.Name}'");
            if (control.Sizing.MinimumWidth < 0 || control.Sizing.MaximumWidth < control.Sizing.MinimumWidth)
                Add($"Control '{control.Name}' has a maximum width below its minimum width.");
        }
        foreach (var name in Controls.Values.Select(control => control.Name)
                     .Where(name => name.Length > 0)
                     .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1)
                     .Select(group => group.Key))
        {
            Add($"More than one control is named '{name}'.");
        }
        return errors;
    }

    /// <summary>Throws <see cref="MobileLayoutFormatException"/> when <see cref="Validate"/> finds errors.</summary>
    public void EnsureValid()
    {
        var errors = Validate();
        if (errors.Count > 0) throw new MobileLayoutFormatException(errors);
    }

    /// <summary>A deep copy: the same IDs, with records and child lists that can be edited apart.</summary>
    public MobileLayoutDocument DeepClone()
    {
        var copy = new MobileLayoutDocument
        {
            Version = Version,
            PageId = PageId,
            Header = Header,
            TitleStyle = TitleStyle,
            Spacing = Spacing with { },
            PrimaryGroupSize = PrimaryGroupSize with { },
            SecondaryGroupSize = SecondaryGroupSize with { },
            FooterRowId = FooterRowId,
            ToolbarPlacement = ToolbarPlacement
        };
        copy.PrimaryControlIds.AddRange(PrimaryControlIds);
        copy.SecondaryControlIds.AddRange(SecondaryControlIds);
        copy.ToolbarActions.AddRange(ToolbarActions);
        foreach (var (id, row) in Rows) copy.Rows.Add(id, row.DeepClone());
        foreach (var (id, column) in Columns) copy.Columns.Add(id, column.DeepClone());
        foreach (var (id, control) in Controls) copy.Controls.Add(id, control.DeepClone());
        return copy;
    }
}

/// <summary>A horizontal container of controls and (outside columns) columns or sections.</summary>
public sealed class MobileLayoutRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public MobileRowSizing Sizing { get; set; } = new();
    public bool IsDesignerLocked { get; set; }
    public List<Guid> ChildIds { get; } = [];

    public MobileLayoutRow DeepClone()
    {
        var copy = new MobileLayoutRow { Id = Id, Name = Name, Sizing = Sizing with { }, IsDesignerLocked = IsDesignerLocked };
        copy.ChildIds.AddRange(ChildIds);
        return copy;
    }
}

/// <summary>A vertical stack inside a row; a section is a column with header and footer text.</summary>
public sealed class MobileLayoutColumn
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public MobileColumnSizing Sizing { get; set; } = new();
    public bool IsDesignerLocked { get; set; }
    public MobileSectionText? Section { get; set; }
    public bool IsSection => Section is not null;
    public List<Guid> ChildIds { get; } = [];

    public MobileLayoutColumn DeepClone()
    {
        var copy = new MobileLayoutColumn
        {
            Id = Id, Name = Name, Sizing = Sizing with { }, IsDesignerLocked = IsDesignerLocked, Section = Section
        };
        copy.ChildIds.AddRange(ChildIds);
        return copy;
    }
}

/// <summary>One control record: identity, type, project class, sizing and its authored initial properties.</summary>
public sealed class MobileLayoutControl
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public MobileLayoutControlType Type { get; set; }
    public string? InstanceClass { get; set; }
    public MobileControlScope Scope { get; set; }
    public MobileControlSizing Sizing { get; set; } = new();
    public bool IsDesignerLocked { get; set; }
    public Dictionary<string, string> InitialProperties { get; init; } = new(StringComparer.Ordinal);
    public MobileExpanderSizing ExpanderSizing { get; set; } = new();
    public List<Guid> ExpanderChildIds { get; } = [];
    public bool IsExpander => Type == MobileLayoutControlType.Expander;

    /// <summary>The class the control is declared as: its project class, else its type's name.</summary>
    public string ClassName => InstanceClass ?? Type.ToString();

    /// <summary>Components such as a Timer have no view on the page.</summary>
    public bool IsNonVisual => Type == MobileLayoutControlType.Timer;

    public MobileLayoutControl DeepClone()
    {
        var copy = new MobileLayoutControl
        {
            Id = Id, Name = Name, Type = Type, InstanceClass = InstanceClass, Scope = Scope,
            Sizing = Sizing with { }, IsDesignerLocked = IsDesignerLocked, ExpanderSizing = ExpanderSizing with { },
            InitialProperties = new Dictionary<string, string>(InitialProperties, StringComparer.Ordinal)
        };
        copy.ExpanderChildIds.AddRange(ExpanderChildIds);
        return copy;
    }
}

/// <summary>The page padding, the gap between the groups and the spacing of top-level rows.</summary>
public sealed record MobileLayoutSpacing
{
    public double PaddingTop { get; init; } = 16;
    public double PaddingLeading { get; init; } = 16;
    public double PaddingBottom { get; init; } = 16;
    public double PaddingTrailing { get; init; } = 16;
    public double InterGroupGap { get; init; } = 16;
    public double RowSpacing { get; init; } = 12;
}

public sealed record MobileLayoutGroupSize
{
    public double MinimumColumnWidth { get; init; } = 280;
    public double PreferredMaximumWidth { get; init; } = 560;
}

public sealed record MobileRowSizing
{
    /// <summary>A fixed column count (a grid row); null lets the children flow.</summary>
    public int? Columns { get; init; }
    public double ChildSpacing { get; init; } = 8;
    public double LineSpacing { get; init; } = 8;
}

public sealed record MobileColumnSizing
{
    public double Spacing { get; init; } = 8;
    public bool FillHeight { get; init; }
}

public sealed record MobileExpanderSizing
{
    public double ChildSpacing { get; init; } = 8;
    public bool IsDefault => ChildSpacing == 8;
}

public sealed record MobileSectionText(string Header, string Footer);

public sealed record MobileToolbarAction(string Name, string Title, string Symbol)
{
    /// <summary>Null when every action has an identifier name (unique, ignoring case), a title and a symbol; otherwise the first fault.</summary>
    public static string? Validate(IReadOnlyList<MobileToolbarAction> actions)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in actions)
        {
            if (action.Name.Length == 0 || !(char.IsLetter(action.Name[0]) || action.Name[0] == '_') ||
                !action.Name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                return $"\"{action.Name}\" is not a valid action name.";
            if (!names.Add(action.Name))
                return $"The action name \"{action.Name}\" is used twice.";
            if (string.IsNullOrWhiteSpace(action.Title))
                return $"The action \"{action.Name}\" needs a title.";
            if (string.IsNullOrWhiteSpace(action.Symbol))
                return $"The action \"{action.Name}\" needs a symbol.";
        }
        return null;
    }
}

/// <summary>A control's width rules. <see cref="ForType"/> gives each type's defaults.</summary>
public sealed record MobileControlSizing
{
    public MobileWidthMode WidthMode { get; set; }
    public MobileHorizontalAlignment HorizontalAlignment { get; set; }
    public double MinimumWidth { get; set; }
    public double MaximumWidth { get; set; } = double.MaxValue;
    public double? PreferredWidth { get; set; }
    public double? ImageMaximumHeight { get; set; }

    public static MobileControlSizing ForType(MobileLayoutControlType type) => type switch
    {
        MobileLayoutControlType.Button => new() { WidthMode = MobileWidthMode.Content, HorizontalAlignment = MobileHorizontalAlignment.Start, MinimumWidth = 44 },
        MobileLayoutControlType.Label or MobileLayoutControlType.Text =>
            new() { WidthMode = MobileWidthMode.Fill, HorizontalAlignment = MobileHorizontalAlignment.Start },
        MobileLayoutControlType.Image or MobileLayoutControlType.ImageView or MobileLayoutControlType.AsyncImage =>
            new() { WidthMode = MobileWidthMode.Content, HorizontalAlignment = MobileHorizontalAlignment.Center },
        MobileLayoutControlType.Spacer => new() { WidthMode = MobileWidthMode.Fill, HorizontalAlignment = MobileHorizontalAlignment.Fill },
        _ => new() { WidthMode = MobileWidthMode.Fill, HorizontalAlignment = MobileHorizontalAlignment.Fill }
    };
}

/// <summary>One structural fault of a layout document.</summary>
public sealed record MobileLayoutValidationError(string Code, string Message, Guid? ControlId = null);

/// <summary>A layout document that cannot be read or written; carries its validation errors.</summary>
public sealed class MobileLayoutFormatException(IReadOnlyList<MobileLayoutValidationError> errors)
    : FormatException(string.Join(Environment.NewLine, errors.Select(error => error.Message)))
{
    public IReadOnlyList<MobileLayoutValidationError> Errors { get; } = errors;
}
