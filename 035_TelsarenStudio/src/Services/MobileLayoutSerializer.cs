/*
 * Converts a MobileLayoutDocument to a compact XML string and back, with the reader enforcing a
 * strict schema up to version 14. Serialize validates the document, then writes root attributes,
 * Spacing, the two Groups, an optional Footer row, optional ToolbarActions and a flat Controls
 * list, leaving out values equal to their defaults. WriteGroup, WriteRow, WriteColumn and
 * WriteExpander recurse over the shared row and column tables to build the nested container tree.
 * Deserialize walks the same shape in order, checks elements and attributes against whitelists and
 * version gates, registers rows and columns as it meets them, and holds back expander data until
 * the Controls list has created the matching records. The defaults used on write and read match,
 * so an omitted attribute reads back as the value that was dropped, and every rejection surfaces
 * as a MobileLayoutFormatException with the code mob.layout.invalid-document.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Services;

/// <summary>
/// Serialises a <see cref="MobileLayoutDocument"/> to and from XML.
/// The deserialiser rejects any element or attribute it does not recognise.
/// </summary>
public static class MobileLayoutSerializer
{
    /// <summary>
    /// Element names of the schema; the reader compares them with each element's local name, and
    /// the writer uses them as unqualified names.
    /// </summary>
    private const string RootElement = "MobilePage";
    private const string SpacingElement = "Spacing";
    private const string GroupsElement = "Groups";
    private const string GroupElement = "Group";
    private const string FooterElement = "Footer";
    private const string ControlsElement = "Controls";
    private const string ControlElement = "Control";
    private const string RowElement = "Row";
    private const string ColumnElement = "Column";
    private const string SectionElement = "Section";
    private const string ExpanderElement = "Expander";
    private const string ToolbarElement = "ToolbarActions";
    private const string ActionElement = "Action";

    /// <summary>
    /// Attribute whitelists for EnsureKnownAttributes: any attribute whose local name is not in the
    /// array for its element makes Deserialize throw. The presence and format of required values
    /// such as version and id are checked separately.
    /// </summary>
    private static readonly string[] RootAttributes = ["version", "id", "header", "titleStyle"];
    private static readonly string[] SpacingAttributes =
        ["paddingTop", "paddingLeading", "paddingBottom", "paddingTrailing", "interGroupGap", "rowSpacing"];
    private static readonly string[] GroupAttributes = ["slot", "minimumColumnWidth", "preferredMaximumWidth"];
    /// <summary>
    /// Control elements inside groups, rows, columns and expanders are references that carry only
    /// an id; the control's data lives in its record under Controls.
    /// </summary>
    private static readonly string[] GroupControlAttributes = ["id"];
    private static readonly string[] RowAttributes = ["id", "name", "columns", "childSpacing", "lineSpacing", "locked"];
    private static readonly string[] ColumnAttributes = ["id", "name", "spacing", "fillHeight", "locked"];
    private static readonly string[] SectionAttributes =
        ["id", "name", "spacing", "locked", "header", "footer"];
    private static readonly string[] ExpanderAttributes = ["id", "childSpacing"];
    /// <summary>
    /// Attributes of a full Control record. From schema version 2 on, Deserialize appends the
    /// attribute names of the type's initial properties, and for Timer controls it uses a shorter
    /// list instead.
    /// </summary>
    private static readonly string[] ControlAttributes =
    [
        "id", "name", "type", "instanceClass", "scope", "widthMode", "horizontalAlignment",
        "minimumWidth", "maximumWidth", "preferredWidth", "imageMaximumHeight", "locked"
    ];

    /// <summary>Writes a layout document as a compact, culture invariant XML string.</summary>
    public static string Serialize(MobileLayoutDocument document)
    {
        // Validation runs first, so an invalid document throws before any XML is built.
        document.EnsureValid();
        // The written version is always 14, whatever version the document was read from. The
        // XElement constructor skips null content, which is how optional attributes such as header
        // and titleStyle are left out.
        var root = new XElement(RootElement,
            new XAttribute("version", 14),
            new XAttribute("id", document.PageId.ToString("D")),
            string.IsNullOrEmpty(document.Header) ? null : new XAttribute("header", document.Header),
            document.TitleStyle == MobilePageTitleStyle.Automatic
                ? null
                : new XAttribute("titleStyle", document.TitleStyle));

        // Each spacing value is written only when it differs from its default (16, or 12 for
        // rowSpacing). Deserialize supplies the same defaults for a missing attribute, so an
        // omitted value reads back unchanged.
        var spacing = document.Spacing;
        root.Add(new XElement(SpacingElement,
            Attr(spacing.PaddingTop, 16, "paddingTop"),
            Attr(spacing.PaddingLeading, 16, "paddingLeading"),
            Attr(spacing.PaddingBottom, 16, "paddingBottom"),
            Attr(spacing.PaddingTrailing, 16, "paddingTrailing"),
            Attr(spacing.InterGroupGap, 16, "interGroupGap"),
            Attr(spacing.RowSpacing, 12, "rowSpacing")));

        // Both groups are always written, Primary first, even when empty, because Deserialize
        // requires exactly two Group elements.
        root.Add(new XElement(GroupsElement,
            WriteGroup(MobileLayoutGroupSlot.Primary, document.PrimaryControlIds, document.PrimaryGroupSize,
                document.Rows, document.Columns, document.Controls),
            WriteGroup(MobileLayoutGroupSlot.Secondary, document.SecondaryControlIds,
                document.SecondaryGroupSize, document.Rows, document.Columns, document.Controls)));

        // The footer row is taken from the shared row table and written as a single Row inside
        // Footer, the only shape the reader accepts there.
        if (document.FooterRowId is { } footerRowId)
        {
            root.Add(new XElement(FooterElement,
                WriteRow(document.Rows[footerRowId], document.Rows, document.Columns)));
        }

        // The toolbar element appears when there are actions or a placement other than
        // AboveContent. Only the other placement writes the attribute, as Bottom; on read, Bottom
        // maps to BelowContent and Top to AboveContent.
        if (document.ToolbarActions.Count > 0 || document.ToolbarPlacement != MobileToolbarPlacement.AboveContent)
        {
            root.Add(new XElement(ToolbarElement,
                document.ToolbarPlacement == MobileToolbarPlacement.AboveContent
                    ? null
                    : new XAttribute("placement", "Bottom"),
                document.ToolbarActions.Select(action => new XElement(ActionElement,
                    new XAttribute("name", action.Name),
                    new XAttribute("title", action.Title),
                    new XAttribute("symbol", action.Symbol)))));
        }

        // Control records are written flat under Controls, after all containers, in the order
        // AuthoredControlsInOrder yields; the containers above refer to them only by id.
        var controlsElement = new XElement(ControlsElement);
        foreach (var control in document.AuthoredControlsInOrder())
        {
            // Sizing is compared with the per-type defaults from MobileControlSizing.ForType, the
            // same values Deserialize starts from, so only changed widths and alignment are
            // written. PreferredWidth and ImageMaximumHeight have no default and are written
            // whenever set.
            var defaults = MobileControlSizing.ForType(control.Type);
            var sizing = control.Sizing;
            // The instance class is checked again on write through ValidateInstanceClass, so an
            // invalid name throws MobileLayoutFormatException here as well.
            var element = new XElement(ControlElement,
                new XAttribute("id", control.Id.ToString("D")),
                new XAttribute("name", control.Name),
                new XAttribute("type", control.Type),
                control.InstanceClass is { } instanceClass ? new XAttribute("instanceClass", ValidateInstanceClass(instanceClass)) : null,
                control.Scope == MobileControlScope.Public ? null : new XAttribute("scope", control.Scope),
                sizing.WidthMode == defaults.WidthMode ? null : new XAttribute("widthMode", sizing.WidthMode),
                sizing.HorizontalAlignment == defaults.HorizontalAlignment
                    ? null
                    : new XAttribute("horizontalAlignment", sizing.HorizontalAlignment),
                sizing.MinimumWidth == defaults.MinimumWidth
                    ? null
                    : new XAttribute("minimumWidth", Format(sizing.MinimumWidth)),
                sizing.MaximumWidth == defaults.MaximumWidth
                    ? null
                    : new XAttribute("maximumWidth", Format(sizing.MaximumWidth)),
                sizing.PreferredWidth is { } preferred
                    ? new XAttribute("preferredWidth", Format(preferred))
                    : null,
                sizing.ImageMaximumHeight is { } maximumHeight
                    ? new XAttribute("imageMaximumHeight", Format(maximumHeight))
                    : null,
                control.IsDesignerLocked ? new XAttribute("locked", "true") : null);
            // Initial properties become attributes named by each descriptor. A value is kept when
            // its canonical form differs from the descriptor default, when a control with an
            // instance class has an explicit entry for that property, or for a TimePicker's Hour
            // and Minute when TimePickerInitialTime returns a value; otherwise the attribute is
            // dropped and the reader adds no entry for it.
            foreach (var property in MobileInitialProperties.ForType(control.Type))
            {
                string canonical = property.Canonicalise(MobileInitialProperties.ValueFor(control, property));
                // Because && binds tighter than ||, this is three alternatives, and the "Hour" or
                // "Minute" pattern applies only to property.Name.
                if (canonical != property.DefaultValue
                    || control.InstanceClass is not null && control.InitialProperties.ContainsKey(property.Name)
                    || control.Type == MobileLayoutControlType.TimePicker
                    && property.Name is "Hour" or "Minute"
                    && MobileInitialProperties.TimePickerInitialTime(control) is not null)
                {
                    element.Add(new XAttribute(property.Attribute, canonical));
                }
            }

            controlsElement.Add(element);
        }

        root.Add(controlsElement);
        // DisableFormatting gives a single line without indentation, and XElement.ToString adds no
        // XML declaration.
        return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Reads a document previously produced by <see cref="Serialize"/>. <paramref name="expectedPageId"/>
    /// lets the caller bind the document to an expected page identity; a mismatch is rejected.
    /// </summary>
    public static MobileLayoutDocument Deserialize(string xml, Guid? expectedPageId = null)
    {
        XDocument document;
        try
        {
            // LoadOptions.None drops insignificant whitespace. A parse failure is reported with
            // the same error code as every other rejection, carrying the parser's message.
            document = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (XmlException exception)
        {
            throw new MobileLayoutFormatException(
            [
                new MobileLayoutValidationError(
                    "mob.layout.invalid-document", $"The layout XML is not well-formed: {exception.Message}")
            ]);
        }

        XElement root = document.Root
            ?? throw NewMalformed("The layout XML is empty.");
        if (root.Name.LocalName != RootElement)
        {
            throw NewMalformed($"Unknown layout root '{root.Name.LocalName}'.");
        }

        EnsureKnownAttributes(root, RootAttributes, $"<{RootElement}>");
        string? versionText = root.Attribute("version")?.Value;
        // NumberStyles.None accepts digits only: "14" passes, while " 14", "+14" or "14.0" fail,
        // and a missing attribute gives null, which TryParse rejects. Versions 1 through 14 are
        // accepted, and the value then gates which features may appear.
        if (!int.TryParse(versionText, NumberStyles.None, CultureInfo.InvariantCulture, out int version)
            || version <= 0 || version > 14)
        {
            throw NewMalformed($"Unsupported layout schema version '{versionText}'.");
        }

        // The page id must use the hyphenated D format (8-4-4-4-12 hex digits, no braces) and must
        // not be the empty Guid.
        if (!Guid.TryParseExact(root.Attribute("id")?.Value, "D", out var pageId) || pageId == Guid.Empty)
        {
            throw NewMalformed("The layout document has no valid page ID.");
        }

        XAttribute? headerAttribute = root.Attribute("header");
        // Feature gates: an attribute or element introduced in a later schema version is rejected,
        // not ignored, when the document claims an earlier version. The same pattern recurs for
        // toolbar, rows, columns, expanders, sections, footer, scope, instance classes and timers.
        if (version < 6 && headerAttribute is not null)
        {
            throw NewMalformed("The page header requires layout schema version 6.");
        }

        XAttribute? titleStyleAttribute = root.Attribute("titleStyle");
        if (version < 11 && titleStyleAttribute is not null)
        {
            throw NewMalformed("The page title style requires layout schema version 11.");
        }

        // The identity check comes after the root is validated, so a malformed root reports its
        // own error before any mismatch.
        if (expectedPageId is { } expected && pageId != expected)
        {
            throw NewMalformed(
                $"The layout belongs to page {pageId}, not the expected page {expected}.");
        }

        // Spacing is required before the root's children are screened, so a missing Spacing is
        // reported even when an unknown child is also present. Spacing takes attributes only,
        // though whitespace text inside it is tolerated.
        XElement spacingElement = RequireSingleElement(root, SpacingElement);
        EnsureOnlyKnownChildren(root, [SpacingElement, GroupsElement, FooterElement, ControlsElement, ToolbarElement], $"<{RootElement}>");
        EnsureKnownAttributes(spacingElement, SpacingAttributes, $"<{SpacingElement}>");
        EnsureNoChildren(spacingElement, $"<{SpacingElement}>");
        var spacing = new MobileLayoutSpacing
        {
            PaddingTop = ReadFiniteAttribute(spacingElement, "paddingTop", 16),
            PaddingLeading = ReadFiniteAttribute(spacingElement, "paddingLeading", 16),
            PaddingBottom = ReadFiniteAttribute(spacingElement, "paddingBottom", 16),
            PaddingTrailing = ReadFiniteAttribute(spacingElement, "paddingTrailing", 16),
            InterGroupGap = ReadFiniteAttribute(spacingElement, "interGroupGap", 16),
            RowSpacing = ReadFiniteAttribute(spacingElement, "rowSpacing", 12)
        };

        // Groups may have no attributes and only Group children, and must hold exactly two of
        // them; the slot each one fills is checked in the loop below.
        XElement groupsElement = RequireSingleElement(root, GroupsElement);
        EnsureKnownAttributes(groupsElement, [], $"<{GroupsElement}>");
        EnsureOnlyKnownChildren(groupsElement, [GroupElement], $"<{GroupsElement}>");
        var groupElements = groupsElement.Elements(GroupElement).ToList();
        if (groupElements.Count != 2)
        {
            throw NewMalformed(
                $"<{GroupsElement}> must contain exactly the Primary and Secondary groups; found {groupElements.Count}.");
        }

        // The result is stamped as version 14 whatever version was read, so the next Serialize
        // writes the current schema. A missing header becomes an empty string, and title style
        // names are matched case-sensitively.
        var layoutDocument = new MobileLayoutDocument
        {
            Version = 14,
            PageId = pageId,
            Header = headerAttribute?.Value ?? "",
            TitleStyle = titleStyleAttribute?.Value switch
            {
                null or "Automatic" => MobilePageTitleStyle.Automatic,
                "Compact" => MobilePageTitleStyle.Compact,
                "Large" => MobilePageTitleStyle.Large,
                _ => throw NewMalformed($"Unknown page title style '{titleStyleAttribute.Value}'.")
            },
            Spacing = spacing
        };

        // The toolbar is read before the groups, once the document object exists to hold it.
        // Presence is tested first so the version gate runs before RequireSingleElement rejects
        // duplicates.
        if (root.Element(ToolbarElement) is not null)
        {
            if (version < 9)
            {
                throw NewMalformed("Toolbar actions require layout schema version 9.");
            }

            XElement toolbar = RequireSingleElement(root, ToolbarElement);
            EnsureKnownAttributes(toolbar, ["placement"], $"<{ToolbarElement}>");
            if (toolbar.Attribute("placement") is { } placementAttribute)
            {
                if (version < 10)
                {
                    throw NewMalformed("Toolbar placement requires layout schema version 10.");
                }

                // Placement uses the words Top and Bottom rather than enum names; only these two
                // values are accepted, matched case-sensitively.
                layoutDocument.ToolbarPlacement = placementAttribute.Value switch
                {
                    "Top" => MobileToolbarPlacement.AboveContent,
                    "Bottom" => MobileToolbarPlacement.BelowContent,
                    _ => throw NewMalformed("Choose Top or Bottom toolbar placement.")
                };
            }
            EnsureOnlyKnownChildren(toolbar, [ActionElement], $"<{ToolbarElement}>");
            foreach (XElement actionElement in toolbar.Elements(ActionElement))
            {
                EnsureKnownAttributes(actionElement, ["name", "title", "symbol"], $"<{ActionElement}>");
                EnsureNoChildren(actionElement, $"<{ActionElement}>");
                // A missing name, title or symbol becomes an empty string, with no check at this
                // point.
                layoutDocument.ToolbarActions.Add(new MobileToolbarAction(
                    actionElement.Attribute("name")?.Value ?? "",
                    actionElement.Attribute("title")?.Value ?? "",
                    actionElement.Attribute("symbol")?.Value ?? ""));
            }
        }

        // Expander elements sit in the groups, but their Expander control records appear only
        // later under Controls. Each expander's id, spacing and child ids wait here and are
        // attached once all control records exist.
        var pendingExpanders = new List<(Guid Id, MobileExpanderSizing Sizing, List<Guid> Children)>();

        foreach (var groupElement in groupElements)
        {
            EnsureKnownAttributes(groupElement, GroupAttributes, $"<{GroupElement}>");
            string? slotText = groupElement.Attribute("slot")?.Value;
            // The slot name is matched case-sensitively against MobileLayoutGroupSlot.
            if (!Enum.TryParse<MobileLayoutGroupSlot>(slotText, out var slot))
            {
                throw NewMalformed($"Unknown group slot '{slotText}'.");
            }

            // A second Group for a slot is caught when that slot's id list already holds entries
            // from an earlier Group.
            if (slot == MobileLayoutGroupSlot.Primary && layoutDocument.PrimaryControlIds.Count > 0
                || slot == MobileLayoutGroupSlot.Secondary && layoutDocument.SecondaryControlIds.Count > 0)
            {
                throw NewMalformed($"The {slot} group appears more than once.");
            }

            // Missing or empty group widths default to 280 and 560, the values WriteGroup leaves
            // out.
            var groupSize = new MobileLayoutGroupSize
            {
                MinimumColumnWidth = ReadFiniteAttribute(groupElement, "minimumColumnWidth", 280),
                PreferredMaximumWidth = ReadFiniteAttribute(groupElement, "preferredMaximumWidth", 560)
            };
            // Top-level items go into the slot's id list in document order, whether they name a
            // row, an expander, a section or a plain control.
            var topLevelIds = slot == MobileLayoutGroupSlot.Primary
                ? layoutDocument.PrimaryControlIds
                : layoutDocument.SecondaryControlIds;

            foreach (XElement childElement in groupElement.Elements())
            {
                if (childElement.Name.LocalName == RowElement)
                {
                    if (version < 3)
                    {
                        throw NewMalformed("Row containers require layout schema version 3.");
                    }

                    // Rows at group level may contain columns, so nesting stays open (false).
                    topLevelIds.Add(ParseRow(childElement, layoutDocument, version, false));
                }
                else if (childElement.Name.LocalName == ExpanderElement)
                {
                    if (version < 5)
                    {
                        throw NewMalformed("Expander containers require layout schema version 5.");
                    }

                    topLevelIds.Add(ParseExpander(childElement, layoutDocument, version, pendingExpanders));
                }
                else if (childElement.Name.LocalName == SectionElement)
                {
                    if (version < 14)
                    {
                        throw NewMalformed($"Section containers require layout schema version {14}.");
                    }

                    // A Section is stored as a column record with Section text set, which is why
                    // ParseColumn handles it.
                    topLevelIds.Add(ParseColumn(childElement, layoutDocument, version));
                }
                else if (childElement.Name.LocalName == ColumnElement)
                {
                    // Plain columns appear only inside rows or sections' rows; a Section is the
                    // only column-like element allowed at group level.
                    throw NewMalformed("A Column cannot sit directly in a group; it lives inside a Row.");
                }
                else if (childElement.Name.LocalName == ControlElement)
                {
                    // Group-level Control elements are references: an id only, with no content.
                    EnsureKnownAttributes(childElement, GroupControlAttributes, $"group <{ControlElement}>");
                    EnsureNoChildren(childElement, $"group <{ControlElement}>");
                    if (!Guid.TryParseExact(childElement.Attribute("id")?.Value, "D", out var controlId))
                    {
                        throw NewMalformed("A group references a control without a valid ID.");
                    }

                    topLevelIds.Add(controlId);
                }
                else
                {
                    throw NewMalformed($"Unknown element '<{childElement.Name.LocalName}>' inside <{GroupElement}>.");
                }
            }

            if (slot == MobileLayoutGroupSlot.Primary)
            {
                layoutDocument.PrimaryGroupSize = groupSize;
            }
            else
            {
                layoutDocument.SecondaryGroupSize = groupSize;
            }
        }

        // The footer holds exactly one Row and is parsed after the groups, so its row and any
        // nested columns go through the same duplicate-id tables.
        if (root.Element(FooterElement) is not null)
        {
            if (version < 12)
            {
                throw NewMalformed("The page footer requires layout schema version 12.");
            }

            XElement footerElement = RequireSingleElement(root, FooterElement);
            EnsureKnownAttributes(footerElement, [], $"<{FooterElement}>");
            EnsureOnlyKnownChildren(footerElement, [RowElement], $"<{FooterElement}>");
            layoutDocument.FooterRowId =
                ParseRow(RequireSingleElement(footerElement, RowElement), layoutDocument, version, false);
        }

        // Controls is required and parsed last among the root's children; each record creates the
        // control that group, row, column and expander references point to.
        XElement controlsElement = RequireSingleElement(root, ControlsElement);
        EnsureKnownAttributes(controlsElement, [], $"<{ControlsElement}>");
        EnsureOnlyKnownChildren(controlsElement, [ControlElement], $"<{ControlsElement}>");
        var removedLegacyControlIds = new List<Guid>();
        foreach (XElement controlElement in controlsElement.Elements(ControlElement))
        {
            // Records carry everything as attributes; child elements or non-whitespace text are
            // rejected.
            EnsureNoChildren(controlElement, $"<{ControlElement}>");
            if (!Guid.TryParseExact(controlElement.Attribute("id")?.Value, "D", out var controlId))
            {
                throw NewMalformed("A control record has no valid ID.");
            }

            string controlName = controlElement.Attribute("name")?.Value ?? "";
            if (version < 8 && controlElement.Attribute("scope") is not null)
            {
                throw NewMalformed("Control scope requires layout schema version 8.");
            }
            // The explicit string? conversion yields null when the attribute is absent, which
            // keeps absent and empty instanceClass apart; an empty value still goes through
            // validation.
            string? instanceClass = (string?)controlElement.Attribute("instanceClass");
            if (instanceClass is not null)
            {
                if (version < 7)
                {
                    throw NewMalformed("Project control classes require layout schema version 7.");
                }
                ValidateInstanceClass(instanceClass);
            }
            string? typeText = controlElement.Attribute("type")?.Value;
            // Type names are matched case-sensitively. The retired Spinner type is not an error:
            // its id is remembered and the record skipped, so it never enters Controls.
            if (!Enum.TryParse<MobileLayoutControlType>(typeText, out var controlType))
            {
                if (string.Equals(typeText, "Spinner", StringComparison.Ordinal))
                {
                    removedLegacyControlIds.Add(controlId);
                    continue;
                }
                throw NewMalformed($"Control '{controlName}' has unknown type '{typeText}'.");
            }
            if (controlType == MobileLayoutControlType.Timer && version < 13)
            {
                throw NewMalformed("Timer components require layout schema version 13.");
            }
            // Timers accept only id, name, type and scope among record attributes, so their sizing
            // comes from the type defaults. From version 2 on, each initial property's attribute
            // name is also allowed; before that any such attribute is rejected as unknown.
            var initialDescriptors = MobileInitialProperties.ForType(controlType);
            string[] knownAttributes = controlType == MobileLayoutControlType.Timer
                ? ["id", "name", "type", "scope"]
                : ControlAttributes;
            EnsureKnownAttributes(controlElement,
                version < 2
                    ? knownAttributes
                    : [.. knownAttributes, .. initialDescriptors.Select(property => property.Attribute)],
                $"<{ControlElement}>");

            // Sizing starts from the same per-type defaults Serialize compares against. For
            // example, a control whose minimumWidth equalled its type default was written without
            // that attribute and gets the default back here.
            var startingSizing = MobileControlSizing.ForType(controlType);
            var sizing = new MobileControlSizing
            {
                WidthMode = ParseEnumAttribute(controlElement, "widthMode", startingSizing.WidthMode),
                HorizontalAlignment = ParseEnumAttribute(
                    controlElement, "horizontalAlignment", startingSizing.HorizontalAlignment),
                MinimumWidth = ReadFiniteAttribute(controlElement, "minimumWidth", startingSizing.MinimumWidth),
                MaximumWidth = ReadFiniteAttribute(controlElement, "maximumWidth", startingSizing.MaximumWidth),
                PreferredWidth = ReadOptionalFiniteAttribute(controlElement, "preferredWidth"),
                ImageMaximumHeight = ReadOptionalFiniteAttribute(controlElement, "imageMaximumHeight")
            };

            // An absent scope means Public, matching Serialize, which leaves Public out; scope
            // names are case-sensitive. locked is true only for the exact text true, so True or 1
            // read as unlocked.
            var control = new MobileLayoutControl
            {
                Id = controlId,
                Name = controlName,
                Type = controlType,
                InstanceClass = instanceClass,
                Scope = controlElement.Attribute("scope")?.Value switch
                {
                    null or "Public" => MobileControlScope.Public,
                    "Protected" => MobileControlScope.Protected,
                    "Private" => MobileControlScope.Private,
                    _ => throw NewMalformed(
                        $"Control '{controlName}' has unknown scope '{controlElement.Attribute("scope")?.Value}'.")
                },
                Sizing = sizing,
                IsDesignerLocked = controlElement.Attribute("locked")?.Value == "true"
            };
            // Present initial-property attributes are canonicalised through their descriptor, and
            // a FormatException from that step becomes a malformed-layout error naming the
            // control. Absent attributes add no entry.
            foreach (var property in initialDescriptors)
            {
                if (controlElement.Attribute(property.Attribute) is { } value)
                {
                    try
                    {
                        control.InitialProperties.Add(
                            property.Name, property.Canonicalise(value.Value));
                    }
                    catch (FormatException exception)
                    {
                        throw NewMalformed(
                            $"Control '{controlName}': {exception.Message}");
                    }
                }
            }
            // Control ids must be unique across records; TryAdd fails on the second record with
            // the same id.
            if (!layoutDocument.Controls.TryAdd(controlId, control))
            {
                throw NewMalformed($"More than one control record has ID {controlId}.");
            }
        }

        // Runs after all records exist: each waiting expander must match a control whose
        // IsExpander is true, and only then receives its sizing and child ids.
        foreach (var pending in pendingExpanders)
        {
            if (!layoutDocument.Controls.TryGetValue(pending.Id, out var expander) || !expander.IsExpander)
            {
                throw NewMalformed($"An <{ExpanderElement}> group item has no matching Expander control record ({pending.Id}).");
            }
            expander.ExpanderSizing = pending.Sizing;
            expander.ExpanderChildIds.AddRange(pending.Children);
        }

        // Legacy "Spinner" controls are removed from the document.
        foreach (var id in removedLegacyControlIds)
        {
            // Spinner ids go to RemoveControl only after expanders are attached, so every
            // container list that could reference them is already filled.
            layoutDocument.RemoveControl(id);
        }

        // The assembled document is validated as a whole before it is returned, on top of the
        // element-level checks above.
        layoutDocument.EnsureValid();
        return layoutDocument;
    }

    /// <summary>
    /// Splits the name on dots and requires each segment to pass the identifier rules, and the full
    /// name must not be a type in the standard mobile catalog. For example, App.Widgets.Card is
    /// checked as App, Widgets and Card. The name comes back unchanged so Serialize can use the
    /// call inline.
    /// </summary>
    private static string ValidateInstanceClass(string name)
    {
        if (!name.Split('.').All(Telsaren.Studio.Models.TelsarenIdentifierNameRules.IsValid)
            || Telsaren.StdLib.StdLibMetadata.MobileCatalog.ContainsType(name))
        {
            throw NewMalformed("Invalid Mobile project control class '" + name + "'.");
        }
        return name;
    }

    /// <summary>
    /// Renames project control classes inside layout XML. Matching ignores case and covers the
    /// exact name and names below it: with oldName Cards and newName Tiles, Cards becomes Tiles and
    /// cards.Hero becomes Tiles.Hero, since the first oldName.Length characters are replaced.
    /// Returns false with updatedXml equal to the input when the XML does not parse or nothing
    /// matches. The result goes through Serialize, which validates the new class name and throws if
    /// it fails.
    /// </summary>
    public static bool TryRenameInstanceClass(string xml, string oldName, string newName, out string updatedXml)
    {
        updatedXml = xml;
        MobileLayoutDocument document;
        try { document = Deserialize(xml); } catch (MobileLayoutFormatException) { return false; }
        var targets = document.Controls.Values.Where(control =>
            string.Equals(control.InstanceClass, oldName, StringComparison.OrdinalIgnoreCase)
            || (control.InstanceClass?.StartsWith(oldName + ".", StringComparison.OrdinalIgnoreCase) ?? false)).ToArray();
        if (targets.Length == 0) return false;
        foreach (var control in targets) control.InstanceClass = newName + control.InstanceClass![oldName.Length..];
        updatedXml = Serialize(document);
        return true;
    }

    /// <summary>
    /// Parses a Row, registers it in document.Rows and returns its id. containersCloseNesting is
    /// false for rows in a group, the footer or a section, and true for rows in an expander or a
    /// plain column; when true, any Column child throws. For example, in Group &gt; Row &gt; Column
    /// &gt; Row the inner Row may hold only controls.
    /// </summary>
    private static Guid ParseRow(
        XElement element, MobileLayoutDocument document, int version, bool containersCloseNesting)
    {
        EnsureKnownAttributes(element, RowAttributes, $"<{RowElement}>");
        if (!Guid.TryParseExact(element.Attribute("id")?.Value, "D", out var id) || id == Guid.Empty)
        {
            throw NewMalformed("A group references a row without a valid ID.");
        }

        string name = element.Attribute("name")?.Value ?? "";
        int? columns = null;
        string? columnsText = element.Attribute("columns")?.Value;
        // An empty columns attribute counts as absent; otherwise it must be plain digits, so "3"
        // gives 3, while "-1" or "3.0" is rejected.
        if (columnsText is { Length: > 0 })
        {
            if (!int.TryParse(columnsText, NumberStyles.None, CultureInfo.InvariantCulture, out int columnCount))
            {
                throw NewMalformed($"The row '{name}' has a non-integer columns value '{columnsText}'.");
            }
            columns = columnCount;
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

        // Children keep document order in ChildIds, and nested columns are parsed and registered
        // before this row itself.
        foreach (XElement childElement in element.Elements())
        {
            if (childElement.Name.LocalName == ColumnElement)
            {
                if (version < 4)
                {
                    throw NewMalformed("Column containers require layout schema version 4.");
                }
                if (containersCloseNesting)
                {
                    throw NewMalformed(
                        $"The row '{name}' sits inside a column or expander, so it cannot contain a column; nesting stops there.");
                }
                row.ChildIds.Add(ParseColumn(childElement, document, version));
            }
            else if (childElement.Name.LocalName == ControlElement)
            {
                EnsureKnownAttributes(childElement, GroupControlAttributes, $"row <{ControlElement}>");
                EnsureNoChildren(childElement, $"row <{ControlElement}>");
                if (!Guid.TryParseExact(childElement.Attribute("id")?.Value, "D", out var controlId))
                {
                    throw NewMalformed($"The row '{name}' references a control without a valid ID.");
                }
                row.ChildIds.Add(controlId);
            }
            else
            {
                throw NewMalformed($"Unknown element '<{childElement.Name.LocalName}>' inside row '{name}'.");
            }
        }

        // The row is added only after its children, so nested columns and rows are already in
        // their tables; a repeated row id anywhere in the document throws.
        if (!document.Rows.TryAdd(id, row))
        {
            throw NewMalformed($"More than one row record has ID {id}.");
        }

        return id;
    }

    /// <summary>
    /// Parses an Expander without touching Controls, because its control record has not been read
    /// yet; the id, spacing and children are appended to pendingExpanders for Deserialize to
    /// attach. Rows inside close nesting, while columns and nested expanders are rejected.
    /// </summary>
    private static Guid ParseExpander(
        XElement element, MobileLayoutDocument document, int version,
        List<(Guid Id, MobileExpanderSizing Sizing, List<Guid> Children)> pendingExpanders)
    {
        EnsureKnownAttributes(element, ExpanderAttributes, $"<{ExpanderElement}>");
        if (!Guid.TryParseExact(element.Attribute("id")?.Value, "D", out var id) || id == Guid.Empty)
        {
            throw NewMalformed("A group references an expander without a valid ID.");
        }

        // childSpacing defaults to 8 when missing or empty.
        var sizing = new MobileExpanderSizing { ChildSpacing = ReadFiniteAttribute(element, "childSpacing", 8) };
        var children = new List<Guid>();
        foreach (XElement childElement in element.Elements())
        {
            if (childElement.Name.LocalName == RowElement)
            {
                if (version < 3)
                {
                    throw NewMalformed("Row containers require layout schema version 3.");
                }
                children.Add(ParseRow(childElement, document, version, containersCloseNesting: true));
            }
            else if (childElement.Name.LocalName == ColumnElement)
            {
                throw NewMalformed("An Expander's content already is a stack, so it cannot contain a column.");
            }
            else if (childElement.Name.LocalName == ExpanderElement)
            {
                throw NewMalformed("Expanders never nest.");
            }
            else if (childElement.Name.LocalName == ControlElement)
            {
                EnsureKnownAttributes(childElement, GroupControlAttributes, $"expander <{ControlElement}>");
                EnsureNoChildren(childElement, $"expander <{ControlElement}>");
                if (!Guid.TryParseExact(childElement.Attribute("id")?.Value, "D", out var controlId))
                {
                    throw NewMalformed("The expander references a control without a valid ID.");
                }
                children.Add(controlId);
            }
            else
            {
                throw NewMalformed($"Unknown element '<{childElement.Name.LocalName}>' inside <{ExpanderElement}>.");
            }
        }

        pendingExpanders.Add((id, sizing, children));
        return id;
    }

    /// <summary>Parses a <c>&lt;Column&gt;</c> or <c>&lt;Section&gt;</c> element into the document.</summary>
    private static Guid ParseColumn(XElement element, MobileLayoutDocument document, int version)
    {
        // Columns and Sections share this parser and the Columns table. A Section additionally
        // accepts header and footer, stored as MobileSectionText with empty strings for missing
        // values, but does not accept fillHeight; a plain Column accepts neither header nor
        // footer.
        bool isSection = element.Name.LocalName == SectionElement;
        EnsureKnownAttributes(element, isSection ? SectionAttributes : ColumnAttributes, $"<{element.Name.LocalName}>");
        if (!Guid.TryParseExact(element.Attribute("id")?.Value, "D", out var id) || id == Guid.Empty)
        {
            throw NewMalformed("A row references a column without a valid ID.");
        }

        string name = element.Attribute("name")?.Value ?? "";
        var column = new MobileLayoutColumn
        {
            Id = id,
            Name = name,
            Sizing = new MobileColumnSizing
            {
                Spacing = ReadFiniteAttribute(element, "spacing", 8),
                FillHeight = element.Attribute("fillHeight")?.Value == "true"
            },
            IsDesignerLocked = element.Attribute("locked")?.Value == "true",
            Section = isSection
                ?
                   new MobileSectionText(element.Attribute("header")?.Value ?? "", element.Attribute("footer")?.Value ?? "")
                : null
        };

        // Children are rows or control references, kept in document order.
        foreach (XElement childElement in element.Elements())
        {
            if (childElement.Name.LocalName == RowElement)
            {
                if (version < 4)
                {
                    throw NewMalformed("Column containers require layout schema version 4.");
                }
                // A Row inside a Section may hold another Column; a Row inside a Column may not.
                column.ChildIds.Add(ParseRow(childElement, document, version, containersCloseNesting: !isSection));
            }
            else if (childElement.Name.LocalName == ControlElement)
            {
                EnsureKnownAttributes(childElement, GroupControlAttributes, $"column <{ControlElement}>");
                EnsureNoChildren(childElement, $"column <{ControlElement}>");
                if (!Guid.TryParseExact(childElement.Attribute("id")?.Value, "D", out var controlId))
                {
                    throw NewMalformed($"The column '{name}' references a control without a valid ID.");
                }
                column.ChildIds.Add(controlId);
            }
            else
            {
                throw NewMalformed($"Unknown element '<{childElement.Name.LocalName}>' inside column '{name}'.");
            }
        }

        // Registered after its children, like rows; ids must be unique across all column and
        // section records.
        if (!document.Columns.TryAdd(id, column))
        {
            throw NewMalformed($"More than one column record has ID {id}.");
        }

        return id;
    }

    /// <summary>
    /// Writes one Group. Each top-level id is resolved in order against rows, then columns
    /// (sections included), then expander controls, and any other id becomes a bare Control
    /// reference. Widths equal to 280 and 560 are omitted.
    /// </summary>
    private static XElement WriteGroup(
        MobileLayoutGroupSlot slot, IReadOnlyList<Guid> controlIds, MobileLayoutGroupSize size,
        IReadOnlyDictionary<Guid, MobileLayoutRow> rows, IReadOnlyDictionary<Guid, MobileLayoutColumn> columns,
        IReadOnlyDictionary<Guid, MobileLayoutControl> controls)
    {
        return new XElement(GroupElement,
            new XAttribute("slot", slot.ToString()),
            size.MinimumColumnWidth != 280 ? new XAttribute("minimumColumnWidth", Format(size.MinimumColumnWidth)) : null,
            size.PreferredMaximumWidth != 560 ? new XAttribute("preferredMaximumWidth", Format(size.PreferredMaximumWidth)) : null,
            controlIds.Select(id => rows.TryGetValue(id, out var row)
                ? WriteRow(row, rows, columns)
                : columns.TryGetValue(id, out var nestedColumn)
                    ? WriteColumn(nestedColumn, rows, columns)
                    : controls.TryGetValue(id, out var expander) && expander.IsExpander
                        ? WriteExpander(expander, rows, columns)
                        : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Writes an Expander with its child rows or control references; childSpacing is written only
    /// when the sizing does not report itself as default.
    /// </summary>
    private static XElement WriteExpander(
        MobileLayoutControl expander, IReadOnlyDictionary<Guid, MobileLayoutRow> rows,
        IReadOnlyDictionary<Guid, MobileLayoutColumn> columns)
    {
        return new XElement(ExpanderElement,
            new XAttribute("id", expander.Id.ToString("D")),
            expander.ExpanderSizing.IsDefault ? null : new XAttribute("childSpacing", Format(expander.ExpanderSizing.ChildSpacing)),
            expander.ExpanderChildIds.Select(id => rows.TryGetValue(id, out var row)
                ? WriteRow(row, rows, columns)
                : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Writes a Row and recurses into its columns through WriteColumn, with other child ids
    /// becoming Control references. name is always written, columns whenever set, and each spacing
    /// only when it is not 8.
    /// </summary>
    private static XElement WriteRow(
        MobileLayoutRow row, IReadOnlyDictionary<Guid, MobileLayoutRow> rows,
        IReadOnlyDictionary<Guid, MobileLayoutColumn> columns)
    {
        var sizing = row.Sizing;
        return new XElement(RowElement,
            new XAttribute("id", row.Id.ToString("D")),
            new XAttribute("name", row.Name),
            sizing.Columns is { } columnCount ? new XAttribute("columns", columnCount) : null,
            sizing.ChildSpacing != 8 ? new XAttribute("childSpacing", Format(sizing.ChildSpacing)) : null,
            sizing.LineSpacing != 8 ? new XAttribute("lineSpacing", Format(sizing.LineSpacing)) : null,
            row.IsDesignerLocked ? new XAttribute("locked", "true") : null,
            row.ChildIds.Select(id => columns.TryGetValue(id, out var column)
                ? WriteColumn(column, rows, columns)
                : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Writes a column record as Section when IsSection is set and as Column otherwise, recursing
    /// into child rows through WriteRow. Header and footer are written only when non-empty,
    /// matching the empty-string defaults on read.
    /// </summary>
    private static XElement WriteColumn(
        MobileLayoutColumn column, IReadOnlyDictionary<Guid, MobileLayoutRow> rows,
        IReadOnlyDictionary<Guid, MobileLayoutColumn> columns)
    {
        var sizing = column.Sizing;
        return new XElement(column.IsSection ? SectionElement : ColumnElement,
            new XAttribute("id", column.Id.ToString("D")),
            new XAttribute("name", column.Name),
            sizing.Spacing != 8 ? new XAttribute("spacing", Format(sizing.Spacing)) : null,
            sizing.FillHeight ? new XAttribute("fillHeight", "true") : null,
            column.IsDesignerLocked ? new XAttribute("locked", "true") : null,
            column.Section?.Header is { Length: > 0 } header ? new XAttribute("header", header) : null,
            column.Section?.Footer is { Length: > 0 } footer ? new XAttribute("footer", footer) : null,
            column.ChildIds.Select(id => rows.TryGetValue(id, out var row)
                ? WriteRow(row, rows, columns)
                : new XElement(ControlElement, new XAttribute("id", id.ToString("D")))));
    }

    /// <summary>
    /// Returns null for a default value so the XElement constructor skips it; the comparison is
    /// exact double equality.
    /// </summary>
    private static XAttribute? Attr(double value, double defaultValue, string name) =>
        value == defaultValue ? null : new XAttribute(name, Format(value));

    /// <summary>
    /// The invariant culture keeps a dot as decimal separator, so 12.5 is written as 12.5 on every
    /// machine, matching the invariant parsing on read.
    /// </summary>
    private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Every rejection in this class uses one error code; only the message tells the causes apart.
    /// </summary>
    private static MobileLayoutFormatException NewMalformed(string message) =>
        new([new MobileLayoutValidationError("mob.layout.invalid-document", message)]);

    /// <summary>
    /// Looks only at direct children with that name: none or more than one throws, exactly one is
    /// returned.
    /// </summary>
    private static XElement RequireSingleElement(XElement root, string name)
    {
        var elements = root.Elements(name).ToList();
        if (elements.Count == 0)
        {
            throw NewMalformed($"Missing required <{name}> element.");
        }
        if (elements.Count > 1)
        {
            throw NewMalformed($"The <{name}> element appears more than once.");
        }
        return elements[0];
    }

    /// <summary>
    /// Attributes are matched by local name against the list; missing attributes are not checked
    /// here.
    /// </summary>
    private static void EnsureKnownAttributes(XElement element, string[] knownNames, string description)
    {
        foreach (var attribute in element.Attributes())
        {
            if (!knownNames.Contains(attribute.Name.LocalName))
            {
                throw NewMalformed($"Unknown attribute '{attribute.Name.LocalName}' on {description}.");
            }
        }
    }

    /// <summary>
    /// Screens direct child elements by local name only; it neither counts them nor checks their
    /// attributes.
    /// </summary>
    private static void EnsureOnlyKnownChildren(XElement element, string[] knownNames, string description)
    {
        foreach (var child in element.Elements())
        {
            if (!knownNames.Contains(child.Name.LocalName))
            {
                throw NewMalformed($"Unknown element '<{child.Name.LocalName}>' inside {description}.");
            }
        }
    }

    /// <summary>
    /// Rejects child elements and any non-whitespace text, so an element holding only spaces or
    /// newlines passes, while one holding x fails.
    /// </summary>
    private static void EnsureNoChildren(XElement element, string description)
    {
        if (element.HasElements || !string.IsNullOrWhiteSpace(element.Value))
        {
            throw NewMalformed(description + " must not contain child content.");
        }
    }

    /// <summary>
    /// A missing or empty attribute yields the default. Otherwise the text is parsed with
    /// NumberStyles.Float in the invariant culture, which allows a sign, decimal point and exponent
    /// but no thousands separators, so "1e3" gives 1000 and "1,000" fails; NaN and infinities parse
    /// but are then rejected by IsFinite.
    /// </summary>
    private static double ReadFiniteAttribute(XElement element, string name, double defaultValue)
    {
        string? text = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(text))
        {
            return defaultValue;
        }

        if (!double.TryParse(
                text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value))
        {
            throw NewMalformed($"The {name} value '{text}' is not a finite number.");
        }
        return value;
    }

    /// <summary>
    /// Parses like ReadFiniteAttribute, but a missing or empty attribute gives null rather than a
    /// default.
    /// </summary>
    private static double? ReadOptionalFiniteAttribute(XElement element, string name)
    {
        string? text = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (!double.TryParse(
                text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value))
        {
            throw NewMalformed($"The {name} value '{text}' is not a finite number.");
        }
        return value;
    }

    /// <summary>
    /// Missing or empty text yields the default; otherwise Enum.TryParse matches case-sensitively
    /// and a failure throws with the enum type's name in the message.
    /// </summary>
    private static T ParseEnumAttribute<T>(XElement element, string name, T defaultValue)
        where T : struct, Enum
    {
        string? text = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(text))
        {
            return defaultValue;
        }

        if (!Enum.TryParse(text, out T value))
        {
            throw NewMalformed($"The {name} value '{text}' is not a recognised {typeof(T).Name}.");
        }
        return value;
    }
}
