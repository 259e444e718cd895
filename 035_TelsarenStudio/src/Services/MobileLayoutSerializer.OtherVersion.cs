/*
 * Converts a Mobile page layout document to a compact XML string and back, writing schema version
 * 8 and reading versions 1 through 8. Serialize validates the document, then writes the spacing,
 * the two groups with their nested row, column and expander tree, and a flat list of control
 * records, omitting attributes that equal their defaults. Deserialize parses strictly: attribute
 * and child names are closed sets, and features are gated by the declared version. Rows and
 * columns are registered in the result while the group tree is read, but expander data is held
 * back until the control records exist. TryRenameInstanceClass round-trips a document through both
 * directions to retarget project control classes.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.StdLib;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>Deterministic schema-versioned layout XML.</summary>
public static class MobileLayoutSerializer
{
    /// <summary>
    /// Element names shared by the writer and the reader; since Deserialize matches them exactly,
    /// changing one alters the schema in both directions and stored XML using the old name would be
    /// rejected as unknown.
    /// </summary>
    private const string RootElement = "MobilePage";
    private const string SpacingElement = "Spacing";
    private const string GroupsElement = "Groups";
    private const string GroupElement = "Group";
    private const string ControlsElement = "Controls";
    private const string ControlElement = "Control";
    private const string RowElement = "Row";
    private const string ColumnElement = "Column";
    private const string ExpanderElement = "Expander";

    // Schema-closed attribute sets. Unknown attributes are schema errors, not
    // ignored: layout declarations are a semantic interface the generator
    // consumes, so lenient acceptance would let typos produce wrong generated
    // code.
    private static readonly string[] RootAttributes =
        ["version", "id", "header"];
    /// <summary>
    /// Every spacing attribute is optional; both directions use 16 as the default, except
    /// rowSpacing, which defaults to 12.
    /// </summary>
    private static readonly string[] SpacingAttributes =
        ["paddingTop", "paddingLeading", "paddingBottom",
         "paddingTrailing", "interGroupGap", "rowSpacing"];
    /// <summary>
    /// slot is required, while the two widths fall back to 280 and 560 on read and are omitted at
    /// those values on write.
    /// </summary>
    private static readonly string[] GroupAttributes =
        ["slot", "minimumColumnWidth", "preferredMaximumWidth"];
    /// <summary>
    /// Control references inside groups, rows, columns and expanders carry only an id; the
    /// control's data lives in its record under Controls.
    /// </summary>
    private static readonly string[] GroupControlAttributes = ["id"];
    /// <summary>
    /// locked is only ever written as "true", and any other value reads back as false.
    /// </summary>
    private static readonly string[] RowAttributes =
        ["id", "name", "columns", "childSpacing", "lineSpacing", "locked"];
    private static readonly string[] ColumnAttributes =
        ["id", "name", "spacing", "fillHeight", "locked"];
    private static readonly string[] ExpanderAttributes = ["id", "childSpacing"];
    /// <summary>
    /// Base attributes of a control record; from schema 2 on, Deserialize extends this set with the
    /// attribute names of the type's initial-property descriptors.
    /// </summary>
    private static readonly string[] ControlAttributes =
    [
        "id", "name", "type", "instanceClass", "scope", "widthMode",
        "horizontalAlignment", "minimumWidth",
        "maximumWidth", "preferredWidth", "imageMaximumHeight", "locked"
    ];

    /// <summary>
    /// Output is deterministic: fixed element order, Primary before Secondary, controls in
    /// LeafControlIdsInOrder order, and default-valued attributes left out. EnsureValid runs first,
    /// so an invalid document throws before any XML is built.
    /// </summary>
    public static string Serialize(MobileLayoutDocument document)
    {
        document.EnsureValid();
        // The version is always written as 8. A null or empty header produces no attribute, and
        // the reader turns a missing header into "".
        var root = new XElement(RootElement,
            new XAttribute("version", 8),
            new XAttribute("id", document.PageId.ToString("D")),
            string.IsNullOrEmpty(document.Header)
                ? null : new XAttribute("header", document.Header));

        // Attr leaves out values equal to the default: PaddingTop 16 writes nothing, while 20
        // writes paddingTop="20".
        var spacing = document.Spacing;
        root.Add(new XElement(SpacingElement,
            Attr(spacing.PaddingTop, 16, "paddingTop"),
            Attr(spacing.PaddingLeading, 16, "paddingLeading"),
            Attr(spacing.PaddingBottom, 16, "paddingBottom"),
            Attr(spacing.PaddingTrailing, 16, "paddingTrailing"),
            Attr(spacing.InterGroupGap, 16, "interGroupGap"),
            Attr(spacing.RowSpacing, 12, "rowSpacing")));

        // Both groups are written even when empty, because the reader demands exactly two Group
        // elements.
        root.Add(new XElement(GroupsElement,
            WriteGroup(MobileLayoutGroupSlot.Primary,
                document.PrimaryControlIds, document.PrimaryGroupSize,
                document.Rows, document.Columns, document.Controls),
            WriteGroup(MobileLayoutGroupSlot.Secondary,
                document.SecondaryControlIds, document.SecondaryGroupSize,
                document.Rows, document.Columns, document.Controls)));

        // Nesting is already expressed inside Groups, so this list only holds each control's own
        // data, keyed by the same ids the groups reference.
        var controls = new XElement(ControlsElement);
        foreach (var id in document.LeafControlIdsInOrder())
        {
            var control = document.Controls[id];
            // The per-type defaults match the ones Deserialize falls back to, so omitting a field
            // that equals its default still restores the same value on read.
            var defaults = MobileControlSizing.ForType(control.Type);
            var sizing = control.Sizing;
            var element = new XElement(ControlElement,
                new XAttribute("id", control.Id.ToString("D")),
                new XAttribute("name", control.Name),
                new XAttribute("type", control.Type.ToString()));
            // Validation also runs on write, so an invalid class name makes Serialize throw
            // MobileLayoutFormatException.
            if (control.InstanceClass is not null)
            {
                element.Add(new XAttribute("instanceClass",
                    ValidateInstanceClass(control.InstanceClass)));
            }
            // Public is the implicit scope; the reader maps a missing scope attribute to Public.
            if (control.Scope != MobileControlScope.Public)
            {
                element.Add(new XAttribute("scope", control.Scope.ToString()));
            }
            if (sizing.WidthMode != defaults.WidthMode)
            {
                element.Add(new XAttribute("widthMode", sizing.WidthMode.ToString()));
            }
            if (sizing.HorizontalAlignment != defaults.HorizontalAlignment)
            {
                element.Add(new XAttribute("horizontalAlignment",
                    sizing.HorizontalAlignment.ToString()));
            }
            if (sizing.MinimumWidth != defaults.MinimumWidth)
            {
                element.Add(new XAttribute("minimumWidth", Format(sizing.MinimumWidth)));
            }
            if (sizing.MaximumWidth != defaults.MaximumWidth)
            {
                element.Add(new XAttribute("maximumWidth", Format(sizing.MaximumWidth)));
            }
            // Both optional widths are nullable: null is written as nothing, and
            // ReadOptionalFiniteAttribute returns null for a missing attribute.
            if (sizing.PreferredWidth is { } preferredWidth)
            {
                element.Add(new XAttribute("preferredWidth", Format(preferredWidth)));
            }
            if (sizing.ImageMaximumHeight is { } imageMaximumHeight)
            {
                element.Add(new XAttribute("imageMaximumHeight",
                    Format(imageMaximumHeight)));
            }
            if (control.IsDesignerLocked) element.Add(new XAttribute("locked", "true"));

            // One attribute per type-specific property descriptor, named by the descriptor's
            // Attribute.
            foreach (var property in MobileInitialProperties.ForType(control.Type))
            {
                // The value is canonicalised before comparing with DefaultValue, so the text
                // written is exactly what Canonicalise produced, the same form the reader stores.
                var stored = property.Canonicalise(
                    MobileInitialProperties.ValueFor(control, property));
                // Written only when off the resolved default, so a new
                // property does not rewrite documents that never touched it;
                // the read pads absent attributes. Controls with an instance
                // class persist every explicitly set property, and a time
                // picker with a set time always writes its hour and minute.
                var include = stored != property.DefaultValue
                    || (control.InstanceClass is not null
                        && control.InitialProperties.ContainsKey(property.Name))
                    || (control.Type == MobileLayoutControlType.TimePicker
                        && property.Name is "Hour" or "Minute"
                        && MobileInitialProperties.TimePickerInitialTime(
                            control) is not null);
                // The attribute name comes from the descriptor, so it is within the set
                // Deserialize accepts for this control type.
                if (include)
                {
                    element.Add(new XAttribute(property.Attribute, stored));
                }
            }

            controls.Add(element);
        }
        root.Add(controls);

        // ToString rather than Save: no XML declaration precedes the root
        // element.
        return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Reads and checks the whole document, returning a result that has already passed EnsureValid.
    /// Every rejection surfaces as MobileLayoutFormatException with the code
    /// mob.layout.invalid-document. When expectedPageId is given, a layout belonging to another
    /// page is rejected.
    /// </summary>
    public static MobileLayoutDocument Deserialize(string xml, Guid? expectedPageId = null)
    {
        XDocument document;
        try
        {
            // Wrapping XmlException means callers only need to catch one exception type;
            // TryRenameInstanceClass depends on this.
            document = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (XmlException ex)
        {
            throw new MobileLayoutFormatException([
                new MobileLayoutValidationError(
                    "mob.layout.invalid-document",
                    $"The layout XML is not well-formed: {ex.Message}")]);
        }

        var root = document.Root
            ?? throw MalformedException("The layout XML is empty.");
        if (root.Name.LocalName != RootElement)
        {
            throw MalformedException($"Unknown layout root '{root.Name.LocalName}'.");
        }
        // Root attributes are checked before the version, so an unknown attribute is reported even
        // on an unsupported version.
        EnsureKnownAttributes(root, RootAttributes, $"<{RootElement}>");
        var versionText = root.Attribute("version")?.Value;
        // NumberStyles.None accepts only plain digits: "8" passes, while "+8", " 8" and "8.0" are
        // rejected. The accepted range is 1 to 8.
        if (!int.TryParse(versionText, NumberStyles.None,
                CultureInfo.InvariantCulture, out var version)
            || version <= 0
            || version > 8)
        {
            throw MalformedException(
                $"Unsupported layout schema version '{versionText}'.");
        }
        // The header attribute was added with schema version 6; a document
        // that declares an older version but carries one is malformed rather
        // than silently losing its header.
        if (version < 6 && root.Attribute("header") is not null)
        {
            throw MalformedException("The page header requires layout schema version 6.");
        }
        // The "D" format requires the hyphenated 36-character form, such as the one Serialize
        // writes, and an all-zero id is rejected.
        if (!Guid.TryParseExact(root.Attribute("id")?.Value, "D", out var pageId)
            || pageId == Guid.Empty)
        {
            throw MalformedException("The layout document has no valid page ID.");
        }
        if (expectedPageId is { } expected && pageId != expected)
        {
            throw MalformedException(
                $"The layout belongs to page {pageId}, not the expected page {expected}.");
        }

        // Requiring each section before checking for unknown children means a missing Spacing is
        // reported before any foreign element.
        var spacingElement = RequireSingleElement(root, SpacingElement);
        EnsureOnlyKnownChildren(root, [SpacingElement, GroupsElement, ControlsElement],
            $"<{RootElement}>");
        EnsureKnownAttributes(spacingElement, SpacingAttributes, $"<{SpacingElement}>");
        EnsureNoChildren(spacingElement, $"<{SpacingElement}>");
        // Each absent or empty spacing attribute gets the same default the writer omits, so a
        // round trip keeps every value.
        var spacing = new MobileLayoutSpacing
        {
            PaddingTop = ReadFiniteAttribute(spacingElement, "paddingTop", 16),
            PaddingLeading = ReadFiniteAttribute(spacingElement, "paddingLeading", 16),
            PaddingBottom = ReadFiniteAttribute(spacingElement, "paddingBottom", 16),
            PaddingTrailing = ReadFiniteAttribute(spacingElement, "paddingTrailing", 16),
            InterGroupGap = ReadFiniteAttribute(spacingElement, "interGroupGap", 16),
            RowSpacing = ReadFiniteAttribute(spacingElement, "rowSpacing", 12)
        };

        var groupsElement = RequireSingleElement(root, GroupsElement);
        EnsureKnownAttributes(groupsElement, [], $"<{GroupsElement}>");
        EnsureOnlyKnownChildren(groupsElement, [GroupElement], $"<{GroupsElement}>");
        // Only Group children can remain after the check above. The count must be exactly two;
        // which slot each group fills is checked in the loop.
        var groupElements = groupsElement.Elements(GroupElement).ToList();
        if (groupElements.Count != 2)
        {
            throw MalformedException(
                $"<{GroupsElement}> must contain exactly the Primary and Secondary groups; found {groupElements.Count}.");
        }
        // The result is always marked version 8 whatever version was read, so serialising it again
        // upgrades an older document.
        var result = new MobileLayoutDocument
        {
            Version = 8,
            PageId = pageId,
            Header = root.Attribute("header")?.Value ?? "",
            Spacing = spacing
        };
        // An expander's sizing and children belong on its control record, which is only read later
        // from Controls, so they wait here until that record exists.
        var pendingExpanders =
            new List<(Guid Id, MobileExpanderSizing Sizing, List<Guid> ChildIds)>();

        foreach (var group in groupElements)
        {
            EnsureKnownAttributes(group, GroupAttributes, "<Group>");
            var slotText = group.Attribute("slot")?.Value;
            // Slot names must match the enum names exactly, including case.
            if (!Enum.TryParse<MobileLayoutGroupSlot>(slotText, out var slot))
            {
                throw MalformedException($"Unknown group slot '{slotText}'.");
            }
            if (slot == MobileLayoutGroupSlot.Primary
                    && result.PrimaryControlIds.Count > 0
                || slot == MobileLayoutGroupSlot.Secondary
                    && result.SecondaryControlIds.Count > 0)
            {
                throw MalformedException($"The {slot} group appears more than once.");
            }
            // The defaults 280 and 560 mirror the values WriteGroup leaves out.
            var size = new MobileLayoutGroupSize
            {
                MinimumColumnWidth = ReadFiniteAttribute(group, "minimumColumnWidth", 280),
                PreferredMaximumWidth = ReadFiniteAttribute(group, "preferredMaximumWidth", 560)
            };
            // This aliases the result's own list, so every Add below goes straight into the
            // document.
            var controlIds = slot == MobileLayoutGroupSlot.Primary
                ? result.PrimaryControlIds
                : result.SecondaryControlIds;
            // Children keep their document order. Rows and expanders add their own id to the group
            // list, exactly as a plain control reference does.
            foreach (var child in group.Elements())
            {
                if (child.Name.LocalName == RowElement)
                {
                    if (version < 3)
                    {
                        throw MalformedException(
                            "Row containers require layout schema version 3.");
                    }
                    // false: a row placed directly in a group may contain columns.
                    controlIds.Add(ParseRow(child, result, version, false));
                    continue;
                }
                if (child.Name.LocalName == ExpanderElement)
                {
                    if (version < 5)
                    {
                        throw MalformedException(
                            "Expander containers require layout schema version 5.");
                    }
                    controlIds.Add(ParseExpander(child, result, version, pendingExpanders));
                    continue;
                }
                if (child.Name.LocalName == ColumnElement)
                {
                    throw MalformedException(
                        "A Column cannot sit directly in a group; it lives inside a Row.");
                }
                if (child.Name.LocalName != ControlElement)
                {
                    throw MalformedException(
                        $"Unknown element '<{child.Name.LocalName}>' inside <{GroupElement}>.");
                }
                // A group-level control reference has only an id and no content.
                EnsureKnownAttributes(child, GroupControlAttributes, "group <Control>");
                EnsureNoChildren(child, "group <Control>");
                if (!Guid.TryParseExact(child.Attribute("id")?.Value, "D", out var controlId))
                {
                    throw MalformedException("A group references a control without a valid ID.");
                }
                controlIds.Add(controlId);
            }
            if (slot == MobileLayoutGroupSlot.Primary)
            {
                result.PrimaryGroupSize = size;
            }
            else
            {
                result.SecondaryGroupSize = size;
            }
        }

        // Control records are read after all groups, so every row and column is registered by now.
        var controlsElement = RequireSingleElement(root, ControlsElement);
        EnsureKnownAttributes(controlsElement, [], $"<{ControlsElement}>");
        EnsureOnlyKnownChildren(controlsElement, [ControlElement], $"<{ControlsElement}>");
        // A legacy "Spinner" record is remembered and removed only after
        // every container has read its members.
        var legacySpinnerIds = new List<Guid>();
        // Each record becomes one MobileLayoutControl keyed by its id.
        foreach (var controlElement in controlsElement.Elements(ControlElement))
        {
            EnsureNoChildren(controlElement, "<Control>");
            if (!Guid.TryParseExact(controlElement.Attribute("id")?.Value, "D", out var controlId))
            {
                throw MalformedException("A control record has no valid ID.");
            }
            // A missing name reads as "".
            var name = controlElement.Attribute("name")?.Value ?? "";
            // scope appeared with schema 8.
            if (version < 8 && controlElement.Attribute("scope") is not null)
            {
                throw MalformedException("Control scope requires layout schema version 8.");
            }
            // instanceClass appeared with schema 7.
            var instanceClass = (string?)controlElement.Attribute("instanceClass");
            if (instanceClass is not null)
            {
                if (version < 7)
                {
                    throw MalformedException(
                        "Project control classes require layout schema version 7.");
                }
                ValidateInstanceClass(instanceClass);
            }
            var typeText = controlElement.Attribute("type")?.Value;
            if (!Enum.TryParse<MobileLayoutControlType>(typeText, out var type))
            {
                // A Spinner record creates no control, and its remaining attributes are not
                // checked.
                if (string.Equals(typeText, "Spinner", StringComparison.Ordinal))
                {
                    legacySpinnerIds.Add(controlId);
                    continue;
                }
                throw MalformedException(
                    $"Control '{name}' has unknown type '{typeText}'.");
            }
            // Type-specific descriptors drive both the allowed attribute set and the
            // initial-property values read below.
            var descriptors = MobileInitialProperties.ForType(type);
            // Schema 2 added the type-specific initial-property attributes;
            // a version 1 document carrying one is malformed (the strict
            // unknown-attribute rule rejects it rather than ignoring it).
            EnsureKnownAttributes(controlElement,
                version >= 2
                    ? [.. ControlAttributes, .. descriptors.Select(property => property.Attribute)]
                    : ControlAttributes,
                "<Control>");
            // Absent sizing attributes take the type's defaults, the same defaults the writer
            // compares against. Scope maps a missing value or "Public" to Public, and any other
            // text throws.
            var defaults = MobileControlSizing.ForType(type);
            var sizing = new MobileControlSizing
            {
                WidthMode = ParseEnumAttribute(
                    controlElement, "widthMode", defaults.WidthMode),
                HorizontalAlignment = ParseEnumAttribute(
                    controlElement, "horizontalAlignment",
                    defaults.HorizontalAlignment),
                MinimumWidth = ReadFiniteAttribute(
                    controlElement, "minimumWidth", defaults.MinimumWidth),
                MaximumWidth = ReadFiniteAttribute(
                    controlElement, "maximumWidth", defaults.MaximumWidth),
                PreferredWidth = ReadOptionalFiniteAttribute(
                    controlElement, "preferredWidth"),
                ImageMaximumHeight = ReadOptionalFiniteAttribute(
                    controlElement, "imageMaximumHeight")
            };
            var control = new MobileLayoutControl
            {
                Id = controlId,
                Name = name,
                Type = type,
                InstanceClass = instanceClass,
                Scope = controlElement.Attribute("scope")?.Value switch
                {
                    null or "Public" => MobileControlScope.Public,
                    "Protected" => MobileControlScope.Protected,
                    "Private" => MobileControlScope.Private,
                    var unknownScope => throw MalformedException(
                        $"Control '{name}' has unknown scope '{unknownScope}'.")
                },
                Sizing = sizing,
                IsDesignerLocked =
                    controlElement.Attribute("locked")?.Value == "true"
            };
            // Absent attributes add nothing, so InitialProperties holds only the values present in
            // the XML.
            foreach (var property in descriptors)
            {
                var attributeValue = controlElement.Attribute(property.Attribute);
                if (attributeValue is null) continue;
                // A value the descriptor rejects is a malformed document,
                // not a crash.
                try
                {
                    control.InitialProperties.Add(
                        property.Name, property.Canonicalise(attributeValue.Value));
                }
                catch (FormatException ex)
                {
                    throw MalformedException($"Control '{name}': {ex.Message}");
                }
            }
            // A repeated control id is rejected rather than overwriting the earlier record.
            if (!result.Controls.TryAdd(controlId, control))
            {
                throw MalformedException($"More than one control record has ID {controlId}.");
            }
        }
        // Each queued expander must match a control record whose IsExpander is true; a plain
        // control with that id is rejected.
        foreach (var pending in pendingExpanders)
        {
            if (!result.Controls.TryGetValue(pending.Id, out var owner) || !owner.IsExpander)
            {
                throw MalformedException(
                    $"An <{ExpanderElement}> group item has no matching Expander control record ({pending.Id}).");
            }
            // Sizing and child ids are copied onto the owning control, completing what
            // ParseExpander gathered.
            owner.ExpanderSizing = pending.Sizing;
            owner.ExpanderChildIds.AddRange(pending.ChildIds);
        }
        // Children are placed first, so by here every membership has been
        // claimed: dropping the legacy records is now safe.
        foreach (var id in legacySpinnerIds) result.RemoveControl(id);
        // Whole-document validation runs after expanders are attached and legacy records are
        // dropped.
        result.EnsureValid();
        return result;
    }

    /// <summary>
    /// A dotted instance class is a chain of identifiers, and it must not
    /// name a type of the standard Mobile catalog.
    /// </summary>
    private static string ValidateInstanceClass(string name)
    {
        // Each dot-separated segment is checked on its own: "App.Controls.Fancy" checks "App",
        // "Controls" and "Fancy", and then the full dotted name is looked up in the Mobile
        // catalog.
        if (!name.Split('.').All(TelsarenIdentifierNameRules.IsValid)
            || StdLibMetadata.MobileCatalog.ContainsType(name))
        {
            throw MalformedException("Invalid Mobile project control class '" + name + "'.");
        }
        // The input is returned unchanged, so Serialize can validate it inline.
        return name;
    }

    /// <summary>
    /// Retargets declarations after an identifier rename. Qualified aliases
    /// such as UI.Button are deliberately not mistaken for the old
    /// top-level `Button` class.
    /// </summary>
    public static bool TryRenameInstanceClass(
        string xml, string oldName, string newName, out string updatedXml)
    {
        // The output starts as the input, so on a false return the caller keeps the original text.
        updatedXml = xml;
        MobileLayoutDocument document;
        // Unreadable layout XML counts as having nothing to rename, not as an error.
        try { document = Deserialize(xml); }
        catch (MobileLayoutFormatException) { return false; }
        // Matching ignores case and must be anchored at the start: either the whole name, or the
        // name followed by a dot. With oldName "Button", "Button" and "button.Big" match, but
        // "UI.Button" does not.
        var affected = document.Controls.Values
            .Where(control =>
                string.Equals(control.InstanceClass, oldName, StringComparison.OrdinalIgnoreCase)
                || (control.InstanceClass?.StartsWith(oldName + ".",
                        StringComparison.OrdinalIgnoreCase) ?? false))
            .ToArray();
        if (affected.Length == 0) return false;
        // Only the first oldName.Length characters are replaced. For oldName "Shop" and newName
        // "Store", "shop.Cart" becomes "Store.Cart", and the rest keeps its own casing.
        foreach (var control in affected)
            control.InstanceClass = newName + control.InstanceClass![oldName.Length..];
        // Writing back through Serialize gives canonical output, and it checks the new name with
        // ValidateInstanceClass, which throws from here if the name is rejected.
        updatedXml = Serialize(document);
        return true;
    }

    /// <summary>
    /// Parses one row, registers it in document.Rows and returns its id for the caller to place.
    /// containersCloseNesting is true for rows inside a column or expander; such a row may not
    /// contain columns, which caps the depth at row, column, row.
    /// </summary>
    private static Guid ParseRow(XElement element, MobileLayoutDocument document, int version,
        bool containersCloseNesting)
    {
        EnsureKnownAttributes(element, RowAttributes, "<Row>");
        if (!Guid.TryParseExact(element.Attribute("id")?.Value, "D", out var id)
            || id == Guid.Empty)
        {
            throw MalformedException("A group references a row without a valid ID.");
        }
        var name = element.Attribute("name")?.Value ?? "";
        int? columns = null;
        var columnsText = element.Attribute("columns")?.Value;
        // An empty columns attribute is treated like a missing one and leaves the count null.
        if (columnsText is not null && columnsText.Length > 0)
        {
            // With NumberStyles.None only unsigned digits parse, so a value such as "-1" is
            // rejected.
            if (!int.TryParse(columnsText, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var count))
            {
                throw MalformedException($"The row '{name}' has a non-integer columns value '{columnsText}'.");
            }
            columns = count;
        }
        var row = new MobileLayoutRow
        {
            Id = id,
            Name = name,
            Sizing = new MobileRowSizing
            {
                Columns = columns,
                ChildSpacing = ReadFiniteAttribute(element, "childSpacing", 8),
                LineSpacing = ReadFiniteAttribute(element, "lineSpacing", 8)
            },
            IsDesignerLocked = element.Attribute("locked")?.Value == "true"
        };
        // A row holds only Column elements and plain control references.
        foreach (var child in element.Elements())
        {
            if (child.Name.LocalName == ColumnElement)
            {
                if (version < 4)
                {
                    throw MalformedException("Column containers require layout schema version 4.");
                }
                if (containersCloseNesting)
                {
                    throw MalformedException(
                        $"The row '{name}' sits inside a column or expander, so it cannot contain a column; nesting stops there.");
                }
                row.ChildIds.Add(ParseColumn(child, document, version));
                continue;
            }
            if (child.Name.LocalName != ControlElement)
            {
                throw MalformedException(
                    $"Unknown element '<{child.Name.LocalName}>' inside row '{name}'.");
            }
            EnsureKnownAttributes(child, GroupControlAttributes, "row <Control>");
            EnsureNoChildren(child, "row <Control>");
            if (!Guid.TryParseExact(child.Attribute("id")?.Value, "D", out var childId))
            {
                throw MalformedException(
                    $"The row '{name}' references a control without a valid ID.");
            }
            row.ChildIds.Add(childId);
        }
        // A row is registered after its children are parsed, so rows nested inside its columns are
        // already in Rows before it.
        if (!document.Rows.TryAdd(id, row))
        {
            throw MalformedException($"More than one row record has ID {id}.");
        }
        return id;
    }

    /// <summary>
    /// Unlike rows and columns, an expander is not registered here: its data is queued in
    /// pendingExpanders and attached to its control record once Controls has been read.
    /// </summary>
    private static Guid ParseExpander(
        XElement element, MobileLayoutDocument document, int version,
        List<(Guid Id, MobileExpanderSizing Sizing, List<Guid> ChildIds)> pendingExpanders)
    {
        EnsureKnownAttributes(element, ExpanderAttributes, "<Expander>");
        if (!Guid.TryParseExact(element.Attribute("id")?.Value, "D", out var id)
            || id == Guid.Empty)
        {
            throw MalformedException("A group references an expander without a valid ID.");
        }
        // The tuple holds the id, the sizing with childSpacing defaulting to 8, and a list that
        // collects child ids in order.
        var pending = (id, new MobileExpanderSizing
        {
            ChildSpacing = ReadFiniteAttribute(element, "childSpacing", 8)
        }, new List<Guid>());
        foreach (var child in element.Elements())
        {
            if (child.Name.LocalName == RowElement)
            {
                if (version < 3)
                {
                    throw MalformedException(
                        "Row containers require layout schema version 3.");
                }
                // Rows inside an expander get true, so they cannot contain columns.
                pending.Item3.Add(ParseRow(child, document, version, true));
                continue;
            }
            if (child.Name.LocalName == ColumnElement)
            {
                throw MalformedException(
                    "An Expander's content already is a stack, so it cannot contain a column.");
            }
            if (child.Name.LocalName == ExpanderElement)
            {
                throw MalformedException("Expanders never nest.");
            }
            if (child.Name.LocalName != ControlElement)
            {
                throw MalformedException(
                    $"Unknown element '<{child.Name.LocalName}>' inside <{ExpanderElement}>.");
            }
            EnsureKnownAttributes(child, GroupControlAttributes, "expander <Control>");
            EnsureNoChildren(child, "expander <Control>");
            if (!Guid.TryParseExact(child.Attribute("id")?.Value, "D", out var childId))
            {
                throw MalformedException(
                    "The expander references a control without a valid ID.");
            }
            pending.Item3.Add(childId);
        }
        // The id is returned for the group list, while the queued entry is resolved at the end of
        // Deserialize.
        pendingExpanders.Add(pending);
        return id;
    }

    /// <summary>
    /// Parses one column and registers it in document.Columns. Its children are rows or control
    /// references, and its spacing defaults to 8.
    /// </summary>
    private static Guid ParseColumn(
        XElement element, MobileLayoutDocument document, int version)
    {
        EnsureKnownAttributes(element, ColumnAttributes, "<Column>");
        if (!Guid.TryParseExact(element.Attribute("id")?.Value, "D", out var id)
            || id == Guid.Empty)
        {
            throw MalformedException("A row references a column without a valid ID.");
        }
        var name = element.Attribute("name")?.Value ?? "";
        var column = new MobileLayoutColumn
        {
            Id = id,
            Name = name,
            Sizing = new MobileColumnSizing
            {
                Spacing = ReadFiniteAttribute(element, "spacing", 8),
                FillHeight = element.Attribute("fillHeight")?.Value == "true"
            },
            IsDesignerLocked = element.Attribute("locked")?.Value == "true"
        };
        foreach (var child in element.Elements())
        {
            if (child.Name.LocalName == RowElement)
            {
                if (version < 4)
                {
                    throw MalformedException(
                        "Column containers require layout schema version 4.");
                }
                // Rows inside a column get true, so columns cannot nest any deeper.
                column.ChildIds.Add(ParseRow(child, document, version, true));
                continue;
            }
            if (child.Name.LocalName != ControlElement)
            {
                throw MalformedException(
                    $"Unknown element '<{child.Name.LocalName}>' inside column '{name}'.");
            }
            EnsureKnownAttributes(child, GroupControlAttributes, "column <Control>");
            EnsureNoChildren(child, "column <Control>");
            if (!Guid.TryParseExact(child.Attribute("id")?.Value, "D", out var childId))
            {
                throw MalformedException(
                    $"The column '{name}' references a control without a valid ID.");
            }
            column.ChildIds.Add(childId);
        }
        // A repeated column id is rejected instead of replacing the first column.
        if (!document.Columns.TryAdd(id, column))
        {
            throw MalformedException($"More than one column record has ID {id}.");
        }
        return id;
    }

    /// <summary>
    /// Each group id is written as a Row element when it names a row, as an Expander element when
    /// it names an expander control, and otherwise as a bare control reference. The rows lookup is
    /// tried first.
    /// </summary>
    private static XElement WriteGroup(MobileLayoutGroupSlot slot,
        IReadOnlyList<Guid> controlIds, MobileLayoutGroupSize size,
        IReadOnlyDictionary<Guid, MobileLayoutRow> rows,
        IReadOnlyDictionary<Guid, MobileLayoutColumn> columns,
        IReadOnlyDictionary<Guid, MobileLayoutControl> controls)
    {
        return new XElement(GroupElement,
            new XAttribute("slot", slot.ToString()),
            size.MinimumColumnWidth != 280
                ? new XAttribute("minimumColumnWidth", Format(size.MinimumColumnWidth)) : null,
            size.PreferredMaximumWidth != 560
                ? new XAttribute("preferredMaximumWidth", Format(size.PreferredMaximumWidth)) : null,
            controlIds.Select(id =>
                rows.TryGetValue(id, out var row) ? WriteRow(row, rows, columns)
                : controls.TryGetValue(id, out var expander) && expander.IsExpander
                    ? WriteExpander(expander, rows, columns)
                    : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Expander children are written as rows or bare references only, matching what ParseExpander
    /// accepts. childSpacing is omitted when IsDefault is true.
    /// </summary>
    private static XElement WriteExpander(MobileLayoutControl expander,
        IReadOnlyDictionary<Guid, MobileLayoutRow> rows,
        IReadOnlyDictionary<Guid, MobileLayoutColumn> columns)
    {
        return new XElement(ExpanderElement,
            new XAttribute("id", expander.Id.ToString("D")),
            expander.ExpanderSizing.IsDefault
                ? null : new XAttribute("childSpacing",
                    Format(expander.ExpanderSizing.ChildSpacing)),
            expander.ExpanderChildIds.Select(id =>
                rows.TryGetValue(id, out var row) ? WriteRow(row, rows, columns)
                : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Serialises one row, recursing into its columns. Child ids that are not
    /// columns serialise as a control element with just the id.
    /// </summary>
    private static XElement WriteRow(MobileLayoutRow row,
        IReadOnlyDictionary<Guid, MobileLayoutRow> rows,
        IReadOnlyDictionary<Guid, MobileLayoutColumn> columns)
    {
        // The columns count is written only when it is set; childSpacing and lineSpacing are
        // omitted at 8, the reader's default.
        var sizing = row.Sizing;
        return new XElement(RowElement,
            new XAttribute("id", row.Id.ToString("D")),
            new XAttribute("name", row.Name),
            sizing.Columns is { } count
                ? new XAttribute("columns", count.ToString()) : null,
            sizing.ChildSpacing != 8
                ? new XAttribute("childSpacing", Format(sizing.ChildSpacing)) : null,
            sizing.LineSpacing != 8
                ? new XAttribute("lineSpacing", Format(sizing.LineSpacing)) : null,
            row.IsDesignerLocked ? new XAttribute("locked", "true") : null,
            row.ChildIds.Select(id =>
                columns.TryGetValue(id, out var column)
                    ? WriteColumn(column, rows, columns)
                    : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Column children are written as rows, recursing through WriteRow, or as bare references.
    /// spacing is omitted at 8, and the flags appear only when true.
    /// </summary>
    private static XElement WriteColumn(MobileLayoutColumn column,
        IReadOnlyDictionary<Guid, MobileLayoutRow> rows,
        IReadOnlyDictionary<Guid, MobileLayoutColumn> columns)
    {
        var sizing = column.Sizing;
        return new XElement(ColumnElement,
            new XAttribute("id", column.Id.ToString("D")),
            new XAttribute("name", column.Name),
            sizing.Spacing != 8
                ? new XAttribute("spacing", Format(sizing.Spacing)) : null,
            sizing.FillHeight ? new XAttribute("fillHeight", "true") : null,
            column.IsDesignerLocked ? new XAttribute("locked", "true") : null,
            column.ChildIds.Select(id =>
                rows.TryGetValue(id, out var child) ? WriteRow(child, rows, columns)
                : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Exact equality: a value of 16.0 is omitted, but 16.5 is written as "16.5".
    /// </summary>
    private static XAttribute? Attr(double value, double defaultValue, string name) =>
        value == defaultValue ? null : new XAttribute(name, Format(value));

    /// <summary>
    /// Invariant decimal literal that round-trips the double.
    /// </summary>
    private static string Format(double value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a single-error exception with the same code used for XML that is not well-formed.
    /// </summary>
    private static MobileLayoutFormatException MalformedException(string message)
    {
        return new MobileLayoutFormatException([
            new MobileLayoutValidationError(
                "mob.layout.invalid-document", message)]);
    }

    /// <summary>
    /// Only direct children count, so an element of this name deeper in the tree neither satisfies
    /// nor duplicates the requirement.
    /// </summary>
    private static XElement RequireSingleElement(XElement root, string name)
    {
        var elements = root.Elements(name).ToList();
        if (elements.Count == 0) throw MalformedException($"Missing required <{name}> element.");
        if (elements.Count > 1) throw MalformedException($"The <{name}> element appears more than once.");
        return elements[0];
    }

    /// <summary>
    /// Rejects any attribute outside the known set. Layout declarations are a
    /// semantic interface, so ignoring an unknown attribute would let a typo
    /// silently produce wrong generated code.
    /// </summary>
    private static void EnsureKnownAttributes(XElement element, string[] knownNames, string description)
    {
        // Names are compared by local name only, so a namespace prefix on an otherwise known
        // attribute does not make it unknown.
        foreach (var attribute in element.Attributes())
        {
            if (!knownNames.Contains(attribute.Name.LocalName))
            {
                throw MalformedException($"Unknown attribute '{attribute.Name.LocalName}' on {description}.");
            }
        }
    }

    /// <summary>
    /// Rejects child element names outside the known set (schema-closed: a
    /// foreign or misnamed child is malformed rather than skippable).
    /// </summary>
    private static void EnsureOnlyKnownChildren(
        XElement element, string[] knownNames, string description)
    {
        // Child elements are also compared by local name only.
        foreach (var child in element.Elements())
        {
            if (!knownNames.Contains(child.Name.LocalName))
            {
                throw MalformedException(
                    $"Unknown element '<{child.Name.LocalName}>' inside {description}.");
            }
        }
    }

    /// <summary>
    /// Whitespace between tags is tolerated, but text such as &lt;Control
    /// id="…"&gt;x&lt;/Control&gt; is rejected.
    /// </summary>
    private static void EnsureNoChildren(XElement element, string description)
    {
        if (element.HasElements || !string.IsNullOrWhiteSpace(element.Value))
        {
            throw MalformedException($"{description} must not contain child content.");
        }
    }

    /// <summary>
    /// An empty attribute counts as missing and yields the default. NumberStyles.Float accepts
    /// exponents, so "1e2" reads as 100, while NaN and infinity are rejected.
    /// </summary>
    private static double ReadFiniteAttribute(XElement element, string name, double defaultValue)
    {
        var text = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(text)) return defaultValue;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value))
        {
            throw MalformedException($"The {name} value '{text}' is not a finite number.");
        }
        return value;
    }

    /// <summary>
    /// Same parsing rules as ReadFiniteAttribute, but absence yields null instead of a default.
    /// </summary>
    private static double? ReadOptionalFiniteAttribute(XElement element, string name)
    {
        var text = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(text)) return null;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value))
        {
            throw MalformedException($"The {name} value '{text}' is not a finite number.");
        }
        return value;
    }

    /// <summary>
    /// Empty or missing text yields the default, while any other text must parse into T or the
    /// document is rejected.
    /// </summary>
    private static T ParseEnumAttribute<T>(XElement element, string name, T defaultValue)
        where T : struct, Enum
    {
        var text = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(text)) return defaultValue;
        if (!Enum.TryParse(text, out T value))
        {
            throw MalformedException($"The {name} value '{text}' is not a recognised {typeof(T).Name}.");
        }
        return value;
    }
}
