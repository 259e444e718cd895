/*
 * Holds the server-side state of one web control: a case-insensitive property map seeded from the
 * control-type descriptors, the set of explicitly assigned properties, control-reference targets,
 * child lists, a VM-retained tag and per-type data objects. Initialise must run first, because
 * Type drives every descriptor lookup. GetProperty and SetProperty then check names and values
 * against those descriptors. The tab, page, choice-row and list-box operations are all built from
 * SetProperty calls, so the same map feeds SnapshotRenderProperties. Tab panels keep an ordered
 * list of stable tab identities whose original indexes map each display position to a child slot.
 * VM values held natively (the tag and list row tags) are retained when stored and released when
 * replaced or in ReleaseNativeValues.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.TreeView;
using Telsaren.StdLib.Web.ComboBox;
using Telsaren.StdLib.Web.TagField;
using VmValue = Telsaren.VM.Value;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Retained, typed state for one Web.Control instance.
/// </summary>
internal sealed class WebControlState
{
    /// <summary>
    /// Values keyed by canonical descriptor name and matched ignoring case; a name with no entry
    /// reads as its descriptor default in GetProperty.
    /// </summary>
    private readonly Dictionary<string, WebPropertyValue> _properties = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names assigned through SetProperty, removed again by ResetPropertyToDefault; theme-coloured
    /// properties are rendered only while their name is listed here.
    /// </summary>
    private readonly HashSet<string> _explicitProperties = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Targets of control-reference properties, keyed by canonical descriptor name; they are turned
    /// into control ids only when a render snapshot is taken.
    /// </summary>
    private readonly Dictionary<string, VM.TelsarenInstance> _controlReferences = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One VM-retained tag per ListBox row; the list may be shorter than the rows, and missing
    /// entries read as Nothing.
    /// </summary>
    private readonly List<VM.Value> _listBoxRowTags = [];
    /// <summary>
    /// Per-row enabled flags, kept only for PopupMenu; every other type clears them.
    /// </summary>
    private readonly List<bool> _choiceRowEnabled = [];
    /// <summary>
    /// Retained in the VM while held; SetTag and ReleaseNativeValues are the only writers.
    /// </summary>
    private VM.Value _tag = VM.Value.NothingValue;
    /// <summary>
    /// Tabs in display order: Id is a generated string identity, Slot is the caller's slot guid,
    /// and Index is the tab's creation position, which selects its child slot and travels with the
    /// tab through moves.
    /// </summary>
    private readonly List<(string Id, Guid Slot, int Index)> _tabs = [];

    public VM.TelsarenInstance? Instance { get; set; }
    public Guid Id { get; set; }

    /// <summary>
    /// Guards RegisterFinalizer so the finaliser is registered at most once.
    /// </summary>
    public bool NativeFinalizerRegistered { get; set; }

    /// <summary>The VM that constructed the control; its finaliser is registered there.</summary>
    public VM.VM? Vm { get; set; }

    /// <summary>Registers the control's finaliser once, with <see cref="Vm"/>.</summary>
    public void RegisterFinalizer(VM.TelsarenInstance instance, Action<VM.VM, VM.TelsarenInstance> finalizer)
    {
        // With no Vm nothing is registered and the flag stays false, so a later call made after Vm
        // is set can still register.
        if (NativeFinalizerRegistered || Vm is null) return;
        NativeFinalizerRegistered = true;
        Vm.RegisterNativeFinalizer(instance, finalizer);
    }

    public bool OpeningFired { get; set; }

    /// <summary>
    /// Empty until Initialise; every Is... check and every descriptor lookup depends on it.
    /// </summary>
    public string Type { get; private set; } = "";
    public string Name { get; set; } = "";
    public WebListBoxCommandHistory? ListBoxCommands { get; set; }
    public WebListBoxData? ListBoxData { get; set; }
    public WebTreeViewCommandHistory? TreeViewCommands { get; set; }
    public Telsaren.StdLib.Web.Chart.WebChartData? ChartData { get; set; }
    public WebTreeViewData? TreeViewData { get; set; }
    public WebComboBoxData? ComboBoxData { get; set; }
    public WebTagFieldData? TagFieldData { get; set; }
    public WebCanvasState? CanvasData { get; set; }
    public Telsaren.StdLib.Web.PDFViewer.WebPdfViewerData? PdfData { get; set; }
    public Telsaren.StdLib.Web.MarkdownViewer.WebMarkdownViewerData? MarkdownViewerData { get; set; }
    public Telsaren.StdLib.Web.Uploads.WebFileUploaderControlState? UploadData { get; set; }
    public bool AcceptsBrowserDrop { get; set; }

    /// <summary>
    /// Flat child list, used by Children unless the control is an initialised tab panel.
    /// </summary>
    private IReadOnlyList<VM.TelsarenInstance> _children = Array.Empty<VM.TelsarenInstance>();
    /// <summary>
    /// Children grouped by original slot; SlotChildren indexes this by a tab's creation Index, not
    /// its current position.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<VM.TelsarenInstance>> _slotChildren = Array.Empty<IReadOnlyList<VM.TelsarenInstance>>();
    public VM.TelsarenInstance? Parent { get; set; }
    internal IReadOnlyList<WebControlState> RadioPeers { get; set; } = Array.Empty<WebControlState>();
    public VM.Value Tag => _tag;

    // A tab panel's ordered slots are stable object identities. The indexes shown to Basic are the
    // current permutation of those slots; once tabs exist, all slot-aware paths must use this view.
    public IReadOnlyList<VM.TelsarenInstance> Children =>
        IsTabPanel && TabsInitialised ? Enumerable.Range(0, TabCount).SelectMany(SlotChildren).ToArray() : _children;
    /// <summary>
    /// Stored as given; for an initialised tab panel Children ignores it and reads through the
    /// slots instead.
    /// </summary>
    public void SetChildren(IReadOnlyList<VM.TelsarenInstance> children) => _children = children;
    public void SetSlotChildren(IReadOnlyList<IReadOnlyList<VM.TelsarenInstance>> slotChildren) =>
        _slotChildren = slotChildren;

    /// <summary>Every Web.Control instance has an awake type and complete default property set before returning to Basic.</summary>
    public void Initialise(string typeName)
    {
        // An unknown type throws before anything changes, so the previous Type and properties
        // survive.
        var descriptor = WebControlDescriptors.Find(typeName) ??
            throw new InvalidOperationException($"Unknown Web control type '{typeName}'.");
        // The descriptor's spelling is stored, so the ordinal comparisons in GetProperty, such as
        // Type == "NavigationBar", match whatever casing the caller passed.
        Type = descriptor.TypeName;
        // Re-initialising as a popup menu keeps the enabled flags; any other type drops them.
        if (!IsPopupMenu)
            _choiceRowEnabled.Clear();
        // Per-type data is created only when absent, so a repeated Initialise keeps existing chart
        // or canvas data.
        if (Type.Equals("Chart", StringComparison.OrdinalIgnoreCase) && ChartData is null)
            ChartData = new Telsaren.StdLib.Web.Chart.WebChartData();
        if (Type.Equals("Canvas", StringComparison.OrdinalIgnoreCase) && CanvasData is null)
            CanvasData = new WebCanvasState();
        // Readonly properties are never stored; GetProperty recomputes their descriptor defaults
        // on each read.
        foreach (var property in WebControlDescriptors.Properties(Type).Where(property => !property.IsReadonly))
        {
            // Defaults are computed from the current Name, so a Name set before Initialise shapes
            // any name-derived default.
            var value = property.DefaultValue(Name);
            if (Type.Equals("DateTimePicker", StringComparison.OrdinalIgnoreCase) &&
                property.Name.Equals("SelectedDate", StringComparison.OrdinalIgnoreCase))
            {
                // A DateTimePicker starts on today's local date in invariant yyyy-MM-dd form.
                value = WebPropertyValue.Date(DateTime.Today.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture));
            }
            if (Type.Equals("TimePicker", StringComparison.OrdinalIgnoreCase) &&
                property.Name.Equals("SelectedTime", StringComparison.OrdinalIgnoreCase))
            {
                // Reads the descriptor defaults of MinuteIncrement and UseSeconds, not any stored
                // value; checked throws OverflowException if the default increment does not fit an
                // int.
                var increment = checked((int)WebControlDescriptors.Property(Type, "MinuteIncrement")!
                    .DefaultValue(Name).IntegerValue);
                var useSeconds = WebControlDescriptors.Property(Type, "UseSeconds")!
                    .DefaultValue(Name).BooleanValue;
                // The current local time is snapped by NormaliseTime to that increment and seconds
                // setting.
                value = WebPropertyValue.Time(WebPickerValueRules.NormaliseTime(
                    DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    increment, useSeconds));
            }
            // TryAdd keeps any value already present, so calling Initialise again never overwrites
            // assigned properties.
            _properties.TryAdd(property.Name, value);
        }
    }

    /// <summary>NavigationBar colour properties read colour-or-default through the normal property model.</summary>
    public WebPropertyValue GetProperty(string propertyName)
    {
        // Has... flags report whether the colour property named without the prefix was assigned,
        // e.g. "HasTextColour" checks "TextColour"; these checks compare case-sensitively, unlike
        // the descriptor lookup below.
        if (Type == "NavigationBar" && (propertyName is "HasBackgroundColour" or "HasTextColour"))
            return WebPropertyValue.Boolean(HasExplicitProperty(propertyName[3..]));
        if (Type == "GroupBox" && (propertyName is "HasBorderColour" or "HasCaptionColour"))
            return WebPropertyValue.Boolean(HasExplicitProperty(propertyName[3..]));
        // The descriptor supplies the canonical name used as the map key, so any casing of
        // propertyName reaches the same entry.
        var descriptor = WebControlDescriptors.Property(Type, propertyName) ??
            throw new InvalidOperationException($"Web control '{Type}' has no property '{propertyName}'.");
        // Name lives in the Name field, not the map, and is returned with the descriptor's maximum
        // string length.
        if (descriptor.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
            return WebPropertyValue.String(Name, descriptor.MaximumStringLength);
        // An unset property falls back to the descriptor default for the current Name.
        return _properties.TryGetValue(descriptor.Name, out var value) ? value : descriptor.DefaultValue(Name);
    }

    /// <summary>Applies a complete descriptor value, including the special control-instance <c>Name</c>.</summary>
    public void SetProperty(string propertyName, WebPropertyValue value)
    {
        var descriptor = WebControlDescriptors.Property(Type, propertyName) ??
            throw new InvalidOperationException($"Web control '{Type}' has no property '{propertyName}'.");
        // A TabPanel also accepts integer -1 for SelectedTabIndex even where the descriptor would
        // reject it; the tab-visibility and move methods write -1 when no tab is selected.
        if (!descriptor.IsValid(value) &&
            !(IsTabPanel && descriptor.Name == "SelectedTabIndex" &&
              value.Kind == WebControlValueKind.Integer && value.IntegerValue == -1))
            throw new ArgumentException($"The value for {Type}.{descriptor.Name} does not match its descriptor.", nameof(value));
        // Name is written to the field and is not recorded as explicit.
        if (descriptor.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
        {
            Name = value.StringValue;
            return;
        }
        // Any assignment marks the property explicit, even one equal to its default.
        _properties[descriptor.Name] = value;
        _explicitProperties.Add(descriptor.Name);
    }

    /// <summary>NavigationBar colours use theme defaults until a specific colour property is assigned.</summary>
    public bool HasExplicitProperty(string propertyName) => _explicitProperties.Contains(propertyName);

    /// <summary>Resetting a colour property means “use the current theme colour again”.</summary>
    public void ResetPropertyToDefault(string propertyName)
    {
        var descriptor = WebControlDescriptors.Property(Type, propertyName) ??
            throw new InvalidOperationException($"Web control '{Type}' has no property '{propertyName}'.");
        // Removing both makes GetProperty return the descriptor default and keeps theme-coloured
        // properties out of the render snapshot.
        _explicitProperties.Remove(descriptor.Name);
        _properties.Remove(descriptor.Name);
    }

    /// <summary>
    /// The key comparer ignores case, so any casing finds the entry stored under the canonical
    /// name.
    /// </summary>
    public VM.TelsarenInstance? GetControlReference(string propertyName) =>
        _controlReferences.TryGetValue(propertyName, out var target) ? target : null;

    public void SetControlReference(string propertyName, VM.TelsarenInstance? target)
    {
        // Only ControlReference properties are accepted; an unknown name also throws, because the
        // null-conditional yields null.
        var descriptor = WebControlDescriptors.Property(Type, propertyName);
        if (descriptor?.ValueKind != WebControlValueKind.ControlReference)
            throw new InvalidOperationException($"Web control '{Type}' has no control-reference property '{propertyName}'.");
        // A null target is stored as an entry, and GetControlReference then returns null just as
        // for an unset reference.
        _controlReferences[descriptor.Name] = target!;
    }

    public void SetTag(VM.VM vm, VmValue value)
    {
        // An equal value returns early, so no retain/release pair runs.
        if (_tag.Equals(value)) return;
        // The new value is retained before the old one is released, so the stored tag is held at
        // every point.
        vm.RetainValueForNativeStorage(value);
        var old = _tag;
        _tag = value;
        vm.ReleaseValueFromNativeStorage(old);
    }
    /// <summary>
    /// Releases every natively held VM value: the tag, all ListBox row tags and any canvas values.
    /// </summary>
    public void ReleaseNativeValues(VM.VM vm)
    {
        vm.ReleaseValueFromNativeStorage(_tag);
        // Resetting to Nothing means a repeated call releases Nothing instead of the old tag a
        // second time.
        _tag = VmValue.NothingValue;
        ClearListBoxRowTags(vm);
        CanvasData?.ReleaseNativeValues(vm);
    }

    /// <summary>Radio peers form a single exclusive group; a popup menu is an independent choice.</summary>
    public bool IsChoiceControl => Type.Equals("RadioButtonGroup", StringComparison.OrdinalIgnoreCase) ||
        Type.Equals("PopupMenu", StringComparison.OrdinalIgnoreCase);
    /// <summary>PopupMenu shares choice-row state, but has a button-like, click-only surface.</summary>
    public bool IsPopupMenu => Type.Equals("PopupMenu", StringComparison.OrdinalIgnoreCase);
    public bool IsListBox => Type.Equals("ListBox", StringComparison.OrdinalIgnoreCase);
    public bool IsChart => Type.Equals("Chart", StringComparison.OrdinalIgnoreCase);
    public bool IsTreeView => Type.Equals("TreeView", StringComparison.OrdinalIgnoreCase);
    public bool IsComboBox => Type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase);
    public bool IsTagField => Type.Equals("TagField", StringComparison.OrdinalIgnoreCase);
    public bool IsFileUploader => Type.Equals("FileUploader", StringComparison.OrdinalIgnoreCase);
    public bool IsPdfViewer => Type.Equals("PDFViewer", StringComparison.OrdinalIgnoreCase);
    public bool IsMarkdownViewer => Type.Equals("MarkdownViewer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for RadioButtonGroup, PopupMenu and ListBox.
    /// </summary>
    public bool IsRowControl => IsChoiceControl || IsListBox;
    public bool IsTabPanel => Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase);
    public bool TabsInitialised { get; private set; }
    /// <summary>
    /// Counts captions, so it is whatever the stored or default TabCaptions holds, and 0 for any
    /// non-TabPanel.
    /// </summary>
    public int TabCount => IsTabPanel ? GetProperty("TabCaptions").StringListValue.Count : 0;
    public IReadOnlyList<string> TabCaptions => IsTabPanel ? GetProperty("TabCaptions").StringListValue : Array.Empty<string>();

    /// <summary>The first dispatch initialises the independent tab slots before Basic can dispatch tab events.</summary>
    public void InitialiseTabs(IReadOnlyList<string> captions, IReadOnlyList<Guid> slotIds)
    {
        // Checks run in order: type, then caption count, then the already-initialised test, so a
        // repeat call still validates the count but otherwise does nothing.
        if (!IsTabPanel) throw new InvalidOperationException($"Web control '{Type}' is not a TabPanel.");
        if (captions.Count is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(captions), "A TabPanel requires between 1 and 16 tabs.");
        if (TabsInitialised) return;
        // Slot ids must be one per caption, non-empty and distinct, which keeps TabIndexForSlot
        // unambiguous.
        if (slotIds.Count != captions.Count || slotIds.Any(id => id == Guid.Empty) ||
            slotIds.Distinct().Count() != slotIds.Count)
            throw new ArgumentException("Tab slots must have distinct non-empty identities.", nameof(slotIds));
        var tabIdValue = WebPropertyValue.StringList(captions);
        // Each tab gets a fresh guid string in "D" form as its Id; Index records its creation
        // position.
        _tabs.AddRange(slotIds.Select((slot, index) => (Guid.NewGuid().ToString("D"), slot, index)));
        // TabOrder starts as the identity order; three tabs give [0, 1, 2].
        SetProperty("TabOrder", WebPropertyValue.IntegerList(_tabs.Select(tab => (long)tab.Index).ToArray()));
        SetProperty("TabCaptions", tabIdValue);
        SetProperty("TabCount", WebPropertyValue.Integer(captions.Count));
        // A preset selection inside the range is kept and anything else becomes 0; e.g. 5 with
        // three tabs gives 0, and so does -1.
        var requestedSelection = GetProperty("SelectedTabIndex").IntegerValue;
        var selectedInitially = requestedSelection is >= 0 && requestedSelection < captions.Count
            ? requestedSelection : 0;
        SetProperty("SelectedTabIndex", WebPropertyValue.Integer(selectedInitially));
        // Set last; Children, SlotChildren and RequireTabIndex switch to the tab list only after
        // this.
        TabsInitialised = true;
    }
    public int RequireTabIndex(long index)
    {
        // The bound is the tab list, not TabCount, so before initialisation every index raises an
        // IndexOutOfRange runtime error.
        if (!TabsInitialised || index < 0 || index >= _tabs.Count)
            throw new VM.RuntimeError($"Invalid tab index: {index}.", Telsaren.Compiler.SourceLocation.None, VM.ErrorCategory.IndexOutOfRange);
        return (int)index;
    }
    public string TabId(long index) => _tabs[RequireTabIndex(index)].Id;
    /// <summary>
    /// Ordinal match on the generated id; returns -1 when no tab has it.
    /// </summary>
    public int TabIndexFromId(string id) => _tabs.FindIndex(tab => string.Equals(tab.Id, id, StringComparison.Ordinal));
    /// <summary>
    /// Bit i set in HiddenTabMask hides the tab at position i; e.g. mask 5 (binary 101) hides
    /// positions 0 and 2.
    /// </summary>
    public bool TabVisible(long index) =>
        (GetProperty("HiddenTabMask").IntegerValue & (1L << RequireTabIndex(index))) == 0;
    /// <summary>Closable state is MDI-like policy: absent means closable, set means non-closable.</summary>
    public bool TabClosable(long index) =>
        (GetProperty("NonClosableTabMask").IntegerValue & (1L << RequireTabIndex(index))) == 0;
    /// <summary>
    /// Returns whether the mask changed; e.g. mask 0 with index 2 made non-closable becomes mask 4,
    /// and a second identical call returns false.
    /// </summary>
    public bool SetTabClosable(long index, bool closable)
    {
        var bit = RequireTabIndex(index);
        var mask = GetProperty("NonClosableTabMask").IntegerValue;
        var next = closable ? mask & ~(1L << bit) : mask | (1L << bit);
        if (mask == next) return false;
        SetProperty("NonClosableTabMask", WebPropertyValue.Integer(next));
        return true;
    }

    /// <summary>
    /// Returns false when the bit is already in the requested state, leaving selection and revision
    /// untouched.
    /// </summary>
    public bool TabVisible(long index, bool visible)
    {
        var bit = RequireTabIndex(index);
        var mask = GetProperty("HiddenTabMask").IntegerValue;
        var next = visible ? mask & ~(1L << bit) : mask | (1L << bit);
        if (mask == next) return false;
        // Read before the mask is written, so the rules below compare against the prior selection.
        var selected = GetProperty("SelectedTabIndex").IntegerValue;
        SetProperty("HiddenTabMask", WebPropertyValue.Integer(next));
        AdvanceTabRevision();   // SelectedTabIndex itself may be unchanged by a hide/show
        // A hidden selected tab moves to the next visible one, then the previous visible one, and
        // re-showing a tab on an empty selection selects it.
        var newSelection = selected;
        if (visible && selected == -1) newSelection = bit;
        else if (!visible && selected == bit)
        {
            newSelection = -1;
            // E.g. four tabs with tab 1 selected and tab 2 already hidden: hiding 1 scans 2
            // (hidden) then 3 and selects 3; if none is visible either way, the selection stays
            // -1.
            for (int i = bit + 1; i < TabCount; i++)
                if (TabVisible(i)) { newSelection = i; break; }
            if (newSelection == -1)
                for (int i = bit - 1; i >= 0; i--)
                    if (TabVisible(i)) { newSelection = i; break; }
        }
        // Always rewritten, which also marks SelectedTabIndex explicit.
        SetProperty("SelectedTabIndex", WebPropertyValue.Integer(newSelection));
        return true;
    }

    /// <summary>Increments the TabRevision counter.</summary>
    public void AdvanceTabRevision() => SetProperty("TabRevision",
        WebPropertyValue.String(
            (System.Numerics.BigInteger.Parse(GetProperty("TabRevision").StringValue,
                System.Globalization.CultureInfo.InvariantCulture) + 1)
            .ToString(System.Globalization.CultureInfo.InvariantCulture),
            65536));

    /// <summary>Returns the current index of a stable slot identity, or -1.</summary>
    public int TabIndexForSlot(Guid slotId) => _tabs.FindIndex(tab => tab.Slot == slotId);

    /// <summary>Moves a tab and every index-shaped property with it, keeping the selected tab selected.</summary>
    public bool MoveTab(long sourceIndex, long destinationIndex)
    {
        // Both indexes are validated before any change, so a bad index throws with the state
        // untouched.
        int source = RequireTabIndex(sourceIndex), destination = RequireTabIndex(destinationIndex);
        if (source == destination) return false;
        var selected = GetProperty("SelectedTabIndex").IntegerValue;
        // The selection is tracked by tab Id so it follows its tab to the new position.
        var selectedId = selected < 0 ? null : TabId(selected);
        var captions = TabCaptions.ToList();
        var hidden = GetProperty("HiddenTabMask").IntegerValue;
        var nonClosable = GetProperty("NonClosableTabMask").IntegerValue;
        // Hidden/nonclosable are per-tab facts: the wire masks are computed from, and remapped back
        // onto, each tab's stable identity — no parallel index list to keep in step.
        var hiddenIds = _tabs.Where((tab, i) => (hidden & (1L << i)) != 0).Select(tab => tab.Id).ToHashSet();
        var nonClosableIds = _tabs.Where((tab, i) => (nonClosable & (1L << i)) != 0).Select(tab => tab.Id).ToHashSet();
        // Remove then insert into the shortened list: moving 0 to 2 in [A, B, C] gives [B, C, A],
        // and the captions move the same way.
        var moved = _tabs[source]; var caption = captions[source];
        _tabs.RemoveAt(source); _tabs.Insert(destination, moved);
        captions.RemoveAt(source); captions.Insert(destination, caption);
        SetProperty("TabCaptions", WebPropertyValue.StringList(captions));
        // TabOrder lists each position's creation Index; after that move it is [1, 2, 0].
        SetProperty("TabOrder", WebPropertyValue.IntegerList(
            _tabs.Select(tab => (long)tab.Index).ToArray()));
        // Masks are rebuilt by position from the Id sets; if A was hidden (bit 0), after the move
        // it is at bit 2 and the mask is 4.
        SetProperty("HiddenTabMask", WebPropertyValue.Integer(
            _tabs.Select((_, i) => hiddenIds.Contains(_tabs[i].Id) ? (long)1 << i : 0).Aggregate(0L, (a, b) => a | b)));
        SetProperty("NonClosableTabMask", WebPropertyValue.Integer(
            _tabs.Select((_, i) => nonClosableIds.Contains(_tabs[i].Id) ? (long)1 << i : 0).Aggregate(0L, (a, b) => a | b)));
        // No prior selection stays -1; otherwise it is the moved-to position of the selected tab.
        SetProperty("SelectedTabIndex",
            WebPropertyValue.Integer(selectedId is null ? -1 : TabIndexFromId(selectedId)));
        // Advanced only after all tab properties are written.
        AdvanceTabRevision();
        return true;
    }

    /// <summary>
    /// Out of range returns an empty string instead of throwing; the bound is the caption count,
    /// not the tab list.
    /// </summary>
    public string TabCaption(long index) => index is < 0 || index >= TabCount ? "" : TabCaptions[(int)index];
    public bool SetTabCaption(long index, string caption)
    {
        // Returns false for an out-of-range index or an ordinally equal caption; only a real
        // change rewrites TabCaptions.
        if (index is < 0 || index >= TabCount) return false;
        var captions = TabCaptions.ToArray();
        if (captions[(int)index].Equals(caption, StringComparison.Ordinal)) return false;
        captions[(int)index] = caption;
        SetProperty("TabCaptions", WebPropertyValue.StringList(captions));
        return true;
    }
    public bool IsPagePanel => Type.Equals("PagePanel", StringComparison.OrdinalIgnoreCase);
    public bool PagesInitialised { get; private set; }
    /// <summary>
    /// checked throws OverflowException if PanelCount does not fit an int.
    /// </summary>
    public int PageCount => IsPagePanel ? checked((int)GetProperty("PanelCount").IntegerValue) : 0;

    /// <summary>
    /// Unlike InitialiseTabs, this has no once-only guard; each call rewrites the count and
    /// re-clamps the selection.
    /// </summary>
    public void InitialisePages(int pageCount)
    {
        if (!IsPagePanel) throw new InvalidOperationException($"Web control '{Type}' is not a PagePanel.");
        if (pageCount is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(pageCount), "A PagePanel requires between 1 and 16 pages.");
        SetProperty("PanelCount", WebPropertyValue.Integer(pageCount));
        // An out-of-range selection is clamped to the first page rather than rejected.
        var requestedSelection = GetProperty("SelectedPanelIndex").IntegerValue;
        var selectedInitially = requestedSelection is >= 0 && requestedSelection < pageCount
            ? requestedSelection : 0;
        SetProperty("SelectedPanelIndex", WebPropertyValue.Integer(selectedInitially));
        PagesInitialised = true;
    }

    /// <summary>Children in the given local slot. In a TabPanel the index is mapped through the tab order to the tab's original slot.</summary>
    public IReadOnlyList<VM.TelsarenInstance> SlotChildren(int index)
    {
        // For an initialised tab panel a position maps to the tab's creation Index; e.g. after
        // moving tab 0 to position 2, SlotChildren(2) returns slot 0's children. Any slot outside
        // the list gives an empty list.
        int slot = IsTabPanel && TabsInitialised && index >= 0 && index < _tabs.Count ? _tabs[index].Index : index;
        return slot >= 0 && slot < _slotChildren.Count ? _slotChildren[slot] : Array.Empty<VM.TelsarenInstance>();
    }
    public IReadOnlyList<string> ChoiceRows => GetProperty("Rows").StringListValue;
    /// <summary>
    /// Non-popup controls always report an empty list.
    /// </summary>
    public IReadOnlyList<bool> ChoiceRowEnabled => IsPopupMenu ? _choiceRowEnabled : [];
    /// <summary>
    /// A ListBox reads its index list; other controls wrap SelectedRowIndex, e.g. 3 gives [3] and
    /// -1 gives [].
    /// </summary>
    public IReadOnlyList<long> SelectedRowIndexes => IsListBox ? GetProperty("SelectedRowIndexes").IntegerListValue :
        GetProperty("SelectedRowIndex").IntegerValue is var one and >= 0 ? [one] : [];

    /// <summary>
    /// Only RadioButtonGroup or PopupMenu are accepted; the result tells whether the selected index
    /// changed, not whether the rows did.
    /// </summary>
    public bool UpdateChoiceState(IReadOnlyList<string> rows, long selectedRowIndex, IReadOnlyList<bool>? rowEnabled = null)
    {
        if (!IsChoiceControl) throw new InvalidOperationException($"Web control '{Type}' is not a choice control.");
        var rowsValue = WebPropertyValue.StringList(rows);
        // An out-of-range selection becomes -1; e.g. 4 with three rows gives -1.
        var normalizedSelection = selectedRowIndex >= 0 && selectedRowIndex < rows.Count ? selectedRowIndex : -1;
        // Compared before any write, so it sees the previously stored index.
        var changed = GetProperty("SelectedRowIndex").IntegerValue != normalizedSelection;
        SetProperty("Rows", rowsValue);
        SetProperty("SelectedRowIndex", WebPropertyValue.Integer(normalizedSelection));
        SetProperty("RowCount", WebPropertyValue.Integer(rows.Count));
        // SelectedRowText mirrors the selected row's text, or an empty string with no selection.
        SetProperty("SelectedRowText", WebPropertyValue.String(normalizedSelection >= 0 ? rows[(int)normalizedSelection] : "", 65536));
        if (IsPopupMenu)
        {
            // Supplied flags replace the old ones; otherwise the old ones are kept, and both are
            // trimmed or padded to the row count, e.g. two flags with four rows give [f0, f1,
            // true, true].
            if (rowEnabled is not null)
            {
                _choiceRowEnabled.Clear(); _choiceRowEnabled.AddRange(rowEnabled);
            }
            while (_choiceRowEnabled.Count > rows.Count) _choiceRowEnabled.RemoveAt(_choiceRowEnabled.Count - 1);
            while (_choiceRowEnabled.Count < rows.Count) _choiceRowEnabled.Add(true);
            SetProperty("RowEnabled", WebPropertyValue.BooleanList(_choiceRowEnabled));
        }
        else
            _choiceRowEnabled.Clear();
        return changed;
    }

    /// <summary>
    /// Returns whether the selected index list changed, compared with the stored list before
    /// writing.
    /// </summary>
    public bool UpdateListBoxState(IReadOnlyList<string> rows, IEnumerable<long> selectedRowIndexes)
    {
        if (!IsListBox) throw new InvalidOperationException($"Web control '{Type}' is not a ListBox.");
        var rowsValue = WebPropertyValue.StringList(rows);
        // Drops out-of-range indexes and duplicates and sorts ascending; e.g. [4, 1, 1, 9] with
        // five rows gives [1, 4].
        var selected = selectedRowIndexes.Where(index => index >= 0 && index < rows.Count)
            .Distinct().Order().ToArray();
        // The mode compare is ordinal, so only exactly "Single" keeps just the lowest index.
        if (GetProperty("SelectionMode").StringValue.Equals("Single", StringComparison.Ordinal) && selected.Length > 1)
            selected = [selected[0]];
        var changed = !GetProperty("SelectedRowIndexes").IntegerListValue.SequenceEqual(selected);
        // The primary selection is the lowest selected index, or -1 when none is selected.
        var primarySelection = selected.Length == 0 ? -1 : selected[0];
        SetProperty("Rows", rowsValue);
        SetProperty("SelectedRowIndex", WebPropertyValue.Integer(primarySelection));
        SetProperty("SelectedRowIndexes", WebPropertyValue.IntegerList(selected));
        SetProperty("SelectedRowCount", WebPropertyValue.Integer(selected.Length));
        SetProperty("RowCount", WebPropertyValue.Integer(rows.Count));
        SetProperty("SelectedRowText", WebPropertyValue.String(primarySelection >= 0 ? rows[(int)primarySelection] : "", 65536));
        return changed;
    }

    public void InsertListBoxRowTag(int index)
    {
        // Rows are read from the stored Rows property, so it must already hold the new row when
        // this runs.
        if (!IsListBox) throw new InvalidOperationException($"Web control '{Type}' is not a ListBox.");
        // Pad first so the insert position exists even when earlier rows have no tag slot yet.
        EnsureListBoxRowTagCount(ChoiceRows.Count - 1);
        _listBoxRowTags.Insert(index, VmValue.NothingValue);
    }

    /// <summary>
    /// An out-of-range index is ignored; the tag is released only after it has left the list.
    /// </summary>
    public void RemoveListBoxRowTag(VM.VM vm, int index)
    {
        if (index < 0 || index >= _listBoxRowTags.Count) return;
        var old = _listBoxRowTags[index];
        _listBoxRowTags.RemoveAt(index);
        vm.ReleaseValueFromNativeStorage(old);
    }

    public void ClearListBoxRowTags(VM.VM vm)
    {
        foreach (var tag in _listBoxRowTags)
            vm.ReleaseValueFromNativeStorage(tag);
        _listBoxRowTags.Clear();
    }

    /// <summary>
    /// Rows beyond the tag list, or negative indexes, read as Nothing.
    /// </summary>
    public VmValue GetListBoxRowTag(long index) =>
        index < 0 || index >= _listBoxRowTags.Count ? VmValue.NothingValue : _listBoxRowTags[(int)index];

    public void SetListBoxRowTag(VM.VM vm, long index, VmValue tag)
    {
        // Bounded by the current Rows count, so a tag can only be set on an existing row.
        if (index < 0 || index >= ChoiceRows.Count) return;
        // Pads with Nothing so the row's slot exists before it is read.
        EnsureListBoxRowTagCount(ChoiceRows.Count);
        var row = (int)index;
        var old = _listBoxRowTags[row];
        if (old.Equals(tag)) return;
        // The new tag is retained before the old one is released, and an equal tag returns above
        // without either call.
        vm.RetainValueForNativeStorage(tag);
        vm.ReleaseValueFromNativeStorage(old);
        _listBoxRowTags[row] = tag;
    }

    private void EnsureListBoxRowTagCount(int count)
    {
        while (_listBoxRowTags.Count < count) _listBoxRowTags.Add(VmValue.NothingValue);
    }

    /// <summary>
    /// Builds the name/value pairs for rendering: writable, non-object properties, with
    /// theme-coloured ones included only once explicitly assigned; control references become
    /// control ids, and everything else reads through GetProperty.
    /// </summary>
    public IReadOnlyList<WebRenderProperty> SnapshotRenderProperties(
        Func<VM.TelsarenInstance, Guid?> resolveControlId)
    {
        // Object-valued properties (Tag, pictures…) have no browser form and stay on the server.
        return WebControlDescriptors.Properties(Type).Where(property => !property.IsReadonly)
            .Where(property => property.ValueKind != WebControlValueKind.Object)
            .Where(property => !property.UsesThemeColourWhenUnset ||
                _explicitProperties.Contains(property.Name))
            .Select(property => new WebRenderProperty(property.Name, property.ValueKind == WebControlValueKind.ControlReference
                ? ResolveReference(property.Name, resolveControlId) : GetProperty(property.Name))).ToArray();
    }

    private WebPropertyValue ResolveReference(string propertyName, Func<VM.TelsarenInstance, Guid?> resolveControlId)
    {
        // A target that is unset or no longer resolves to a control id reads as unset.
        var target = GetControlReference(propertyName);
        var id = target is null ? null : resolveControlId(target);
        // Guid.Empty is treated like an unresolved target and becomes an unset reference.
        return id is Guid resolved && resolved != Guid.Empty ? WebPropertyValue.ControlReference(resolved) :
            WebPropertyValue.NoControlReference();
    }
}
