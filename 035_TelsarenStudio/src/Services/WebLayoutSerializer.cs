/*
 * Converts web page and container layouts between XML text and the WebPageLayoutDocument model, in
 * both directions. ReadControl and ReadSlots recurse through nested slots and share one
 * ReadContext, so IDs, names and the control count are checked across the whole page. Load errors
 * become WebLayoutFormatException messages built by Fail. Serialize runs ValidateForSerialization
 * first, then picks the lowest version with SerializedVersion and writes the XML by hand. Most
 * attributes are written only when they differ from their defaults. The rename helpers and
 * Normalise all go through Deserialize and then Serialize.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Services;
public static partial class WebLayoutSerializer
{
    /// <summary>
    /// Element names are matched with OrdinalIgnoreCase when read, but always written with exactly
    /// this spelling, so a load and save makes their case canonical.
    /// </summary>
    private const string ControlsElement="Controls";
    private const string ControlElement="Control";
    private const string PlacementElement="Placement";
    private const string SlotsElement="Slots";
    private const string SlotElement="Slot";
    private const string TimersElement="Timers";
    private const string AudioPlayersElement="AudioPlayers";
    private const string TimerElement="Timer";
    private const string ListBoxRowsElement="ListBoxRows";
    private const string ListBoxRowElement="Row";
    /// <summary>
    /// Must equal the version attribute exactly (ordinal) when a ListBoxRows element is read, and
    /// is written on every ListBoxRows element.
    /// </summary>
    private const string ListBoxRowsVersion="1";
    private const string ComboBoxItemsElement="ComboBoxItems";
    private const string ComboBoxItemElement="Item";
    private const string ComboBoxItemsVersion="1";
    /// <summary>
    /// Root controls are at depth 1, and each slot adds one level. A control inside four nested
    /// slot levels sits at depth 5 and is rejected both on load and on save.
    /// </summary>
    private const int MaximumControlDepth=4;
    /// <summary>
    /// Counts controls at every nesting level of one page. Timers and audio players are not
    /// counted, either on load or in ValidateSurface.
    /// </summary>
    private const int MaximumControlsPerPage=512;
    /// <summary>
    /// Also caps the number of AudioPlayer components on a page in ValidateForSerialization.
    /// </summary>
    private const int MaximumSlotsPerControl=16;
    /// <summary>
    /// The ten root attribute names; Serialize writes each of them only when its value needs to be
    /// stored.
    /// </summary>
    private static readonly string[] RootAttributes=["version","title","navigationBar","currentNavigationItem","navigationPlacement","navigationSidebarWidth","pageWidth","extraWideEnabled","extraWideThreshold","extraWideCustomised"];
    private static readonly string[] IdentityAttributes=["id","type","name"];
    private static readonly string[] DesignerAttributes=["locked","mouseDragLocked"];
    /// <summary>
    /// A version-1 control may carry only these attributes. Placements are child elements, so they
    /// are not listed here.
    /// </summary>
    private static readonly string[] LegacyControlAttributes=["id","type","name","text","placeholderText","readOnly","enabled","visible"];
    /// <summary>
    /// heightMode is further limited to layout versions 8 through 10 in ReadPlacements.
    /// </summary>
    private static readonly string[] PlacementAttributes=["breakpoint","row","column","columnSpan","rowSpan","heightMode"];
    private static readonly string[] FixedSlotAttributes=["id","name"];
    /// <summary>
    /// Slots of owners whose descriptor has SlotsHaveCaptions additionally accept, and require, a
    /// caption.
    /// </summary>
    private static readonly string[] CaptionedSlotAttributes=["id","name","caption"];
    private static readonly string[] TimerAttributes=["id","name","interval","startsAutomatically"];
    private static readonly string[] ListBoxRowsAttributes=["version"];
    private static readonly string[] ComboBoxItemsAttributes=["version"];
    /// <summary>
    /// The only control types that version-1 layouts accept; the unknown-type error message also
    /// lists this set for those layouts.
    /// </summary>
    private static readonly HashSet<string> LegacyTypes=new(){"Button","Label","TextField"};
    /// <summary>
    /// Renames every control whose InstanceClass matches oldName, ignoring case, by parsing and
    /// reserializing. If nothing matches, it returns false and updatedXml is left as the input. Any
    /// exception from Deserialize is not caught here. newName is not checked here;
    /// ValidateInstanceClass inside Serialize throws ArgumentException when it is not a valid
    /// dotted identifier.
    /// </summary>
    public static bool TryRenameInstanceClass(string xml, string oldName, string newName, out string updatedXml)
    {
        // ControlsPreOrder covers controls nested in slots as well as root controls, so instance
        // references at any depth are renamed.
        WebPageLayoutDocument document=Deserialize(xml,null); WebControlModel[] matches=document.ControlsPreOrder().Where(control=>string.Equals(control.InstanceClass,oldName,StringComparison.OrdinalIgnoreCase)).ToArray(); updatedXml=xml;
        if(matches.Length==0) return false; foreach(var control in matches) control.InstanceClass=newName; updatedXml=Serialize(document); return true;
    }
    private static WebControlModel ReadControl(XElement element,int depth,ReadContext context)
    {
        // Depth is checked before anything else is read, so a too-deep control fails even when its
        // own content is valid.
        if(depth>MaximumControlDepth)throw new WebLayoutFormatException(Fail($"control nesting exceeds the maximum depth of {MaximumControlDepth}",context.PageName));
        // The pre-increment counts this control before it is validated; because the counter lives
        // in the shared context, the 513th Control element anywhere in the page throws.
        if(++context.ControlCount>MaximumControlsPerPage)throw new WebLayoutFormatException(Fail($"layout contains more than {MaximumControlsPerPage} controls",context.PageName));
        // The ID must parse as a non-empty GUID. ControlIds is shared with ReadTimer, so a timer
        // and a control cannot share an ID either.
        string? idText=element.Attribute("id")?.Value;if(string.IsNullOrWhiteSpace(idText)||!Guid.TryParse(idText,out Guid id)||id==Guid.Empty)throw new WebLayoutFormatException(Fail("<Control> requires a non-empty GUID 'id' attribute",context.PageName)); if(!context.ControlIds.Add(id))throw new WebLayoutFormatException(Fail($"duplicate control ID '{id:D}'",context.PageName));
        // CanonicalType returns null for unrecognised text, and the stored Type is the canonical
        // spelling rather than rawType.
        string? rawType=element.Attribute("type")?.Value;string? type=WebControlContracts.CanonicalType(rawType);if(type is null)throw new WebLayoutFormatException(Fail($"unknown control type '{rawType}'; supported types are {string.Join(", ",context.IsLegacy?LegacyTypes:(IEnumerable<string>)WebControlContracts.SupportedTypes)}",context.PageName));
        if(context.IsLegacy&&!LegacyTypes.Contains(type))throw new WebLayoutFormatException(Fail($"control type '{type}' is not supported by layout version 1",context.PageName));
        // Builds the allowed attribute list. Version 1 uses the fixed legacy list. Otherwise it
        // adds identity and designer flags, instanceClass only for versions 6 to 10,
        // selectedItemId only on NavigationBar for versions 3 to 10, and the layout name of every
        // property. For ContainerControl only Enabled, Visible, Tag and AccessibleName are
        // allowed. For example, a version-5 layout whose Control carries instanceClass fails as an
        // unsupported attribute.
        WebControlDescriptor descriptor=WebControlContracts.Descriptor(type);string[] attributes=context.IsLegacy?LegacyControlAttributes:IdentityAttributes.Concat(DesignerAttributes).Concat(context.SourceVersion is "6" or "7" or "8" or "9" or "10"?["instanceClass"]:[]).Concat(type=="NavigationBar"&&context.SourceVersion is "10" or "3" or "4" or "5" or "6" or "7" or "8" or "9"?["selectedItemId"]:[]).Concat(WebControlDescriptors.Properties(type,true,false).Where(property=>type!="ContainerControl"||property.Name is "Enabled" or "Visible" or "Tag" or "AccessibleName").Select(property=>property.LayoutName)).ToArray();
        RejectUnknownAttributes(element,attributes,context.PageName);
        // In version 1 the fixed list is a superset across the three types. So every attribute
        // other than id, type and name must also be a real layout property of this particular
        // type.
        if(context.IsLegacy)foreach(XAttribute attribute in element.Attributes().Where(attribute=>!IdentityAttributes.Contains(attribute.Name.LocalName,StringComparer.Ordinal))) if(WebControlDescriptors.LayoutProperty(type,attribute.Name.LocalName)is null)throw new WebLayoutFormatException(Fail($"'{attribute.Name.LocalName}' is not supported on {type} controls",context.PageName));
        // Names are case-insensitive and unique against both controls and timers through the
        // shared ControlNames set.
        string name=element.Attribute("name")?.Value??""; if(string.IsNullOrWhiteSpace(name))throw new WebLayoutFormatException(Fail("<Control> requires a non-empty 'name' attribute",context.PageName));if(!TelsarenIdentifierNameRules.IsValid(name))throw new WebLayoutFormatException(Fail($"control name '{name}' is not a valid Telsaren identifier",context.PageName));if(!context.ControlNames.Add(name))throw new WebLayoutFormatException(Fail($"duplicate control name '{name}' (names are case-insensitive)",context.PageName));
        // The explicit string cast yields null when instanceClass is absent, which
        // ValidateInstanceClass treats as no project class.
        var control=new WebControlModel{Id=id,Type=type,Name=name,InstanceClass=(string?)element.Attribute("instanceClass")};
        // Slots have not been read yet, so for ContainerControl this call only enforces that
        // instanceClass is present. The no-slot rule is enforced again once slots are read.
        try{ValidateInstanceClass(control);}catch(ArgumentException exception){throw new WebLayoutFormatException(Fail(exception.Message,context.PageName));}
        // Missing designer flags read as false; version-1 layouts never set them.
        if(!context.IsLegacy){control.IsLocked=ReadDesignerBoolean(element,"locked",context.PageName);control.IsMouseDragLocked=ReadDesignerBoolean(element,"mouseDragLocked",context.PageName);}
        // Defaults are set before any attribute is applied, so a property whose attribute is
        // absent keeps whatever InitialiseDefaults gave it.
        control.InitialiseDefaults();
        foreach(var property in WebControlDescriptors.Properties(type,true,false))
        {
            XAttribute? attribute=element.Attribute(property.LayoutName); if(attribute is null)continue;
            // SetProperty may still reject a value that parsed correctly; its ArgumentException is
            // rewrapped with the layout name and control name for the message.
            try{control.SetProperty(property.Name,ReadPropertyValue(attribute.Value,property,context.PageName));}catch(ArgumentException exception){throw new WebLayoutFormatException(Fail($"invalid {property.LayoutName} on control '{name}': {exception.Message}",context.PageName));}
        }
        // A ListBox may store its rows as child Row elements rather than as the JSON rows
        // attribute, but not in both forms at once.
        XElement[] rowsElements=element.Elements().Where(child=>child.Name.LocalName.Equals(ListBoxRowsElement,StringComparison.OrdinalIgnoreCase)).ToArray();
        if(rowsElements.Length>1)throw new WebLayoutFormatException(Fail("only one <ListBoxRows> element is allowed",context.PageName));
        if(rowsElements.Length==1)
        {
            if(!type.Equals("ListBox",StringComparison.OrdinalIgnoreCase))throw new WebLayoutFormatException(Fail("<ListBoxRows> is supported only on ListBox controls",context.PageName));
            if(element.Attribute("rows")is not null)throw new WebLayoutFormatException(Fail($"control '{name}' cannot contain both 'rows' and <{ListBoxRowsElement}>",context.PageName));
            // The collection element replaces any default rows set by InitialiseDefaults.
            control.SetProperty("Rows",ReadLargeStringCollection(rowsElements[0],ListBoxRowsElement,ListBoxRowElement,ListBoxRowsVersion,ListBoxRowsAttributes,"ListBox row",name,context.PageName));
        }
        // Same rules as ListBoxRows, for ComboBox items.
        XElement[] itemsElements=element.Elements().Where(child=>child.Name.LocalName.Equals(ComboBoxItemsElement,StringComparison.OrdinalIgnoreCase)).ToArray();
        if(itemsElements.Length>1)throw new WebLayoutFormatException(Fail($"only one <{ComboBoxItemsElement}> element is allowed",context.PageName));
        if(itemsElements.Length==1)
        {
            if(!type.Equals("ComboBox",StringComparison.OrdinalIgnoreCase))throw new WebLayoutFormatException(Fail($"<{ComboBoxItemsElement}> is supported only on ComboBox controls",context.PageName));
            if(element.Attribute("items")is not null)throw new WebLayoutFormatException(Fail($"control '{name}' cannot contain both 'items' and <{ComboBoxItemsElement}>",context.PageName));
            control.SetProperty("Items",ReadLargeStringCollection(itemsElements[0],ComboBoxItemsElement,ComboBoxItemElement,ComboBoxItemsVersion,ComboBoxItemsAttributes,"ComboBox item",name,context.PageName));
        }
        // ReadNavigation returns at once for other types. An Items child on a non-NavigationBar is
        // still rejected by the element check below.
        ReadNavigation(element,control,depth,context);
        // These checks run only after every property is applied, because they compare properties
        // against each other, such as Value against Minimum and Maximum. ValidateNumericControl
        // may also rewrite Value.
        ValidateNumericControl(control,context.PageName); ValidateChoiceControl(control,context.PageName); ValidateC8Control(control,context.PageName);
        // ReadPlacements also requires a placement for every breakpoint, so a control with no
        // Placement children fails there.
        ReadPlacements(element.Elements().Where(child=>child.Name.LocalName.Equals(PlacementElement,StringComparison.OrdinalIgnoreCase)).ToArray(),control,context.PageName,context.SourceVersion);
        XElement[] slotsElements=element.Elements().Where(child=>child.Name.LocalName.Equals(SlotsElement,StringComparison.OrdinalIgnoreCase)).ToArray();if(slotsElements.Length>1)throw new WebLayoutFormatException(Fail("only one <Slots> element is allowed",context.PageName));
        // Any other child element is rejected. The NavigationBar Items exception compares the name
        // case-sensitively, unlike the other names checked here.
        foreach(XElement child in element.Elements())if(!child.Name.LocalName.Equals(PlacementElement,StringComparison.OrdinalIgnoreCase)&&!child.Name.LocalName.Equals(SlotsElement,StringComparison.OrdinalIgnoreCase)&&!child.Name.LocalName.Equals(ListBoxRowsElement,StringComparison.OrdinalIgnoreCase)&&!child.Name.LocalName.Equals(ComboBoxItemsElement,StringComparison.OrdinalIgnoreCase)&&!(type=="NavigationBar"&&child.Name.LocalName=="Items"))throw new WebLayoutFormatException(Fail($"unexpected element <{child.Name.LocalName}> inside <{ControlElement}>",context.PageName));
        // An empty Slots element is still a slot section and is therefore rejected in version-1
        // layouts.
        if(slotsElements.Length==1){if(context.IsLegacy)throw new WebLayoutFormatException(Fail("version-1 layouts cannot contain slots",context.PageName));ReadSlots(slotsElements[0],descriptor,control,depth,context);}
        // ContainerControl is exempt from the minimum. A MaximumSlotCount of 0 means the
        // descriptor sets no upper limit, although ReadSlots still caps slots at 16.
        if((control.Type!="ContainerControl"&&control.Slots.Count<descriptor.MinimumSlotCount)||(descriptor.MaximumSlotCount>0&&control.Slots.Count>descriptor.MaximumSlotCount))throw new WebLayoutFormatException(Fail($"control '{control.Name}' requires {descriptor.MinimumSlotCount} through {descriptor.MaximumSlotCount} child slots",context.PageName));
        // This repeats the container rule from ValidateInstanceClass now that slots have actually
        // been read.
        if(control.Type=="ContainerControl"&&control.Slots.Count!=0)throw new WebLayoutFormatException(Fail("Container '"+control.Name+"' cannot author interior slots",context.PageName));
        // Runs last because the TabPanel and PagePanel index checks need the final slot count.
        ValidateTabPanel(control,context.PageName);
        return control;
    }
    private static WebComponentModel ReadTimer(XElement element,ReadContext context)
    {
        // Timers share the page's ID set with controls and accept no child elements.
        string? idText=element.Attribute("id")?.Value;if(string.IsNullOrWhiteSpace(idText)||!Guid.TryParse(idText,out Guid id)||id==Guid.Empty)throw new WebLayoutFormatException(Fail("<Timer> requires a non-empty GUID 'id' attribute",context.PageName));if(!context.ControlIds.Add(id))throw new WebLayoutFormatException(Fail($"duplicate control ID '{id:D}'",context.PageName));RejectUnknownAttributes(element,TimerAttributes,context.PageName);if(element.Elements().Any())throw new WebLayoutFormatException(Fail("<Timer> cannot contain child elements",context.PageName));
        string name=element.Attribute("name")?.Value??"";if(string.IsNullOrWhiteSpace(name))throw new WebLayoutFormatException(Fail("<Timer> requires a non-empty 'name' attribute",context.PageName));if(!TelsarenIdentifierNameRules.IsValid(name))throw new WebLayoutFormatException(Fail($"timer name '{name}' is not a valid Telsaren identifier",context.PageName));if(!context.ControlNames.Add(name))throw new WebLayoutFormatException(Fail($"duplicate control name '{name}' (names are case-insensitive)",context.PageName));
        var timer=new WebComponentModel{Id=id,Name=name};
        // The interval is parsed as a long so that values above int.MaxValue are reported as out
        // of range rather than as unparsable. When the attribute is absent, the model's own
        // interval stays, and AppendTimer omits it again when it equals 1000.
        string? intervalText=element.Attribute("interval")?.Value;if(intervalText is not null){if(!long.TryParse(intervalText,NumberStyles.Integer,CultureInfo.InvariantCulture,out long interval)||interval<1||interval>int.MaxValue)throw new WebLayoutFormatException(Fail($"invalid interval '{intervalText}' on Timer '{name}'; expected 1 through 2147483647 milliseconds",context.PageName));timer.IntervalMilliseconds=interval;}
        // bool.TryParse accepts "true" and "false" in any letter case, with surrounding
        // whitespace.
        string? startsText=element.Attribute("startsAutomatically")?.Value;if(startsText is not null){if(!bool.TryParse(startsText,out bool starts))throw new WebLayoutFormatException(Fail($"invalid startsAutomatically '{startsText}' on Timer '{name}'",context.PageName));timer.StartsAutomatically=starts;}
        return timer;
    }
    /// <summary>
    /// Reads a versioned list element such as ListBoxRows into a string-list property value. The
    /// version must match exactly, and each child must be a bare item element with no attributes
    /// and no child elements. The list is created with its large-collection flag set, and
    /// ArgumentException from StringList is reported as invalid stored items.
    /// </summary>
    private static WebLayoutPropertyValue ReadLargeStringCollection(XElement collectionElement,string collectionElementName,string itemElementName,string expectedVersion,IReadOnlyCollection<string> allowedAttributes,string description,string controlName,string pageName)
    {
        RejectUnknownAttributes(collectionElement,allowedAttributes,pageName);string version=collectionElement.Attribute("version")?.Value??"";if(!version.Equals(expectedVersion,StringComparison.Ordinal))throw new WebLayoutFormatException(Fail($"unsupported {description} representation version '{version}' on control '{controlName}'",pageName));
        // item.Value is the element's text, so an empty Row element yields an empty string. Item
        // order is kept as in the document.
        var values=new List<string>();foreach(XElement item in collectionElement.Elements()){RequireElementName(item,itemElementName,pageName);RejectUnknownAttributes(item,[],pageName);if(item.Elements().Any())throw new WebLayoutFormatException(Fail($"<{itemElementName}> on control '{controlName}' cannot contain child elements",pageName));values.Add(item.Value);}
        try{return WebLayoutPropertyValue.FromRuntime(WebPropertyValue.StringList(values,true));}catch(ArgumentException exception){throw new WebLayoutFormatException(Fail($"invalid stored {description}s on control '{controlName}': {exception.Message}",pageName));}
    }
    private static void ReadSlots(XElement slotsElement,WebControlDescriptor ownerDescriptor,WebControlModel owner,int ownerDepth,ReadContext context)
    {
        // The Slots element takes no attributes. More than 16 slot elements are rejected before
        // any slot is read.
        RejectUnknownAttributes(slotsElement,[],context.PageName);XElement[] slotElements=slotsElement.Elements().ToArray();if(slotElements.Length>MaximumSlotsPerControl)throw new WebLayoutFormatException(Fail($"control '{owner.Name}' contains more than {MaximumSlotsPerControl} slots",context.PageName));
        // Types whose descriptor has SlotKind None may still have an empty Slots element, but not
        // any Slot in it.
        if(ownerDescriptor.SlotKind==WebControlSlotKind.None&&slotElements.Length>0)throw new WebLayoutFormatException(Fail("control type '"+owner.Type+"' does not support child slots",context.PageName));
        // Slot names are compared case-insensitively after canonicalisation, so two spellings of
        // the same canonical name collide.
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for(int slotIndex=0;slotIndex<slotElements.Length;slotIndex++)
        {
            // Slot IDs are kept in their own page-wide set, separate from control IDs, so a slot
            // and a control may share a GUID here.
            XElement slotElement=slotElements[slotIndex];RequireElementName(slotElement,SlotElement,context.PageName);RejectUnknownAttributes(slotElement,ownerDescriptor.SlotsHaveCaptions?CaptionedSlotAttributes:FixedSlotAttributes,context.PageName);string? idText=slotElement.Attribute("id")?.Value;if(string.IsNullOrWhiteSpace(idText)||!Guid.TryParse(idText,out Guid id)||id==Guid.Empty)throw new WebLayoutFormatException(Fail("<Slot> requires a non-empty GUID 'id' attribute",context.PageName));if(!context.SlotIds.Add(id))throw new WebLayoutFormatException(Fail($"duplicate slot ID '{id:D}'",context.PageName));
            // CanonicalSlotName receives the slot's position as well as the requested name and
            // returns null for a slot the type does not support. The canonical form is stored.
            string requestedName=slotElement.Attribute("name")?.Value??"";string? name=ownerDescriptor.CanonicalSlotName(requestedName,slotIndex);if(name is null)throw new WebLayoutFormatException(Fail($"unsupported slot '{requestedName}' on control type '{owner.Type}'",context.PageName));if(!names.Add(name))throw new WebLayoutFormatException(Fail($"duplicate slot '{name}' on control '{owner.Name}'",context.PageName));
            // A captioned slot must have the caption attribute, though it may be empty, and the
            // caption is limited to 1024 characters.
            string caption="";if(ownerDescriptor.SlotsHaveCaptions){XAttribute? captionAttribute=slotElement.Attribute("caption");if(captionAttribute is null)throw new WebLayoutFormatException(Fail($"slot '{name}' on control '{owner.Name}' requires a caption",context.PageName));caption=captionAttribute.Value;if(caption.Length>1024)throw new WebLayoutFormatException(Fail($"slot caption on control '{owner.Name}' exceeds 1024 characters",context.PageName));}
            // Each Slot must contain exactly one Controls child and no other element.
            XElement slotControlsElement=RequireSingleChild(slotElement,ControlsElement,context.PageName);RejectUnknownAttributes(slotControlsElement,[],context.PageName);var slot=new WebControlSlotModel{Id=id,Name=name,Caption=caption};
            // Child controls are read one level deeper than their owner, and the slot is added to
            // the owner only after all its controls have been read.
            foreach(XElement child in slotControlsElement.Elements()){RequireElementName(child,ControlElement,context.PageName);slot.Controls.Add(ReadControl(child,ownerDepth+1,context));}owner.Slots.Add(slot);
        }
    }
    private static bool ReadDesignerBoolean(XElement element,string attributeName,string pageName)
    {
        // A missing attribute means false; any value other than a case-insensitive true or false
        // is a format error.
        XAttribute? attribute=element.Attribute(attributeName);if(attribute is null)return false;if(bool.TryParse(attribute.Value,out bool value))return value;throw new WebLayoutFormatException(Fail($"invalid Boolean '{attributeName}' on control",pageName));
    }
    private static WebLayoutPropertyValue ReadPropertyValue(string text,WebControlPropertyDescriptor descriptor,string pageName)
    {
        // Parses one attribute according to the descriptor's value kind. Integers and doubles use
        // the invariant culture, so "1.5" parses and "1,5" fails. An empty control reference means
        // no reference. List kinds are JSON arrays, and a JSON null gives an empty list. Parse
        // failures, factory ArgumentExceptions and JsonExceptions all become one format error that
        // quotes the raw text.
        try{WebPropertyValue value=descriptor.ValueKind switch
        {
            WebControlValueKind.String=>WebPropertyValue.String(text,descriptor.MaximumStringLength),
            WebControlValueKind.Boolean=>bool.TryParse(text,out bool boolean)?WebPropertyValue.Boolean(boolean):throw new FormatException(),
            WebControlValueKind.Integer=>long.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out long integer)?WebPropertyValue.Integer(integer):throw new FormatException(),
            WebControlValueKind.Double=>double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out double number)?WebPropertyValue.Double(number):throw new FormatException(),
            WebControlValueKind.Colour=>WebPropertyValue.Colour(text),WebControlValueKind.Date=>WebPropertyValue.Date(text),WebControlValueKind.Time=>WebPropertyValue.Time(text),
            WebControlValueKind.Enum=>WebPropertyValue.Enum(text,descriptor.AllowedEnumValues),
            WebControlValueKind.ControlReference=>text.Length==0?WebPropertyValue.NoControlReference():Guid.TryParse(text,out Guid controlId)?WebPropertyValue.ControlReference(controlId):throw new FormatException(),
            WebControlValueKind.StringList=>WebPropertyValue.StringList(JsonSerializer.Deserialize<string[]>(text)??[],descriptor.AllowsLargeCollection),
            WebControlValueKind.IntegerList=>WebPropertyValue.IntegerList(JsonSerializer.Deserialize<long[]>(text)??[]),_=>throw new FormatException()};return WebLayoutPropertyValue.FromRuntime(value);}
        catch(Exception exception)when(exception is ArgumentException or FormatException or JsonException){throw new WebLayoutFormatException(Fail($"invalid value '{text}' for '{descriptor.LayoutName}' ({descriptor.ValueKind})",pageName));}
    }
    private static void ReadPlacements(IReadOnlyList<XElement> elements,WebControlModel control,string pageName,string sourceVersion)
    {
        // Tracks which breakpoints this control already has, so each breakpoint appears at most
        // once.
        var seen=new HashSet<WebBreakpoint>();
        foreach(XElement element in elements)
        {
            RejectUnknownAttributes(element,PlacementAttributes,pageName);string breakpointText=element.Attribute("breakpoint")?.Value??"";
            if(!WebBreakpointInfo.TryParse(breakpointText,out WebBreakpoint breakpoint))throw new WebLayoutFormatException(Fail($"invalid breakpoint '{breakpointText}'; expected Compact, Medium, Wide or optional ExtraWide",pageName));
            // Only a source version of exactly "10" admits an ExtraWide placement.
            if(breakpoint==WebBreakpoint.ExtraWide&&sourceVersion!="10")throw new WebLayoutFormatException(Fail("ExtraWide requires WebPage capability 10 or WebContainer capability 4",pageName));
            if(!seen.Add(breakpoint))throw new WebLayoutFormatException(Fail($"duplicate {breakpoint} placement on control '{control.Name}'",pageName));
            // row, column and columnSpan are mandatory; rowSpan defaults to 1 when the attribute
            // is absent.
            int row=ReadNonNegativeInteger(element,"row",pageName,control.Name),column=ReadNonNegativeInteger(element,"column",pageName,control.Name);int columnSpan=ReadPositiveInteger(element,"columnSpan",null,pageName,control.Name),rowSpan=ReadPositiveInteger(element,"rowSpan",1,pageName,control.Name);
            // The long cast catches overflow. For example, row 2147483647 with rowSpan 1 gives
            // 2147483648, which is above int.MaxValue.
            if((long)row+rowSpan>int.MaxValue)throw new WebLayoutFormatException(Fail("Placement row range overflows the supported grid",pageName));
            int capacity=WebBreakpointInfo.ColumnCount(breakpoint);if(columnSpan>capacity)throw new WebLayoutFormatException(Fail($"columnSpan {columnSpan} exceeds the {capacity} columns available at {breakpoint} on control '{control.Name}'",pageName));
            // The whole span must fit the breakpoint's column count. With a capacity of 4, column
            // 2 and columnSpan 3 reach 5 and fail.
            if((long)column+columnSpan>capacity)throw new WebLayoutFormatException(Fail($"column {column} plus columnSpan {columnSpan} exceeds the {capacity} columns available at {breakpoint} on control '{control.Name}'",pageName));
            // heightMode is allowed only in versions 8 to 10. It must also name a defined member
            // with its exact spelling, so "0" parses to a defined value but fails the ToString
            // comparison.
            WebHeightMode heightMode=WebHeightMode.Fixed;XAttribute? heightAttribute=element.Attribute("heightMode");if(heightAttribute is not null&&(sourceVersion is not "8" and not "9" and not "10"||!Enum.TryParse(heightAttribute.Value,out heightMode)||!Enum.IsDefined(heightMode)||heightAttribute.Value!=heightMode.ToString()))throw new WebLayoutFormatException(Fail("heightMode requires layout capability 8 (WebContainer 3) and must be Fixed or FillRemaining",pageName));
            control.SetPlacement(new WebControlPlacement(breakpoint,row,column,columnSpan,rowSpan,heightMode));
        }
        // After all elements are read, every breakpoint in WebBreakpointInfo.All must have been
        // seen.
        foreach(WebBreakpoint breakpoint in WebBreakpointInfo.All)if(!seen.Contains(breakpoint))throw new WebLayoutFormatException(Fail($"control '{control.Name}' is missing its {breakpoint} placement (all three breakpoints are required)",pageName));
    }
    private static int ReadNonNegativeInteger(XElement element,string attributeName,string pageName,string controlName)
    {
        // The attribute is mandatory. Blank, non-integer or negative text fails, and the message
        // shows an empty value when the attribute is missing.
        string? text=element.Attribute(attributeName)?.Value;if(string.IsNullOrWhiteSpace(text)||!int.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out int value)||value<0)throw new WebLayoutFormatException(Fail($"invalid {attributeName} '{text??""}' on control '{controlName}'; expected a non-negative integer",pageName));return value;
    }
    private static int ReadPositiveInteger(XElement element,string attributeName,int? defaultValue,string pageName,string controlName)
    {
        // The default applies only when the attribute is absent. An attribute that is present but
        // empty is still rejected, and a missing attribute with no default fails.
        string? text=element.Attribute(attributeName)?.Value;if(text is null&&defaultValue is not null)return defaultValue.Value;if(string.IsNullOrWhiteSpace(text)||!int.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out int value)||value<1)throw new WebLayoutFormatException(Fail($"invalid {attributeName} '{text??""}' on control '{controlName}'; expected a positive integer",pageName));return value;
    }
    /// <summary>
    /// Chooses the lowest layout version that can express every feature the document uses, checking
    /// the newest feature first. Pages range from "2" to "10" and containers from "2" to "4". For
    /// example, a page with a NavigationBar control but no assignment and no later features gets
    /// "3".
    /// </summary>
    private static string SerializedVersion(WebPageLayoutDocument document)
    {
        // ExtraWide settings that differ from the defaults (off, not customised, threshold 1440)
        // need version 10 for a page or 4 for a container.
        if(document.ExtraWideEnabled||document.ExtraWideCustomised||document.ExtraWideThreshold!=1440)return document.IsContainer?"4":"10";
        // Containers never reach this branch with a non-default width, because
        // ValidateForSerialization requires FullWidth for them.
        if(document.PageWidth!=WebPageWidth.FullWidth)return "9";
        if(document.ControlsPreOrder().Any(c=>c.Placements.Any(p=>p.HeightMode!=WebHeightMode.Fixed)))return document.IsContainer?"3":"8";
        // Any container without ExtraWide or FillRemaining features stops here, so the navigation
        // and instance-class checks below apply only to pages.
        if(document.IsContainer)return "2";
        // Navigation placement and sidebar width count as non-default when they are not Top and
        // 240.
        if(document.NavigationPlacement!=WebNavigationPlacement.Top||document.NavigationSidebarWidth!=240)return "7";
        if(document.ControlsPreOrder().Any(c=>c.InstanceClass is not null))return "6";
        // Navigation actions and WebPage destinations need version 5.
        if(document.ControlsPreOrder().SelectMany(c=>c.NavigationItemsPreOrder()).Any(i=>i.IsAction||i.TargetWebPageSourceId.Length>0))return "5";
        if(document.NavigationBarSourceId.Length>0)return "4";
        return document.ControlsPreOrder().Any(c=>c.Type=="NavigationBar")?"3":"2";
    }
    public static string Serialize(WebPageLayoutDocument document)
    {
        // Validation runs before anything is written, so an invalid model throws instead of
        // producing partial XML.
        ArgumentNullException.ThrowIfNull(document);ValidateForSerialization(document);var builder=new StringBuilder();
        // RootElementName distinguishes page and container roots. The version is computed from the
        // same document, so attributes written below always fit it.
        builder.Append('<').Append(document.RootElementName).Append(" version=\"").Append(SerializedVersion(document)).Append('"');
        // Only pages carry a title; ValidateForSerialization requires containers to have an empty
        // one.
        if(!document.IsContainer)
        builder.Append(" title=\"").Append(EscapeXmlAttribute(document.Title)).Append('"');
        // ValidateNavigationAssignment has just checked that a non-empty NavigationBarSourceId
        // parses as a GUID. This is why it is appended without escaping.
        ValidateNavigationAssignment(document);if(document.NavigationBarSourceId.Length>0)builder.Append(" navigationBar=\"").Append(document.NavigationBarSourceId).Append('"');
        // The "D" format gives the hyphenated GUID with no braces.
        if(document.CurrentNavigationItemId is{} current)builder.Append(" currentNavigationItem=\"").Append(current.ToString("D")).Append('"');
        if(document.NavigationPlacement!=WebNavigationPlacement.Top)builder.Append(" navigationPlacement=\"").Append(document.NavigationPlacement).Append('"');
        if(document.NavigationSidebarWidth!=240)builder.Append(" navigationSidebarWidth=\"").Append(document.NavigationSidebarWidth.ToString(CultureInfo.InvariantCulture)).Append('"');
        if(document.PageWidth!=WebPageWidth.FullWidth)builder.Append(" pageWidth=\"").Append(document.PageWidth).Append('"');
        if(document.ExtraWideEnabled)builder.Append(" extraWideEnabled=\"true\"");
        if(document.ExtraWideCustomised)builder.Append(" extraWideCustomised=\"true\"");
        if(document.ExtraWideThreshold!=1440)builder.Append(" extraWideThreshold=\"").Append(document.ExtraWideThreshold.ToString(CultureInfo.InvariantCulture)).Append('"');
        // The Controls section is always written, even for an empty layout.
        builder.Append(">\n  <").Append(ControlsElement).Append('>');
        foreach(var control in document.Controls){builder.Append('\n');AppendControl(builder,control,4);}
        builder.Append("\n  </").Append(ControlsElement).Append('>');
        // Every component that is not an audio player is written as a Timer. The section appears
        // only when at least one such component exists.
        if(document.Components.Any(component=>!component.IsAudioPlayer))
        {
        builder.Append("\n  <").Append(TimersElement).Append('>');
        foreach(var timer in document.Components.Where(component=>!component.IsAudioPlayer)){builder.Append('\n');AppendTimer(builder,timer,4);}
        builder.Append("\n  </").Append(TimersElement).Append('>');
        }
        if(document.Components.Any(component=>component.IsAudioPlayer))
        {
            builder.Append("\n  <AudioPlayers>");
            foreach(WebComponentModel audioPlayer in document.Components.Where(component=>component.IsAudioPlayer))
            {
                builder.Append("\n    <AudioPlayer id=\"").Append(audioPlayer.Id.ToString("D")).Append("\" name=\"").Append(EscapeXmlAttribute(audioPlayer.Name)).Append('"');
                // Volume 1.0 is the omitted default. "R" keeps the exact double so it round-trips.
                if(audioPlayer.Volume!=1.0)builder.Append(" volume=\"").Append(audioPlayer.Volume.ToString("R",CultureInfo.InvariantCulture)).Append('"');
                if(audioPlayer.Loop)builder.Append(" loop=\"true\"");
                if(audioPlayer.ResourceName.Length>0)builder.Append(" resourceName=\"").Append(EscapeXmlAttribute(audioPlayer.ResourceName)).Append('"');
                builder.Append(" />");
            }
            builder.Append("\n  </AudioPlayers>");
        }
        // The output uses two-space indentation and "\n" line breaks, with no trailing newline.
        builder.Append("\n</").Append(document.RootElementName).Append('>');
        return builder.ToString();
    }
    private static void AppendTimer(StringBuilder builder,WebComponentModel timer,int indent)
    {
        // Timer attributes follow the same non-default rule: interval 1000 and startsAutomatically
        // false are omitted.
        AppendIndent(builder,indent);builder.Append('<').Append(TimerElement).Append(" id=\"").Append(timer.Id.ToString("D")).Append("\" name=\"").Append(EscapeXmlAttribute(timer.Name)).Append('"');
        if(timer.IntervalMilliseconds!=1000)builder.Append(" interval=\"").Append(timer.IntervalMilliseconds.ToString(CultureInfo.InvariantCulture)).Append('"');
        if(timer.StartsAutomatically)builder.Append(" startsAutomatically=\"true\"");builder.Append(" />");
    }
    private static void AppendControl(StringBuilder builder,WebControlModel control,int indent)
    {
        // The type is written unescaped. ValidateForSerialization has already rejected any type
        // with no descriptor.
        AppendIndent(builder,indent);builder.Append('<').Append(ControlElement).Append(" id=\"").Append(control.Id.ToString("D")).Append("\" type=\"").Append(control.Type).Append("\" name=\"").Append(EscapeXmlAttribute(control.Name)).Append('"');
        if(control.InstanceClass is not null)builder.Append(" instanceClass=\"").Append(EscapeXmlAttribute(control.InstanceClass)).Append('"');
        if(control.SelectedNavigationItemId is{} selected)builder.Append(" selectedItemId=\"").Append(selected.ToString("D")).Append('"');
        if(control.IsLocked)builder.Append(" locked=\"true\"");
        if(control.IsMouseDragLocked)builder.Append(" mouseDragLocked=\"true\"");
        foreach(var descriptor in WebControlDescriptors.Properties(control.Type,true,false))
        {
            // ListBox rows and ComboBox items are written as child elements further down, so they
            // are skipped as attributes.
            if(control.Type.Equals("ListBox",StringComparison.OrdinalIgnoreCase)&&descriptor.Name.Equals("Rows",StringComparison.OrdinalIgnoreCase))continue;
            if(control.Type.Equals("ComboBox",StringComparison.OrdinalIgnoreCase)&&descriptor.Name.Equals("Items",StringComparison.OrdinalIgnoreCase))continue;
            // The default is computed from the control's own name, so it can differ between
            // controls of the same type.
            WebLayoutPropertyValue value=control.GetProperty(descriptor.Name);WebLayoutPropertyValue defaultValue=WebLayoutPropertyValue.FromRuntime(descriptor.DefaultValue(control.Name));
            // A String property with a non-empty default is always written, even when it equals or
            // is empty, so the saved text is stated outright rather than implied by a
            // name-dependent default.
            bool writeEmptyRequiredString=descriptor.ValueKind==WebControlValueKind.String&&defaultValue.StringValue.Length>0;
            // A theme colour property that was set explicitly is written even when it equals the
            // default, which keeps it distinct from the unset, theme-following state.
            bool writeDefaultThemeColour=descriptor.UsesThemeColourWhenUnset&&control.HasExplicitProperty(descriptor.Name);
            if(writeEmptyRequiredString||writeDefaultThemeColour||!value.ContentEquals(defaultValue))builder.Append(' ').Append(descriptor.LayoutName).Append("=\"").Append(EscapeXmlAttribute(FormatPropertyValue(value,descriptor))).Append('"');
        }
        // Breakpoint, row, column and columnSpan are always written; heightMode and rowSpan appear
        // only when they differ from Fixed and 1.
        builder.Append('>');foreach(WebControlPlacement placement in control.Placements){WebBreakpoint breakpoint=placement.Breakpoint;builder.Append('\n');AppendIndent(builder,indent+2);builder.Append('<').Append(PlacementElement).Append(" breakpoint=\"").Append(breakpoint).Append("\" row=\"").Append(placement.Row.ToString(CultureInfo.InvariantCulture)).Append("\" column=\"").Append(placement.Column.ToString(CultureInfo.InvariantCulture)).Append("\" columnSpan=\"").Append(placement.ColumnSpan.ToString(CultureInfo.InvariantCulture)).Append('"');
            if(placement.HeightMode!=WebHeightMode.Fixed)builder.Append(" heightMode=\"").Append(placement.HeightMode).Append('"');
            if(placement.RowSpan!=1)builder.Append(" rowSpan=\"").Append(placement.RowSpan.ToString(CultureInfo.InvariantCulture)).Append('"');
            builder.Append(" />");}
        // The Rows child element is written only when the list is non-empty. Each row is element
        // text escaped by EscapeXmlText, so an empty row becomes an empty Row element.
        if(control.Type.Equals("ListBox",StringComparison.OrdinalIgnoreCase)&&control.GetStringList("Rows").Count>0)
        {
            builder.Append('\n');AppendIndent(builder,indent+2);builder.Append('<').Append(ListBoxRowsElement).Append(" version=\"").Append(ListBoxRowsVersion).Append("\">");
            foreach(string rowValue in control.GetStringList("Rows")){builder.Append('\n');AppendIndent(builder,indent+4);builder.Append('<').Append(ListBoxRowElement).Append('>').Append(EscapeXmlText(rowValue)).Append("</").Append(ListBoxRowElement).Append('>');}
            builder.Append('\n');AppendIndent(builder,indent+2);builder.Append("</").Append(ListBoxRowsElement).Append('>');
        }
        // Mirrors the ListBox rows output, for ComboBox items.
        if(control.Type.Equals("ComboBox",StringComparison.OrdinalIgnoreCase)&&control.GetStringList("Items").Count>0)
        {
            builder.Append('\n');AppendIndent(builder,indent+2);builder.Append('<').Append(ComboBoxItemsElement).Append(" version=\"").Append(ComboBoxItemsVersion).Append("\">");
            foreach(string itemValue in control.GetStringList("Items")){builder.Append('\n');AppendIndent(builder,indent+4);builder.Append('<').Append(ComboBoxItemElement).Append('>').Append(EscapeXmlText(itemValue)).Append("</").Append(ComboBoxItemElement).Append('>');}
            builder.Append('\n');AppendIndent(builder,indent+2);builder.Append("</").Append(ComboBoxItemsElement).Append('>');
        }
        // Navigation items go after the placements and collections and before the slots, one level
        // deeper than the Control tag.
        AppendNavigation(builder,control,indent+2);
        if(control.Slots.Count>0)
        {
            builder.Append('\n');AppendIndent(builder,indent+2);builder.Append('<').Append(SlotsElement).Append('>');
            foreach(var slot in control.Slots)
            {
                builder.Append('\n');AppendIndent(builder,indent+4);builder.Append('<').Append(SlotElement).Append(" id=\"").Append(slot.Id.ToString("D")).Append("\" name=\"").Append(EscapeXmlAttribute(slot.Name)).Append('"');
                // The caption attribute is written only for captioned slot kinds, matching the
                // attribute sets ReadSlots accepts. Slot names were canonicalised during
                // validation.
                if(WebControlContracts.Descriptor(control.Type).SlotsHaveCaptions)builder.Append(" caption=\"").Append(EscapeXmlAttribute(slot.Caption)).Append('"');
                builder.Append(">\n");AppendIndent(builder,indent+6);builder.Append('<').Append(ControlsElement).Append('>');
                // Child controls are written recursively, eight spaces deeper than their owner:
                // Slots, Slot and Controls each add two.
                foreach(var child in slot.Controls){builder.Append('\n');AppendControl(builder,child,indent+8);}
                builder.Append('\n');AppendIndent(builder,indent+6);builder.Append("</").Append(ControlsElement).Append(">\n");
                AppendIndent(builder,indent+4);builder.Append("</").Append(SlotElement).Append('>');
            }
            builder.Append('\n');AppendIndent(builder,indent+2);builder.Append("</").Append(SlotsElement).Append('>');
        }
        builder.Append('\n');AppendIndent(builder,indent);builder.Append("</").Append(ControlElement).Append('>');
    }
    private static string FormatPropertyValue(WebLayoutPropertyValue value,WebControlPropertyDescriptor descriptor)
    {
        // ToRuntime converts through the descriptor, so the text written is the runtime value's
        // own form.
        WebPropertyValue runtime=value.ToRuntime(descriptor);
        // Each format is the one ReadPropertyValue parses back. Booleans are lower-case. Doubles
        // use "R" in the invariant culture. An empty GUID becomes an empty string, which reads
        // back as no reference, and lists become JSON arrays.
        return runtime.Kind switch
        {
            WebControlValueKind.String or WebControlValueKind.Colour or WebControlValueKind.Date or WebControlValueKind.Time or WebControlValueKind.Enum=>runtime.StringValue,
            WebControlValueKind.Boolean=>runtime.BooleanValue?"true":"false",WebControlValueKind.Integer=>runtime.IntegerValue.ToString(CultureInfo.InvariantCulture),
            WebControlValueKind.Double=>runtime.DoubleValue.ToString("R",CultureInfo.InvariantCulture),WebControlValueKind.ControlReference=>runtime.ControlReferenceValue==Guid.Empty?"":runtime.ControlReferenceValue.ToString("D"),WebControlValueKind.StringList=>JsonSerializer.Serialize(runtime.StringListValue),
            WebControlValueKind.IntegerList=>JsonSerializer.Serialize(runtime.IntegerListValue),_=>throw new InvalidOperationException($"Unknown Web value kind '{runtime.Kind}'.")
        };
    }
    private static void ValidateInstanceClass(WebControlModel control)
    {
        // A ContainerControl must name a definition through InstanceClass and must not have its
        // own slots.
        if(control.Type=="ContainerControl"&&(control.InstanceClass is null||control.Slots.Count!=0))throw new ArgumentException("Container '"+control.Name+"' must reference a definition and cannot author interior slots.");
        if(control.InstanceClass is null)return;
        // Each dot-separated part must be a valid identifier, and the class name must not also be
        // the name of a built-in control type, which Descriptor recognises.
        if(!WebControlContracts.IsSupportedType(control.Type)||control.InstanceClass.Split('.').Any(part=>!TelsarenIdentifierNameRules.IsValid(part))||WebControlContracts.Descriptor(control.InstanceClass)is not null)throw new ArgumentException($"Invalid project control class '{control.InstanceClass}' on control '{control.Name}'.");
    }
    private static void ValidateExtraWide(WebPageLayoutDocument document)
    {
        // The threshold check is delegated to WebResponsiveGrid.IsValidExtraWideThreshold.
        if(!WebResponsiveGrid.IsValidExtraWideThreshold(document.ExtraWideThreshold))throw new ArgumentException("extraWideThreshold must be an integer from 1025 to 7679.");
        // A container may carry customised ExtraWide placements, but it cannot switch ExtraWide on
        // or change the threshold.
        if(document.IsContainer&&(document.ExtraWideEnabled||document.ExtraWideThreshold!=1440))throw new ArgumentException("WebContainer definitions cannot own Extra wide activation settings.");
        // ExtraWide placements are all or nothing. When ExtraWideCustomised is set, every control
        // at any depth needs one; otherwise no control may have one.
        if(document.ControlsPreOrder().Any(c=>c.HasExtraWidePlacement!=document.ExtraWideCustomised))throw new ArgumentException("A custom Extra wide arrangement requires one ExtraWide placement on every control; reused layouts cannot contain overrides.");
        if(!document.ExtraWideCustomised)return;
        // Root controls (Owner null) have no row limit. Inside a slot, each child's ExtraWide row
        // plus rowSpan must fit the capacity derived from the owner's type and its ExtraWide
        // rowSpan. With a capacity of 6, row 4 and rowSpan 3 reach 7 and fail.
        foreach(WebLayoutSurface surface in document.SurfacesPreOrder())
        {
            if(surface.Owner is not null)
            {
                int capacity=WebSlotGeometry.RowCapacity(surface.Owner.Type,surface.Owner.GetPlacement(WebBreakpoint.ExtraWide).RowSpan);
                if(surface.Controls.Any(control=>((long)control.GetPlacement(WebBreakpoint.ExtraWide).Row+control.GetPlacement(WebBreakpoint.ExtraWide).RowSpan)>capacity))throw new ArgumentException("An ExtraWide placement exceeds its containing slot row capacity.");
            }
        }
    }
    private static void ValidateForSerialization(WebPageLayoutDocument document)
    {
        if(!Enum.IsDefined(document.PageWidth))throw new ArgumentException("Invalid pageWidth.");
        // Containers may not have components, a title, a navigation assignment or a width other
        // than FullWidth.
        if(document.IsContainer&&(document.PageWidth!=WebPageWidth.FullWidth||document.Components.Count!=0||document.Title.Length!=0||document.NavigationBarSourceId.Length!=0||document.CurrentNavigationItemId is not null))throw new ArgumentException("Web containers hold visual controls only and have no page title or navigation assignment.");
        // These sets are shared by the recursive ValidateSurface. controlIds and controlNames also
        // receive the components later, so timers must not collide with controls. instances
        // compares by reference, so the same model object cannot appear in two places.
        var controlIds=new HashSet<Guid>();var controlNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var slotIds=new HashSet<Guid>();var instances=new HashSet<WebControlModel>(ReferenceEqualityComparer.Instance);int count=0;
        void ValidateSurface(IReadOnlyList<WebControlModel> controls,int depth)
        {
            if(depth>MaximumControlDepth)throw new ArgumentException($"Control nesting exceeds the maximum depth of {MaximumControlDepth}.");
            foreach(var control in controls)
            {
                // The count includes nested controls and is never reset, so the page-wide limit
                // matches the one used on load.
                if(++count>MaximumControlsPerPage)throw new ArgumentException($"A Web page may contain at most {MaximumControlsPerPage} controls.");
                if(!instances.Add(control))throw new ArgumentException("A Web control may appear in only one layout surface.");
                if(control.Id==Guid.Empty||!controlIds.Add(control.Id))throw new ArgumentException("Control '"+control.Name+"' has an empty or duplicate ID.");
                if(!TelsarenIdentifierNameRules.IsValid(control.Name)||!controlNames.Add(control.Name))throw new ArgumentException("Control '"+control.Name+"' has an invalid or duplicate name.");
                ValidateInstanceClass(control);
                WebControlDescriptor descriptor=WebControlContracts.Descriptor(control.Type)??throw new ArgumentException("Unknown Web control type '"+control.Type+"'.");
                if(descriptor.IsAbstract)throw new ArgumentException("Unknown Web control type '"+control.Type+"'.");
                if(!control.HasCompletePlacements)throw new ArgumentException("Control '"+control.Name+"' is missing a breakpoint placement.");
                // Each property is converted to its runtime form only so that ToRuntime can throw
                // on an invalid stored value; the result is discarded.
                foreach(var descriptorValue in WebControlDescriptors.Properties(control.Type,true,false))control.GetProperty(descriptorValue.Name).ToRuntime(descriptorValue);
                ValidateNumericControlForSerialization(control);ValidateChoiceControlForSerialization(control);ValidateC8ControlForSerialization(control);ValidateTabPanelForSerialization(control);
                foreach(WebControlPlacement placement in control.Placements)
                {
                    int capacity=WebBreakpointInfo.ColumnCount(placement.Breakpoint);
                    // The same placement rules as on load, plus a defined HeightMode. The long
                    // arithmetic avoids overflow in the row and column range checks.
                    if(placement.Row<0||placement.Column<0||placement.ColumnSpan<1||!Enum.IsDefined(placement.HeightMode)||placement.RowSpan<1||(long)placement.Row+placement.RowSpan>int.MaxValue||(long)placement.Column+placement.ColumnSpan>capacity)throw new ArgumentException($"Control '{control.Name}' has an invalid {placement.Breakpoint} placement.");
                }
                if(control.Slots.Count>MaximumSlotsPerControl)throw new ArgumentException("Control '"+control.Name+"' has too many slots.");
                // The ContainerControl minimum exemption and the MaximumSlotCount-of-0 meaning
                // match the load-time check in ReadControl.
                if((control.Type!="ContainerControl"&&control.Slots.Count<descriptor.MinimumSlotCount)||(descriptor.MaximumSlotCount>0&&control.Slots.Count>descriptor.MaximumSlotCount))throw new ArgumentException($"Control '{control.Name}' requires {descriptor.MinimumSlotCount} through {descriptor.MaximumSlotCount} child slots.");
                if(descriptor.SlotKind==WebControlSlotKind.None&&control.Slots.Count>0)throw new ArgumentException("Control type '"+control.Type+"' does not support child slots.");
                var slotNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for(int slotIndex=0;slotIndex<control.Slots.Count;slotIndex++)
                {
                    WebControlSlotModel slot=control.Slots[slotIndex];
                    if(slot.Id==Guid.Empty||!slotIds.Add(slot.Id))throw new ArgumentException("Control '"+control.Name+"' has an empty or duplicate slot ID.");
                    string? canonicalName=descriptor.CanonicalSlotName(slot.Name,slotIndex);if(canonicalName is null||!slotNames.Add(canonicalName))throw new ArgumentException("Control '"+control.Name+"' has an unsupported or duplicate slot.");
                    if(!descriptor.SlotsHaveCaptions&&!string.IsNullOrEmpty(slot.Caption))throw new ArgumentException("Control '"+control.Name+"' has a caption on an uncaptioned slot.");
                    // A null caption is rejected along with a caption over 1024 characters, so
                    // AppendControl can always escape it.
                    if(slot.Caption is null||slot.Caption.Length>1024)throw new ArgumentException($"Control '{control.Name}' has a slot caption longer than 1024 characters.");
                    // Validation changes the model here: each slot name is replaced by its
                    // canonical form before it is written, and the slot's controls are checked one
                    // level deeper.
                    slot.Name=canonicalName;ValidateSurface(slot.Controls,depth+1);
                }
            }
        }
        // Surfaces are validated first because they fill controlIds. The control reference check
        // then sees only control IDs, before any component IDs are added.
        ValidateSurface(document.Controls,1);ValidateExtraWide(document);
        ValidateNavigationPage(document);
        ValidateControlReferencesForSerialization(document,controlIds);
        // At most 16 AudioPlayers are allowed, the same number as the slot limit.
        if(document.Components.Count(component=>component.IsAudioPlayer)>MaximumSlotsPerControl)throw new ArgumentException("A page supports at most 16 AudioPlayers.");
        foreach(WebComponentModel component in document.Components)
        {
            // Volume, resource name and type rules apply to every component, timers included. The
            // type must be exactly "Timer" or "AudioPlayer".
            if(component.Type is not (TimerElement or "AudioPlayer")||!double.IsFinite(component.Volume)||component.Volume<0.0||component.Volume>1.0||component.ResourceName.Length>256||component.ResourceName.Any(char.IsControl))
                throw new ArgumentException("Invalid component settings.");
            // Component IDs and names go into the same sets as controls, so they must be unique
            // across the whole page.
            if(component.Id==Guid.Empty||!controlIds.Add(component.Id))throw new ArgumentException("Timer '"+component.Name+"' has an empty or duplicate ID.");
            if(!TelsarenIdentifierNameRules.IsValid(component.Name)||!controlNames.Add(component.Name))throw new ArgumentException("Timer '"+component.Name+"' has an invalid or duplicate name.");
            // The interval range is checked for audio players as well as timers.
            if(component.IntervalMilliseconds<1||component.IntervalMilliseconds>int.MaxValue)throw new ArgumentException($"Timer '{component.Name}' has an interval outside 1 through 2147483647 milliseconds.");
        }
    }
    /// <summary>
    /// On load, Value is rewritten to whatever Clamp returns within Minimum and Maximum, instead of
    /// being rejected. The save-time check rejects out-of-range values. Only an
    /// ArgumentOutOfRangeException from Clamp becomes a format error.
    /// </summary>
    private static void ValidateNumericControl(WebControlModel control,string pageName)
    {
        if(!control.Type.Equals("NumericTextField",StringComparison.OrdinalIgnoreCase))return;
        try
        {
            double clamped=WebNumericValueRules.Clamp(control.GetDouble("Value"),control.GetDouble("Minimum"),control.GetDouble("Maximum"));
            if(clamped!=control.GetDouble("Value"))control.SetProperty("Value",WebLayoutPropertyValue.FromRuntime(WebPropertyValue.Double(clamped)));
        }catch(ArgumentOutOfRangeException exception)
        {
            throw new WebLayoutFormatException(Fail("control '"+control.Name+"' has invalid numeric settings: "+exception.Message,pageName));
        }
    }
    private static void ValidateChoiceControl(WebControlModel control,string pageName)
    {
        // SegmentedButton is checked only on load, by parsing its Segments string; any
        // FormatException becomes a format error.
        if(control.Type=="SegmentedButton")
        {
            try{SegmentedButtonLayout.Parse(control.GetString("Segments"));}
            catch(FormatException exception){throw new WebLayoutFormatException(Fail(exception.Message,pageName));}
            return;
        }
        if(control.Type is not ("RadioButtonGroup" or "PopupMenu" or "ListBox"))return;
        // -1 means no selection. With three rows the valid range is -1 through 2, so 3 fails.
        int rowCount=control.GetStringList("Rows").Count;long selection=control.GetInteger("SelectedRowIndex");
        if(selection<-1||selection>=rowCount)throw new WebLayoutFormatException(Fail($"SelectedRowIndex {selection} is outside -1 through {rowCount-1} on control '{control.Name}'",pageName));
    }
    private static void ValidateChoiceControlForSerialization(WebControlModel control)
    {
        // The save-time check covers the same three types but not SegmentedButton, and it throws
        // InvalidOperationException.
        if(control.Type is not ("RadioButtonGroup" or "PopupMenu" or "ListBox"))return;
        int rowCount=control.GetStringList("Rows").Count;long selection=control.GetInteger("SelectedRowIndex");
        if(selection<-1||selection>=rowCount)throw new InvalidOperationException($"SelectedRowIndex {selection} is outside -1 through {rowCount-1} on control '{control.Name}'.");
    }
    private static void ValidateTabPanel(WebControlModel control,string pageName)
    {
        // TabPanel and PagePanel store a selected slot index under different property names; both
        // are checked against the slot count.
        if(control.Type.Equals("TabPanel",StringComparison.OrdinalIgnoreCase))ValidateIndexedSlotSelection(control,"SelectedTabIndex","TabPanel",pageName,true);
        else if(control.Type.Equals("PagePanel",StringComparison.OrdinalIgnoreCase))ValidateIndexedSlotSelection(control,"SelectedPanelIndex","PagePanel",pageName,true);
    }
    private static void ValidateTabPanelForSerialization(WebControlModel control)
    {
        if(control.Type.Equals("TabPanel",StringComparison.OrdinalIgnoreCase))ValidateIndexedSlotSelection(control,"SelectedTabIndex","TabPanel",null,false);
        else if(control.Type.Equals("PagePanel",StringComparison.OrdinalIgnoreCase))ValidateIndexedSlotSelection(control,"SelectedPanelIndex","PagePanel",null,false);
    }
    private static void ValidateIndexedSlotSelection(WebControlModel control,string selectionProperty,string containerKind,string? pageName,bool isLoad)
    {
        // The range is 0 to Slots.Count - 1 with no "none" value. A panel with zero slots
        // therefore always fails, since any selection is below 0 or at least 0.
        long selection=control.GetInteger(selectionProperty);
        if(selection<0||selection>=control.Slots.Count)
        {
            string message=$"{selectionProperty} {selection} is outside 0 through {control.Slots.Count-1} on control '{control.Name}'";
            // The isLoad flag picks the exception type. Load errors get the Fail prefix; save
            // errors get a closing period instead.
            throw isLoad
                ? (Exception)new WebLayoutFormatException(Fail(message,pageName))
                : new InvalidOperationException(message+".");
        }
    }
    private static void ValidateNumericControlForSerialization(WebControlModel control)
    {
        if(!control.Type.Equals("NumericTextField",StringComparison.OrdinalIgnoreCase))return;
        try
        {
            // The increment must be finite and positive, DecimalPlaces must be between 0 and 15,
            // and Value must be in range. Each failure is raised as ArgumentOutOfRangeException so
            // one catch wraps them all.
            double increment=control.GetDouble("Increment");
            if(!double.IsFinite(increment)||increment<=0)throw new ArgumentOutOfRangeException(nameof(control),"Increment must be greater than zero.");
            long places=control.GetInteger("DecimalPlaces");
            if(places<0||places>15)throw new ArgumentOutOfRangeException(nameof(control),"DecimalPlaces must be between 0 and 15.");
            if(!WebNumericValueRules.IsInRange(control.GetDouble("Value"),control.GetDouble("Minimum"),control.GetDouble("Maximum")))throw new ArgumentOutOfRangeException(nameof(control),"Value must be finite and lie between Minimum and Maximum.");
        }catch(ArgumentOutOfRangeException exception)
        {
            throw new ArgumentException("Control '"+control.Name+"' has invalid NumericTextField settings: "+exception.Message,nameof(control),exception);
        }
    }
    private static void ValidateC8Control(WebControlModel control,string pageName)
    {
        // ValidateC8ControlState reports every problem as ArgumentOutOfRangeException, so the load
        // and save wrappers differ only in the exception type they raise.
        try{ValidateC8ControlState(control);}
        catch(ArgumentOutOfRangeException exception){throw new WebLayoutFormatException(Fail("control '"+control.Name+"' has invalid picker/range settings: "+exception.Message,pageName));}
    }
    private static void ValidateC8ControlForSerialization(WebControlModel control)
    {
        try{ValidateC8ControlState(control);}
        catch(ArgumentOutOfRangeException exception){throw new ArgumentException("Control '"+control.Name+"' has invalid picker/range settings: "+exception.Message,nameof(control),exception);}
    }
    private static void ValidateC8ControlState(WebControlModel control)
    {
        // MeterBar and RadialGauge are first previewed, and preview errors become
        // ArgumentOutOfRangeException. These two checks are not chained with else, so both types
        // also get the range checks below.
        if(control.Type=="MeterBar"){try{MeterBarLayout.Preview(control);}catch(Exception exception)when(exception is VM.RuntimeError or FormatException){throw new ArgumentOutOfRangeException(nameof(control),exception.Message);}}
        if(control.Type=="RadialGauge"){try{RadialGaugeLayout.Preview(control);}catch(VM.RuntimeError exception){throw new ArgumentOutOfRangeException(nameof(control),exception.Message);}}
        if(control.Type is "Slider" or "ProgressBar" or "RadialGauge" or "MeterBar")
        {
            double value=control.GetDouble("Value"),minimum=control.GetDouble("Minimum"),maximum=control.GetDouble("Maximum");
            // NormaliseRange is called with false, and the stored triple must come back unchanged;
            // any adjustment means the stored value or range was invalid.
            if(WebPickerValueRules.NormaliseRange(value,minimum,maximum,false)!=(value,minimum,maximum))throw new ArgumentOutOfRangeException(nameof(control),"Value must lie within an ordered finite range.");
            // A Slider's Value must also fall on the Increment step, as judged by
            // IsCanonicalSliderValue.
            if(control.Type=="Slider"&&!WebPickerValueRules.IsCanonicalSliderValue(value,minimum,maximum,control.GetDouble("Increment")))throw new ArgumentOutOfRangeException(nameof(control),"Slider.Value must match Increment.");
        }
        else if(control.Type=="DateTimePicker")
        {
            string selection=control.GetString("SelectedDate"),minimum=control.GetString("DisplayDateStart"),maximum=control.GetString("DisplayDateEnd");
            // The date strings are compared after normalisation in the same way, so the selected
            // date must already lie inside the display range.
            if(WebPickerValueRules.NormaliseDateRange(selection,minimum,maximum,false)!=(selection,minimum,maximum))throw new ArgumentOutOfRangeException(nameof(control),"SelectedDate must lie within the display range.");
        }
        else if(control.Type=="TimePicker"&&!WebPickerValueRules.IsCanonicalTime(control.GetString("SelectedTime"),checked((int)control.GetInteger("MinuteIncrement")),control.GetBoolean("UseSeconds")))throw new ArgumentOutOfRangeException(nameof(control),"SelectedTime must match the picker step and seconds mode.");
        else if(control.Type=="Separator"&&control.GetDouble("Thickness")<1)throw new ArgumentOutOfRangeException(nameof(control),"Separator.Thickness must be at least 1.");
    }
    private static void ValidateControlReferences(WebPageLayoutDocument document,string pageName)
    {
        // Only control IDs are collected, so a control reference to a timer counts as outside the
        // page.
        var ids=document.ControlsPreOrder().Select(control=>control.Id).ToHashSet();
        foreach(var control in document.ControlsPreOrder())
            foreach(var descriptor in WebControlDescriptors.Properties(control.Type,true,false).Where(property=>property.ValueKind==WebControlValueKind.ControlReference))
            {
                Guid targetId=control.GetControlReference(descriptor.Name);
                // An empty GUID means no reference. A control may not refer to itself.
                if(targetId==Guid.Empty)continue;if(targetId==control.Id)throw new WebLayoutFormatException(Fail($"control '{control.Name}' property '{descriptor.LayoutName}' cannot refer to itself",pageName));
                if(!ids.Contains(targetId))throw new WebLayoutFormatException(Fail($"control '{control.Name}' property '{descriptor.LayoutName}' targets a control outside this page",pageName));
            }
    }
    private static void ValidateControlReferencesForSerialization(WebPageLayoutDocument document,IReadOnlySet<Guid> ids)
    {
        // The save-time version receives the ID set built by ValidateSurface instead of rebuilding
        // it, and names the property by Name rather than LayoutName.
        foreach(var control in document.ControlsPreOrder())
            foreach(var descriptor in WebControlDescriptors.Properties(control.Type,true,false).Where(property=>property.ValueKind==WebControlValueKind.ControlReference))
            {
                Guid targetId=control.GetControlReference(descriptor.Name);
                if(targetId==Guid.Empty)continue;if(targetId==control.Id)throw new ArgumentException($"Control '{control.Name}' property '{descriptor.Name}' cannot refer to itself.");
                if(!ids.Contains(targetId))throw new ArgumentException($"Control '{control.Name}' property '{descriptor.Name}' must target a control on the same page.");
            }
    }
    /// <summary>
    /// Parses and reserializes, giving the canonical text: default attributes dropped, fixed
    /// indentation and line breaks, canonical type and slot names, and the lowest version. Invalid
    /// input throws.
    /// </summary>
    public static string Normalise(string xml,string? pageName=null)=>Serialize(Deserialize(xml,pageName));
    /// <summary>
    /// Only WebLayoutFormatException is turned into false; document is null and error holds the
    /// message.
    /// </summary>
    public static bool TryDeserialize(string xml,out WebPageLayoutDocument document,out string? error,string? pageName=null)
    {try{document=Deserialize(xml,pageName);error=null;return true;}catch(WebLayoutFormatException exception){document=null!;error=exception.Message;return false;}}
    public static bool TryRenameControl(string? layoutXml,string oldName,string newName,out string updatedXml)
    {
        // Returns false with the input unchanged for blank input, a rename that changes only
        // letter case, or an invalid new identifier.
        updatedXml=layoutXml!;if(string.IsNullOrWhiteSpace(layoutXml)||string.IsNullOrWhiteSpace(oldName)||string.IsNullOrWhiteSpace(newName)||oldName.Equals(newName,StringComparison.OrdinalIgnoreCase)||!TelsarenIdentifierNameRules.IsValid(newName))return false;
        // A layout that fails to parse makes the rename return false instead of throwing.
        WebPageLayoutDocument document;try{document=Deserialize(layoutXml,null);}catch(WebLayoutFormatException){return false;}
        // Controls are searched before components. The rename is refused when the new name is
        // already used anywhere on the page.
        WebControlModel? control=document.FindControlByName(oldName);WebComponentModel? component=control is null?document.FindComponentByName(oldName):null;if((control is null&&component is null)||document.HasName(newName))return false;
        if(control is not null)control.Name=newName;else component!.Name=newName;updatedXml=Serialize(document);return true;
    }
    private static XElement RequireSingleChild(XElement owner,string expectedName,string pageName)
    {
        // Every element child must have the expected name, matched case-insensitively, and there
        // must be exactly one. Text nodes are not checked here.
        XElement[] matches=owner.Elements().Where(child=>child.Name.LocalName.Equals(expectedName,StringComparison.OrdinalIgnoreCase)).ToArray();foreach(XElement child in owner.Elements())if(!child.Name.LocalName.Equals(expectedName,StringComparison.OrdinalIgnoreCase))throw new WebLayoutFormatException(Fail($"unexpected element <{child.Name.LocalName}> inside <{owner.Name.LocalName}>; expected <{expectedName}>",pageName));
        if(matches.Length!=1)throw new WebLayoutFormatException(Fail(matches.Length==0?"<"+expectedName+"> section is missing":"only one <"+expectedName+"> element is allowed",pageName));
        return matches[0];
    }
    private static void RequireElementName(XElement element,string expectedName,string pageName){if(!element.Name.LocalName.Equals(expectedName,StringComparison.OrdinalIgnoreCase))throw new WebLayoutFormatException(Fail($"element <{element.Name.LocalName}> must be <{expectedName}>",pageName));}
    /// <summary>
    /// Attribute names are compared case-sensitively, unlike element names, and only by local name.
    /// </summary>
    private static void RejectUnknownAttributes(XElement element,IReadOnlyCollection<string> allowed,string pageName){foreach(XAttribute attribute in element.Attributes())if(!allowed.Contains(attribute.Name.LocalName,StringComparer.Ordinal))throw new WebLayoutFormatException(Fail($"unsupported attribute '{attribute.Name.LocalName}' on <{element.Name.LocalName}>",pageName));}
    private static void AppendIndent(StringBuilder builder,int count)=>builder.Append(' ',count);
    /// <summary>
    /// A page name of "Home" gives "Web page 'Home' layout: " followed by the message; a null or
    /// blank name gives "Web page layout: " followed by the message.
    /// </summary>
    private static string Fail(string message,string? pageName)=>(string.IsNullOrWhiteSpace(pageName)?"Web page layout":"Web page '"+pageName+"' layout")+": "+message;
    /// <summary>
    /// Newlines, carriage returns and tabs become character references. A literal one inside an
    /// attribute value would be turned into a space by XML attribute-value normalisation on reload.
    /// </summary>
    private static string EscapeXmlAttribute(string value)
    {
        var result=new StringBuilder(value.Length);
        foreach(char character in value)
            result.Append(character switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", '\'' => "&apos;", '\n' => "&#xA;", '\r' => "&#xD;", '\t' => "&#x9;", _ => character.ToString() });
        return result.ToString();
    }
    /// <summary>
    /// Element text needs only &amp;, &lt; and &gt; escaped; quotes and whitespace are kept as they
    /// are.
    /// </summary>
    private static string EscapeXmlText(string value)=>value.Replace("&","&amp;",StringComparison.Ordinal).Replace("<","&lt;",StringComparison.Ordinal).Replace(">","&gt;",StringComparison.Ordinal);
    private static void ValidateNavigationAssignment(WebPageLayoutDocument document)
    {
        // These errors are raised as WebLayoutFormatException without the Fail prefix, even though
        // they come from Serialize.
        if(!Enum.IsDefined(document.NavigationPlacement)||!WebNavigationFrameGeometry.IsValidWidth(document.NavigationSidebarWidth))throw new WebLayoutFormatException("Invalid navigation placement or sidebar width (160..480 pixels).");
        // A non-Top placement or a sidebar width other than 240 is meaningful only when a
        // NavigationBar source is assigned.
        if(document.NavigationBarSourceId.Length==0&&(document.NavigationPlacement!=WebNavigationPlacement.Top||document.NavigationSidebarWidth!=240))throw new WebLayoutFormatException("Navigation placement settings require an assigned NavigationBar.");
        if(document.NavigationBarSourceId.Length>0&&(!Guid.TryParse(document.NavigationBarSourceId,out Guid source)||source==Guid.Empty))throw new WebLayoutFormatException("NavigationBar assignment requires a nonempty source GUID.");
        if(document.CurrentNavigationItemId is not null&&document.NavigationBarSourceId.Length==0)throw new WebLayoutFormatException("Current navigation item requires an assigned NavigationBar.");
    }
    private static void ReadNavigation(XElement element,WebControlModel control,int depth,ReadContext context)
    {
        // Only children named exactly "Items" with no namespace are collected.
        XElement[] items=element.Elements("Items").ToArray();
        if(control.Type!="NavigationBar")return;
        // NavigationBar controls need version 3 or later; later versions are listed one by one.
        if(context.SourceVersion is not ("3" or "4" or "5" or "6" or "7" or "8" or "9" or "10"))throw new WebLayoutFormatException(Fail("NavigationBar '"+control.Name+"' requires layout version 3",context.PageName));
        if(items.Length>1)throw new WebLayoutFormatException(Fail("NavigationBar '"+control.Name+"' has duplicate Items",context.PageName));
        // A depth greater than 1 means the bar sits inside a slot, where Sticky is refused.
        if(depth>1&&control.GetBoolean("Sticky"))throw new WebLayoutFormatException(Fail("NavigationBar '"+control.Name+"' supports Sticky only on the root grid",context.PageName));
        // The counter is shared by every nested Read call, so the 1000-item limit covers the whole
        // bar, not each level.
        int count=0;
        WebNavigationBarItemModel Read(XElement node,int itemDepth)
        {
            // A missing attribute gives the default, and any value other than true or false fails.
            bool Boolean(string name,bool defaultValue){XAttribute? value=node.Attribute(name);if(value is not null)return bool.TryParse(value.Value,out bool parsed)?parsed:throw new WebLayoutFormatException(Fail("Invalid navigation Boolean '"+name+"'",context.PageName));return defaultValue;}
            if(++count>1000||itemDepth>2)throw new WebLayoutFormatException(Fail("NavigationBar '"+control.Name+"' exceeds its item count or two-level limit",context.PageName));
            // Item elements use the name "Item", held in ComboBoxItemElement; Separator and Action
            // are the only other names allowed.
            if(node.Name!=ComboBoxItemElement&&node.Name!="Separator"&&node.Name!="Action")throw new WebLayoutFormatException(Fail($"Unexpected navigation element '{node.Name}'",context.PageName));
            if(node.Name=="Action"&&context.SourceVersion is not ("5" or "6" or "7" or "8" or "9" or "10"))throw new WebLayoutFormatException(Fail("Navigation actions require layout version 5",context.PageName));
            bool isSeparator=node.Name=="Separator";
            // Separators accept only identity, visibility, enabled and tag attributes; other items
            // also accept text, link and target attributes.
            RejectUnknownAttributes(node,isSeparator?["id","name","visible","enabled","tag"]:["id","name","text","url","symbol","openInNewTab","enabled","visible","accessibleName","tag","targetWebPage"],context.PageName);
            if(node.Attribute("targetWebPage")is not null&&context.SourceVersion is not ("5" or "6" or "7" or "8" or "9" or "10"))throw new WebLayoutFormatException(Fail("Navigation WebPage destinations require layout version 5",context.PageName));
            if(!Guid.TryParse(node.Attribute("id")?.Value,out Guid itemId)||itemId==Guid.Empty)throw new WebLayoutFormatException(Fail("Navigation item requires a nonempty GUID id",context.PageName));
            // The symbol defaults to "None" and enabled and visible to true, matching what
            // AppendNavigation omits. Tag stays null when absent, so an empty tag attribute is
            // kept apart from no tag.
            var item=new WebNavigationBarItemModel{Id=itemId,Name=(string?)node.Attribute("name")??"",IsSeparator=isSeparator,IsAction=node.Name=="Action",Text=(string?)node.Attribute("text")??"",URL=(string?)node.Attribute("url")??"",TargetWebPageSourceId=(string?)node.Attribute("targetWebPage")??"",Symbol=(string?)node.Attribute("symbol")??"None",AccessibleName=(string?)node.Attribute("accessibleName")??"",OpenInNewTab=Boolean("openInNewTab",false),Enabled=Boolean("enabled",true),Visible=Boolean("visible",true),Tag=(string?)node.Attribute("tag")};
            // An item may hold at most one Items child and no other element or non-whitespace
            // text. Separators may not hold children at all.
            XElement[] groups=node.Elements().ToArray();if(groups.Length>1||groups.Any(child=>child.Name!="Items")||(isSeparator&&groups.Length!=0)||node.Nodes().OfType<XText>().Any(text=>!string.IsNullOrWhiteSpace(text.Value)))throw new WebLayoutFormatException(Fail("Invalid content on navigation item '"+item.Name+"'",context.PageName));
            // Child items are read one level deeper; the itemDepth check limits menus to two
            // levels.
            if(groups.Length==1){RejectUnknownAttributes(groups[0],[],context.PageName);RejectNavigationText(groups[0],context);foreach(XElement child in groups[0].Elements())item.Children.Add(Read(child,itemDepth+1));}
            return item;
        }
        if(items.Length==1){RejectUnknownAttributes(items[0],[],context.PageName);RejectNavigationText(items[0],context);foreach(XElement child in items[0].Elements())control.NavigationItems.Add(Read(child,1));}
        XAttribute? selectedAttribute=element.Attribute("selectedItemId");
        // selectedItemId only has to be a non-empty GUID here; ValidateNavigationPage checks it
        // against the items when saving.
        if(selectedAttribute is not null){if(!Guid.TryParse(selectedAttribute.Value,out Guid selectedId)||selectedId==Guid.Empty)throw new WebLayoutFormatException(Fail("Invalid NavigationBar selectedItemId",context.PageName));control.SelectedNavigationItemId=selectedId;}
    }
    /// <summary>
    /// Whitespace-only text, such as indentation, is allowed; any other text fails.
    /// </summary>
    private static void RejectNavigationText(XElement element,ReadContext context){if(element.Nodes().OfType<XText>().Any(text=>!string.IsNullOrWhiteSpace(text.Value)))throw new WebLayoutFormatException(Fail("Navigation Items cannot contain text",context.PageName));}
    private static void ValidateNavigationPage(WebPageLayoutDocument document)
    {
        // Skipped entirely unless some control is a NavigationBar or carries navigation data.
        WebControlModel[] controls=document.ControlsPreOrder().ToArray();if(!controls.Any(control=>control.Type=="NavigationBar"||control.NavigationItems.Count>0||control.SelectedNavigationItemId is not null))return;
        var ids=new HashSet<Guid>();var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All identities share one set: controls, slots, navigation items and components. Names of
        // controls, items and components must be unique ignoring case; slots have no name to
        // register.
        void RegisterIdentity(Guid id,string? name){if(id==Guid.Empty||!ids.Add(id))throw new ArgumentException($"Duplicate or empty page identity '{id}' near '{name}'.");if(name is not null&&!names.Add(name))throw new ArgumentException("Duplicate page member name '"+name+"'.");}
        foreach(WebControlModel control in controls)
        {
            RegisterIdentity(control.Id,control.Name);foreach(WebControlSlotModel slot in control.Slots)RegisterIdentity(slot.Id,null);
            if(control.Type!="NavigationBar"&&(control.NavigationItems.Count!=0||control.SelectedNavigationItemId is not null))throw new ArgumentException("Only NavigationBar supports navigation items: '"+control.Name+"'.");
            if(control.Type!="NavigationBar")continue;
            if(control.GetBoolean("Sticky")&&document.FindContainingSurface(control.Id)?.Owner is not null)throw new ArgumentException("NavigationBar '"+control.Name+"' supports Sticky only on the root grid.");
            // Items are tracked by reference, so the same item object appearing twice, or a cycle,
            // fails at once instead of recursing without end.
            var seen=new HashSet<WebNavigationBarItemModel>(ReferenceEqualityComparer.Instance);
            void ValidateItems(IEnumerable<WebNavigationBarItemModel> items,int depth)
            {
                foreach(WebNavigationBarItemModel item in items)
                {
                    // seen is created per control, so the 1000-item limit is per bar, just as on
                    // load.
                    if(depth>2||!seen.Add(item)||seen.Count>1000)throw new ArgumentException("Invalid navigation graph on '"+control.Name+"'.");
                    RegisterIdentity(item.Id,item.Name);
                    if(item.Tag?.Length>65536)throw new ArgumentException("Navigation item '"+item.Name+"' Tag is too long.");
                    // An action only triggers a handler, so it cannot have a URL, a page target,
                    // new-tab behaviour or children.
                    if(item.IsAction&&(item.IsSeparator||item.URL.Length!=0||item.TargetWebPageSourceId.Length!=0||item.OpenInNewTab||item.Children.Count!=0))throw new ArgumentException("Navigation action '"+item.Name+"' cannot have a destination or children.");
                    if(item.IsAction&&control.SelectedNavigationItemId==item.Id)throw new ArgumentException("A navigation action cannot represent the current page.");
                    if(item.TargetWebPageSourceId.Length>0)
                    {
                        if(!Guid.TryParse(item.TargetWebPageSourceId,out Guid target)||target==Guid.Empty||item.IsSeparator||item.URL.Length!=0||item.Children.Count!=0)throw new ArgumentException("Navigation item '"+item.Name+"' requires a valid WebPage source ID and no URL or children.");
                    }
                    ValidateItems(item.Children,depth+1);
                }
            }
            ValidateItems(control.NavigationItems,1);
            // Each bar is also checked by the shared navigation validator on a snapshot of its
            // selection and items.
            WebNavigationBarValidation.Validate(new WebNavigationBarSnapshot(1,1,control.SelectedNavigationItemId,control.NavigationItems.Select(item=>item.Snapshot()).ToArray()),true,true);
        }
        foreach(WebComponentModel component in document.Components)RegisterIdentity(component.Id,component.Name);
        // Item names may not hide a WebPage catalog member. An action named X also conflicts with
        // any page member named X_Pressed.
        foreach(WebNavigationBarItemModel item in controls.SelectMany(control=>control.NavigationItemsPreOrder()))
            if(StdLibMetadata.WebCatalog.GetMember("WebPage",item.Name,false)!=null)throw new ArgumentException("Navigation item '"+item.Name+"' conflicts with a page member.");
            else if(item.IsAction&&names.Contains(item.Name+"_Pressed"))throw new ArgumentException("Navigation action '"+item.Name+"' conflicts with a generated handler name.");
    }
    private static void AppendNavigation(StringBuilder builder,WebControlModel control,int indent)
    {
        // A control with no navigation items writes no Items element.
        if(control.NavigationItems.Count==0)return;
        XElement Write(WebNavigationBarItemModel item)
        {
            // Name and id are always written; every other attribute is written only when it
            // differs from the default the reader applies.
            var node=new XElement(item.IsSeparator?"Separator":item.IsAction?"Action":ComboBoxItemElement,new XAttribute("id",item.Id.ToString("D")),new XAttribute("name",item.Name));
            void Text(string name,string value,string defaultValue="")
            {
                if(value!=defaultValue)node.Add(new XAttribute(name,value));
            }
            void Boolean(string name,bool value,bool defaultValue)
            {
                if(value!=defaultValue)node.Add(new XAttribute(name,value?"true":"false"));
            }
            Text("text",item.Text);Text("url",item.URL);Text("symbol",item.Symbol,"None");Text("accessibleName",item.AccessibleName);Text("targetWebPage",item.TargetWebPageSourceId);
            Boolean("openInNewTab",item.OpenInNewTab,false);Boolean("enabled",item.Enabled,true);Boolean("visible",item.Visible,true);
            if(item.Tag is not null)node.Add(new XAttribute("tag",item.Tag));
            if(item.Children.Count!=0)node.Add(new XElement("Items",item.Children.Select(Write)));
            return node;
        }
        // XElement.ToString indents the nested items and escapes the attribute values.
        // ReplaceLineEndings makes the split independent of the platform newline, and each line is
        // then shifted to the control's indent.
        foreach(string line in new XElement("Items",control.NavigationItems.Select(Write)).ToString().ReplaceLineEndings("\n").Split('\n'))
        {
            builder.Append('\n');AppendIndent(builder,indent);builder.Append(line);
        }
    }
    /// <summary>
    /// Holds the state for one parse. It carries the page name used in messages, the source version
    /// string (IsLegacy when it is "1"), page-wide sets for control and timer IDs, case-insensitive
    /// names and slot IDs, and the running control count.
    /// </summary>
    private sealed class ReadContext
    {
        public ReadContext(string? pageName,string sourceVersion){PageName=pageName;SourceVersion=sourceVersion;IsLegacy=sourceVersion=="1";ControlIds=new HashSet<Guid>();ControlNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);SlotIds=new HashSet<Guid>();}
        public string? PageName{get;}
        public string SourceVersion{get;}
        public bool IsLegacy{get;}
        public HashSet<Guid> ControlIds{get;}
        public HashSet<string> ControlNames{get;}
        public HashSet<Guid> SlotIds{get;}
        public int ControlCount{get;set;}
    }
}
