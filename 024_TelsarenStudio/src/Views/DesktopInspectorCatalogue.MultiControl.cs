/*
 * Builds the inspector panel shown when several designer controls are selected at once, as one
 * method of the partial DesktopInspectorCatalogue. It resolves each control's base type and writes
 * a count header. It adds positioning rows only when every control is visual. A mixed-type
 * selection is handed to AddSharedContentRows, while a single-type selection walks a series of
 * type-name tests; each test appends a section header and rows through the AddMulti* helpers,
 * passing a getter and a setter lambda per property. Selections that are not all visual stop after
 * the type-specific rows; visual ones go on to selection colours, focus, typography and a closing
 * Appearance section. Rows appear in the order the calls are made, so moving a call moves its row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;
using Telsaren.Runtime.Packaging;

namespace Telsaren.Studio.Views
{
    /// <summary>
    /// Declarative list of every property field the inspector exposes, with the
    /// metadata each one needs: category, visibility rule, value getter/setter,
    /// type-conversion, validator, and the optional editor wire-up.
    /// </summary>
    internal sealed partial class DesktopInspectorCatalogue
    {
        #region Multi-Select

        /// <summary>
        /// When two or more controls are selected on the designer, the inspector
        /// shows a combined panel: a header, then one row per shared property.
        /// Each row reads its value from the first control and writes that same
        /// value to every selected control so the edit applies uniformly.
        /// </summary>
        private void BuildMultiControlInspector(IReadOnlyList<DesignerControlViewModel> controls)
        {
            // _sectionRole is assigned "multi" before the first header is added, so everything
            // built below happens while this shared field holds that value; this method does not
            // reset it.
            _sectionRole = "multi";

            // One resolved type string per control, in selection order, with ResolveBase given
            // _subscribedVm as well as the control. The array is reused for the sameType test, for
            // the mixed-selection rows and for the corner-radius check near the end.
            var controlTypes = controls.Select(c => ResolveBase(c, _subscribedVm)).ToArray();
            // Distinct with OrdinalIgnoreCase makes "Button" and "button" count as one type. Types
            // {Button, Button, Label} give two distinct values, so sameType is false. An empty
            // selection gives zero distinct values, which is also false.
            var sameType = controlTypes.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;

            // The header names the type only when all types match, and it takes that name from the
            // first control's ControlType rather than from the resolved string. Three Buttons read
            // "3 Buttons Selected"; a Button and a Label read "2 Controls Selected". The plural is
            // made by appending "s".
            var headerText = sameType
                ? $"{controls.Count} {controls[0].ControlType}s Selected"
                : $"{controls.Count} Controls Selected";
            AddHeader(headerText);

            // All returns true for an empty list, so positioning rows are skipped only when at
            // least one control is non-visual; the same flag decides whether the sections after
            // the type-specific block run at all.
            var allVisual = controls.All(c => c.IsVisual);
            if (allVisual)
            {
                // The two flags differ on partly nested selections. With one child control and one
                // top-level control, anyChildControl is true and allChildControls is false, so the
                // labels switch to parent-relative wording while the rows stay editable.
                var anyChildControl = controls.Any(c => c.HasParentControl);
                var allChildControls = controls.All(c => c.HasParentControl);
                // When any selected control sits inside a parent control, the inspector shows parent-relative Left/Top.
                var xLabel = anyChildControl ? "Left in Parent" : "Left";
                var yLabel = anyChildControl ? "Top in Parent" : "Top";
                AddSectionHeader("Positioning");
                // Field is given the label chosen above alongside the key. The getter rounds to
                // two decimal places for display, so an X of 12.3456 appears as 12.35, while the
                // setter assigns the edited value as received. X and Y allow negatives and are
                // disabled only when every selected control has a parent control.
                AddMultiNumericRow(Field("control.X", xLabel), controls, c => Math.Round(c.X, 2),
                    (c, v) => c.X = v, "X", allowNegative: true, isEnabled: !allChildControls);
                AddMultiNumericRow(Field("control.Y", yLabel), controls, c => Math.Round(c.Y, 2),
                    (c, v) => c.Y = v, "Y", allowNegative: true, isEnabled: !allChildControls);
                // Width and Height pass allowNegative: false, unlike X and Y, but use the same
                // two-decimal rounding and the same all-children disable rule.
                AddMultiNumericRow(Field("control.Width"), controls,
                    c => Math.Round(c.Width, 2),
                    (c, v) => c.Width = v, "Width", allowNegative: false,
                    isEnabled: !allChildControls);
                // Height follows the same rule as Width.
                AddMultiNumericRow(Field("control.Height"), controls,
                    c => Math.Round(c.Height, 2),
                    (c, v) => c.Height = v, "Height", allowNegative: false,
                    isEnabled: !allChildControls);
                // The locking widget comes after the four numeric rows and only inside the
                // all-visual block, so a selection with any non-visual control never gets it.
                AddMultiLockingWidget(controls);
            }

            // Mixed selections only get the content rows their types share.
            if (!sameType)
            {
                // AddSharedContentRows receives both the controls and the resolved type array
                // built above; nothing in the single-type block below runs for a mixed selection.
                AddSharedContentRows(controls, controlTypes);
            }
            // A single-type selection gets the full set of rows for that type.
            else
            {
            // The single-type block resolves the first control's type again rather than reading
            // controlTypes[0]. Every test below compares controlType with ==, which is
            // case-sensitive, whereas sameType ignored case, so a new type name must match the
            // exact spelling ResolveBase returns.
            var controlType = ResolveBase(controls[0], _subscribedVm);
            // isTextControl picks the first arm of an if/else-if chain that also covers markdown
            // types, VideoPlayer, PDFViewer and HTMLViewer, so at most one of those five arms
            // runs. The GroupBox and ContainerControl tests before it, and every type test after
            // the chain, are independent ifs.
            var isTextControl = DesignerControlViewModel.SupportsTextProperty(controlType);
            // GroupBox bounds BorderThickness and CornerRadius to 0–512, tighter than the 0 to
            // int.MaxValue bounds the markdown branch uses for the same properties.
            if (controlType == "GroupBox")
            {
                AddSectionHeader("Caption");
                AddMultiStringRow(Field("control.Caption"), controls, c => c.Caption, (c, v) => c.Caption = v);
                AddMultiBoolRow(Field("control.ShowCaption"), controls, c => c.ShowCaption, (c, v) => c.ShowCaption = v);
                // AddMultiColourRow takes a label and a propertyName naming the view-model colour
                // property. Here both strings match, while the shape and spinner rows further down
                // pass different ones.
                AddMultiColourRow("CaptionColour", controls, propertyName: "CaptionColour");
                AddSectionHeader("Border");
                AddMultiColourRow("BorderColour", controls, propertyName: "BorderColour");
                AddMultiBoundedIntegerRow(Field("control.BorderThickness"), controls, c => c.BorderThickness, (c, v) => c.BorderThickness = v, min: 0, max: 512);
                AddMultiBoundedIntegerRow(Field("control.CornerRadius"), controls, c => c.CornerRadius, (c, v) => c.CornerRadius = v, min: 0, max: 512);
                AddMultiBoolRow(Field("control.ClipContents"), controls, c => c.ClipContents, (c, v) => c.ClipContents = v);
            }

            // ContainerControl: show its background colour and
            // whether its children are clipped when they overflow.
            if (controlType == "ContainerControl")
            {
                AddSectionHeader("ContainerControl");
                AddMultiColourRow("BackgroundColour", controls, propertyName: "BackgroundColour");
                // ClipContents is the same property and field key the GroupBox block edits, so
                // both container kinds share one row definition.
                AddMultiBoolRow(Field("control.ClipContents"), controls, c => c.ClipContents, (c, v) => c.ClipContents = v);
            }

            if (isTextControl)
            {
                AddSectionHeader("Content");
                // Whether Text gets a multiline editor is decided once for the whole selection by
                // ShouldUseMultilineTextEditorForText, which receives every selected control
                // rather than only the first.
                AddMultiStringRow(Field("control.Text"), controls, c => c.Text, (c, v) => c.Text = v,
                    multiline: ControlInspectorView.ShouldUseMultilineTextEditorForText(controls));
                if (controlType == "Link")
                {
                    // Url passes two trailing positional arguments, false and 65536, where other
                    // string rows use named arguments or none. Link also gets a text colour row,
                    // placed after Url.
                    AddMultiStringRow(Field("control.Url"), controls, c => c.Url, (c, v) => c.Url = v, false, 65536);
                    AddMultiLabelTextColourRow("TextColour", controls);
                }
                if (controlType == "Label")
                {
                    AddMultiLabelMultilineRow("Multiline", controls);
                    AddMultiBoolRow(Field("control.Ellipsis"), controls, c => c.Ellipsis, (c, v) => c.Ellipsis = v);
                    // The combo shows FormatTextAlignment of the stored value and parses the
                    // chosen string back with ParseTextAlignment before assigning it. The choice
                    // strings from the field descriptor and the stored alignment values must
                    // therefore convert in both directions. The same pair is used for the text
                    // fields and for NumericTextField.
                    AddMultiComboRow(Field("control.TextAlignment"), controls, c => ControlInspectorView.FormatTextAlignment(c.TextAlignment), Field("control.TextAlignment").Choices.ToArray(), (c, v) => c.TextAlignment = ControlInspectorView.ParseTextAlignment(v));
                    AddMultiVerticalTextAlignmentRow(controls);
                    AddMultiLabelTextColourRow("TextColour", controls);
                }
                // Button and ToggleButton share the alignment and icon rows. Only Button gets the
                // two dialog-role rows, and only ToggleButton gets Pressed, because the unbraced
                // else covers exactly one statement.
                if (controlType == "Button" || controlType == "ToggleButton")
                {
                    if (controlType == "Button")
                    {
                        AddButtonDialogRoleRow(controls, "IsDefault");
                        AddButtonDialogRoleRow(controls, "IsCancel");
                    }
                    else
                        AddMultiBoolRow(Field("control.Pressed"), controls, c => c.Pressed, (c, v) => c.Pressed = v);
                    AddMultiComboRow(Field("control.TextAlign"), controls, c => c.TextAlign, Field("control.TextAlign").Choices.ToArray(), (c, v) => c.TextAlign = v);
                    // IconSize passes a watermark, a tooltip, two nulls and
                    // DesignerControlViewModel.ValidateButtonIconSize positionally, in the order
                    // AddMultiDoubleRow declares those optional parameters; other double rows name
                    // only the one they need.
                    AddMultiDoubleRow(Field("control.IconSize"), controls, c => c.IconSize, (c, v) => c.IconSize = v,
                        "16.0",
                        "Logical units used for both Picture and SystemSymbol content. Pictures keep their aspect ratio. Default: 16.",
                        null, null,
                        DesignerControlViewModel.ValidateButtonIconSize);
                }
                if (controlType == "TextField" || controlType == "TextArea" || controlType == "SearchField"
                    || controlType == "TagField")
                {
                    // The four editable text types use the plain PlaceholderText field key.
                    // ComboBox below writes the same PlaceholderText property through a different
                    // key, control.PlaceholderText.Placeholder, so its row is described by
                    // different field metadata.
                    AddMultiStringRow(Field("control.PlaceholderText"), controls,
                        c => c.PlaceholderText, (c, v) => c.PlaceholderText = v);
                }
                if (controlType == "ComboBox")
                {
                    AddMultiStringRow(Field("control.PlaceholderText.Placeholder"), controls,
                        c => c.PlaceholderText, (c, v) => c.PlaceholderText = v);
                }
                // ReadOnly covers the four placeholder types plus ComboBox; NumericTextField gets
                // its own ReadOnly row later in a separate block.
                if (controlType == "TextField" || controlType == "TextArea" || controlType == "SearchField"
                    || controlType == "ComboBox" || controlType == "TagField")
                {
                    AddMultiBoolRow(Field("control.ReadOnly"), controls,
                        c => c.ReadOnly, (c, v) => c.ReadOnly = v);
                }
                if (controlType == "TextField" || controlType == "TextArea" || controlType == "SearchField")
                {
                    // MaximumCharactersAllowed accepts 0 through int.MaxValue, and the watermark
                    // says 0 means unlimited. This row, alignment and text colour go to TextField,
                    // TextArea and SearchField but not to TagField or ComboBox.
                    AddMultiBoundedIntegerRow(Field("control.MaximumCharactersAllowed"), controls,
                        c => c.MaximumCharactersAllowed,
                        (c, v) => c.MaximumCharactersAllowed = v,
                        min: 0, max: int.MaxValue, singleValueWatermark: "0 = unlimited");
                    AddMultiComboRow(Field("control.TextAlignment"), controls,
                        c => ControlInspectorView.FormatTextAlignment(c.TextAlignment),
                        Field("control.TextAlignment").Choices.ToArray(),
                        (c, v) => c.TextAlignment = ControlInspectorView.ParseTextAlignment(v));
                    // Vertical alignment is added only where SupportsVerticalTextAlignmentForType
                    // allows it for this type, so it can differ among the three types this block
                    // covers.
                    if (DesignerControlViewModel.SupportsVerticalTextAlignmentForType(controlType))
                    {
                        AddMultiVerticalTextAlignmentRow(controls);
                    }
                    AddMultiLabelTextColourRow("TextColour", controls);
                }
                if (controlType == "TextArea")
                {
                    AddMultiBoolRow(Field("control.AcceptTabs"), controls, c => c.AcceptTabs, (c, v) => c.AcceptTabs = v);
                    AddMultiBoolRow(Field("control.WrapText"), controls, c => c.WrapText, (c, v) => c.WrapText = v);
                }
                if (controlType == "TextField")
                {
                    // TextField alone gets input mask, character case and password rows, appended
                    // after the rows it shares with TextArea and SearchField.
                    AddMultiStringRow(Field("control.InputMask"), controls,
                        c => c.InputMask,
                        (c, v) => c.InputMask = v);
                    AddMultiComboRow(Field("control.CharacterCase"), controls,
                        c => c.CharacterCase,
                        Field("control.CharacterCase").Choices.ToArray(),
                        (c, v) => c.CharacterCase = v);
                    AddMultiBoolRow(Field("control.Password"), controls, c => c.Password, (c, v) => c.Password = v);
                }
                if (controlType == "ComboBox")
                {
                    // ComboBox gets its own header here, so AutoComplete and Sorted sit under
                    // "ComboBox" while its placeholder and ReadOnly rows appear earlier under
                    // Content.
                    AddSectionHeader("ComboBox");
                    AddMultiBoolRow(Field("control.AutoComplete"), controls, c => c.AutoComplete, (c, v) => c.AutoComplete = v);
                    AddMultiBoolRow(Field("control.Sorted"), controls, c => c.Sorted, (c, v) => c.Sorted = v);
                }
                if (controlType == "SearchField")
                {
                    AddMultiBoolRow(Field("control.HasClearButton"), controls, c => c.HasClearButton, (c, v) => c.HasClearButton = v);
                }
                if (controlType == "TagField")
                {
                    AddSectionHeader("TagField");
                    AddMultiBoolRow(Field("control.Multiline"), controls, c => c.Multiline, (c, v) => c.Multiline = v);
                    AddMultiBoolRow(Field("control.TagsHaveCloseButton"), controls, c => c.TagsHaveCloseButton, (c, v) => c.TagsHaveCloseButton = v);
                    AddMultiBoolRow(Field("control.ParseOnComma"), controls, c => c.ParseOnComma, (c, v) => c.ParseOnComma = v);
                    AddMultiBoolRow(Field("control.AllowDuplicates"), controls, c => c.AllowDuplicates, (c, v) => c.AllowDuplicates = v);
                    // MaximumTags and SuggestionMinimumLength both accept 0 through int.MaxValue.
                    // Only the MaximumTags watermark declares 0 as unlimited; the other watermark
                    // describes a character count.
                    AddMultiBoundedIntegerRow(Field("control.MaximumTags"), controls, c => c.MaximumTags, (c, v) => c.MaximumTags = v,
                        min: 0, max: int.MaxValue, singleValueWatermark: "0 = unlimited");
                    AddMultiBoundedIntegerRow(Field("control.SuggestionMinimumLength"), controls, c => c.SuggestionMinimumLength, (c, v) => c.SuggestionMinimumLength = v,
                        min: 0, max: int.MaxValue, singleValueWatermark: "Characters before suggestions");
                    // Tag colours go through AddDesignerColourRow with a property name, the same
                    // helper the Selection section uses, rather than AddMultiColourRow.
                    AddDesignerColourRow("TagBackgroundColour", controls, "TagBackgroundColour");
                    AddDesignerColourRow("TagTextColour", controls, "TagTextColour");
                }
                if (controlType == "RadioButton")
                {
                    // RadioButton gets its group-name row before Checked, and Checked is shared
                    // with CheckBox in the next block, so reordering the blocks changes the row
                    // order.
                    AddRadioButtonGroupNameRow(controls);
                }
                if (controlType == "CheckBox" || controlType == "RadioButton")
                {
                    AddMultiBoolRow(Field("control.Checked"), controls, c => c.Checked, (c, v) => c.Checked = v);
                }
            }
            else if (DesignerControlViewModel.SupportsMarkdownTextProperty(controlType))
            {
                // Markdown types are chosen by SupportsMarkdownTextProperty rather than by a name
                // test, and only when SupportsTextProperty was false for the type, since this is
                // an else-if arm.
                AddSectionHeader("Content");
                AddMultiStringRow(Field("control.MarkdownText"), controls, c => c.MarkdownText, (c, v) => c.MarkdownText = v, multiline: true);
                AddMultiStringRow(Field("control.BasePath"), controls, c => c.BasePath, (c, v) => c.BasePath = v);
                AddSectionHeader("Behaviour");
                AddMultiBoolRow(Field("control.AllowRawHTML"), controls, c => c.AllowRawHTML, (c, v) => c.AllowRawHTML = v);
                AddMultiBoolRow(Field("control.OpenLinksInBrowser"), controls, c => c.OpenLinksInBrowser, (c, v) => c.OpenLinksInBrowser = v);
                AddMultiBoolRow(Field("control.PreserveScrollPosition"), controls, c => c.PreserveScrollPosition, (c, v) => c.PreserveScrollPosition = v);
                AddMultiBoolRow(Field("control.SelectionEnabled"), controls, c => c.SelectionEnabled, (c, v) => c.SelectionEnabled = v);
                AddMultiBoolRow(Field("control.WrapText"), controls, c => c.WrapText, (c, v) => c.WrapText = v);
                AddSectionHeader("Border");
                AddMultiBoolRow(Field("control.HasBorder"), controls, c => c.HasBorder, (c, v) => c.HasBorder = v);
                AddMultiBoundedIntegerRow(Field("control.Padding"), controls, c => c.Padding, (c, v) => c.Padding = v, min: 0, max: int.MaxValue);
                AddMultiBoundedIntegerRow(Field("control.BorderThickness"), controls, c => c.BorderThickness, (c, v) => c.BorderThickness = v, min: 0, max: int.MaxValue);
                AddMultiBoundedIntegerRow(Field("control.CornerRadius"), controls, c => c.CornerRadius, (c, v) => c.CornerRadius = v, min: 0, max: int.MaxValue);
                AddSectionHeader("Typography");
                // BaseFontSize and CodeFontSize share CoerceMarkdownFontSize, and the four heading
                // scales share CoerceMarkdownHeadingScale, so changing one coercer changes every
                // row that names it.
                AddMultiDoubleRow(Field("control.BaseFontSize"), controls, c => c.BaseFontSize,
                    (c, v) => c.BaseFontSize = v,
                    valueCoercer: ControlInspectorView.CoerceMarkdownFontSize);
                AddMultiDoubleRow(Field("control.LineSpacing"), controls, c => c.LineSpacing,
                    (c, v) => c.LineSpacing = v,
                    valueCoercer: ControlInspectorView.CoerceMarkdownLineSpacing);
                AddMultiStringRow(Field("control.CodeFontName"), controls, c => c.CodeFontName, (c, v) => c.CodeFontName = v);
                AddMultiDoubleRow(Field("control.CodeFontSize"), controls, c => c.CodeFontSize,
                    (c, v) => c.CodeFontSize = v,
                    valueCoercer: ControlInspectorView.CoerceMarkdownFontSize);
                AddMultiDoubleRow(Field("control.Heading1Scale"), controls, c => c.Heading1Scale,
                    (c, v) => c.Heading1Scale = v,
                    valueCoercer: ControlInspectorView.CoerceMarkdownHeadingScale);
                AddMultiDoubleRow(Field("control.Heading2Scale"), controls, c => c.Heading2Scale,
                    (c, v) => c.Heading2Scale = v,
                    valueCoercer: ControlInspectorView.CoerceMarkdownHeadingScale);
                AddMultiDoubleRow(Field("control.Heading3Scale"), controls, c => c.Heading3Scale,
                    (c, v) => c.Heading3Scale = v,
                    valueCoercer: ControlInspectorView.CoerceMarkdownHeadingScale);
                AddMultiDoubleRow(Field("control.Heading4Scale"), controls, c => c.Heading4Scale,
                    (c, v) => c.Heading4Scale = v,
                    valueCoercer: ControlInspectorView.CoerceMarkdownHeadingScale);
                AddSectionHeader("Colours");
                // All markdown colour rows come from this one helper, placed under the Colours
                // header added just before it.
                AddMultiMarkdownColourRows(controls);
            }
            else if (controlType == "VideoPlayer")
            {
                // VideoPlayer adds no header here; whatever sections it shows come from
                // AddVideoPlayerRows.
                AddVideoPlayerRows(controls);
            }
            else if (controlType == "PDFViewer")
            {
                AddSectionHeader("PDFViewer");
                AddMultiStringRow(Field("control.PdfResourceName"), controls, c => c.PdfResourceName, (c, v) => c.PdfResourceName = v);
                AddMultiBoolRow(Field("control.PdfShowToolbar"), controls, c => c.PdfShowToolbar, (c, v) => c.PdfShowToolbar = v);
                AddMultiBoolRow(Field("control.PdfShowDownloadButton"), controls, c => c.PdfShowDownloadButton, (c, v) => c.PdfShowDownloadButton = v);
                // PdfZoom passes through CoercePdfZoom, while PdfZoomMode offers the field
                // descriptor's choices. This method adds the two rows independently and links them
                // in no way.
                AddMultiDoubleRow(Field("control.PdfZoom"), controls, c => c.PdfZoom, (c, v) => c.PdfZoom = v,
                    valueCoercer: ControlInspectorView.CoercePdfZoom);
                AddMultiComboRow(Field("control.PdfZoomMode"), controls, c => c.PdfZoomMode,
                    Field("control.PdfZoomMode").Choices.ToArray(),
                    (c, v) => c.PdfZoomMode = v);
            }
            else if (controlType == "HTMLViewer")
            {
                AddSectionHeader("Content");
                // HTMLViewer gets Source, Html and BaseURL as string rows under Content. Of its
                // string rows, only Html and UserStyleSheet use the multiline editor.
                AddMultiStringRow(Field("control.Source"), controls, c => c.Source, (c, v) => c.Source = v);
                AddMultiStringRow(Field("control.Html"), controls, c => c.Html, (c, v) => c.Html = v, multiline: true);
                AddMultiStringRow(Field("control.BaseURL"), controls, c => c.BaseURL, (c, v) => c.BaseURL = v);
                AddSectionHeader("HTMLViewer");
                AddMultiBoolRow(Field("control.UseThemeColours"), controls, c => c.UseThemeColours, (c, v) => c.UseThemeColours = v);
                AddMultiComboRow(Field("control.DownloadPolicy"), controls,
                    c => c.DownloadPolicy,
                    Field("control.DownloadPolicy").Choices.ToArray(),
                    (c, v) => c.DownloadPolicy = v);
                AddMultiStringRow(Field("control.UserStyleSheet"), controls, c => c.UserStyleSheet, (c, v) => c.UserStyleSheet = v, multiline: true);
                AddMultiStringRow(Field("control.UserAgent"), controls, c => c.UserAgent, (c, v) => c.UserAgent = v);
                AddMultiBoolRow(Field("control.BridgeEnabled"), controls, c => c.BridgeEnabled, (c, v) => c.BridgeEnabled = v);
                AddMultiBoolRow(Field("control.OpenLinksInBrowser"), controls, c => c.OpenLinksInBrowser, (c, v) => c.OpenLinksInBrowser = v);
            }

            // From here on every type test is a separate if outside the else-if chain, so these
            // blocks run no matter which chain arm ran above.
            if (controlType == "NumericTextField")
            {
                AddSectionHeader("NumericTextField");
                // NumericTextField calls AddMultiRangeRows under its own header; ProgressBar and
                // Slider call the same helper under Range. DecimalPlaces is bounded to 0–15.
                AddMultiRangeRows(controls);
                AddMultiDoubleRow(Field("control.Increment"), controls, c => c.Increment, (c, v) => c.Increment = v,
                    valueCoercer: ControlInspectorView.CoerceNumericTextFieldIncrement);
                AddMultiBoundedIntegerRow(Field("control.DecimalPlaces"), controls, c => c.DecimalPlaces, (c, v) => c.DecimalPlaces = v,
                    min: 0, max: 15);
                AddMultiBoolRow(Field("control.UseGroupingSeparators"), controls,
                    c => c.UseGroupingSeparators, (c, v) => c.UseGroupingSeparators = v);
                AddMultiBoolRow(Field("control.HasUpDownButtons"), controls,
                    c => c.HasUpDownButtons, (c, v) => c.HasUpDownButtons = v);
                // NumericTextField adds its own placeholder, ReadOnly, alignment and text colour
                // rows because its name is in none of the type lists of the text blocks above.
                AddMultiStringRow(Field("control.PlaceholderText"), controls,
                    c => c.PlaceholderText, (c, v) => c.PlaceholderText = v);
                AddMultiBoolRow(Field("control.ReadOnly"), controls, c => c.ReadOnly, (c, v) => c.ReadOnly = v);
                AddMultiComboRow(Field("control.TextAlignment"), controls,
                    c => ControlInspectorView.FormatTextAlignment(c.TextAlignment),
                    Field("control.TextAlignment").Choices.ToArray(),
                    (c, v) => c.TextAlignment = ControlInspectorView.ParseTextAlignment(v));
                AddMultiLabelTextColourRow("TextColour", controls);
            }
            if (controlType == "RadialGauge")
            {
                // RadialGauge and MeterBar hand all their rows to dedicated helpers.
                AddRadialGaugeRows(controls);
            }
            if (controlType == "MeterBar")
            {
                AddMeterBarRows(controls);
            }
            // ProgressBar and Slider share the Range header and range rows; the two inner tests
            // then add each type's own rows after them.
            if (controlType == "ProgressBar" || controlType == "Slider")
            {
                AddSectionHeader("Range");
                AddMultiRangeRows(controls);
                if (controlType == "ProgressBar")
                {
                    AddMultiBoolRow(Field("control.Indeterminate"), controls, c => c.Indeterminate, (c, v) => c.Indeterminate = v);
                    AddMultiColourRow("BackgroundColour", controls, propertyName: "BackgroundColour");
                    AddMultiColourRow("FillColour", controls, propertyName: "FillColour");
                }
                if (controlType == "Slider")
                {
                    // TickFrequency passes through CoercePositiveDouble, while tick placement and
                    // orientation take their choices from the field descriptors.
                    AddMultiDoubleRow(Field("control.TickFrequency"), controls, c => c.TickFrequency, (c, v) => c.TickFrequency = v,
                        valueCoercer: ControlInspectorView.CoercePositiveDouble);
                    AddMultiComboRow(Field("control.TickPlacement"), controls, c => c.TickPlacement,
                        Field("control.TickPlacement").Choices.ToArray(),
                        (c, v) => c.TickPlacement = v);
                    AddMultiComboRow(Field("control.Orientation"), controls, c => c.Orientation,
                        Field("control.Orientation").Choices.ToArray(),
                        (c, v) => c.Orientation = v);
                    AddMultiBoolRow(Field("control.SnapToTicks"), controls, c => c.SnapToTicks, (c, v) => c.SnapToTicks = v);
                }
            }
            if (controlType == "Separator")
            {
                AddSectionHeader("Separator");
                AddMultiComboRow(Field("control.Orientation"), controls, c => c.Orientation,
                    Field("control.Orientation").Choices.ToArray(),
                    (c, v) => c.Orientation = v);
                // Separator and Splitter both edit Thickness but with different coercers. Splitter
                // uses a dedicated orientation row, whereas Separator uses the generic Orientation
                // combo.
                AddMultiDoubleRow(Field("control.Thickness"), controls, c => c.Thickness, (c, v) => c.Thickness = v,
                    valueCoercer: ControlInspectorView.CoerceSeparatorThickness);
            }
            if (controlType == "Splitter")
            {
                AddSectionHeader("Splitter");
                AddMultiSplitterOrientationRow(controls);
                AddMultiDoubleRow(Field("control.Thickness"), controls, c => c.Thickness, (c, v) => c.Thickness = v,
                    valueCoercer: ControlInspectorView.CoerceSplitterThickness);
                AddMultiDoubleRow(Field("control.MinimumBeforeArea"), controls, c => c.MinimumBeforeArea, (c, v) => c.MinimumBeforeArea = v,
                    valueCoercer: ControlInspectorView.CoerceSplitterMinimumArea);
                AddMultiDoubleRow(Field("control.MinimumAfterArea"), controls, c => c.MinimumAfterArea, (c, v) => c.MinimumAfterArea = v,
                    valueCoercer: ControlInspectorView.CoerceSplitterMinimumArea);
                AddMultiBoolRow(Field("control.ShowsPreview"), controls, c => c.ShowsPreview, (c, v) => c.ShowsPreview = v);
                AddMultiDoubleRow(Field("control.DragIncrement"), controls, c => c.DragIncrement, (c, v) => c.DragIncrement = v,
                    valueCoercer: ControlInspectorView.CoerceSplitterIncrement);
            }
            if (controlType == "Canvas")
            {
                AddSectionHeader("Canvas");
                // Show a single shared picker. If all selected controls agree on the
                // backdrop asset, show it; otherwise the combo appears empty (user
                // can pick to set all at once).
                var canvasBackdrops = controls.Select(c => c.BackdropImageAsset).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Because Distinct ignores case, "Sky.png" and "sky.png" count as one value and
                // the first one seen is shown. Two genuinely different assets give a count of 2
                // and an empty string.
                var sharedCanvasBackdrop = canvasBackdrops.Count == 1 ? canvasBackdrops[0] : "";
                // AddComboRow is the single-value variant, so the shared value is computed above
                // and the callback spreads the choice itself: one _view.Mutate call wraps the loop
                // that assigns v to every selected control.
                AddComboRow(Field("control.BackdropImageAsset"), sharedCanvasBackdrop, _view.GetImageAssetOptions(), v =>
                {
                    _view.Mutate(() => { foreach (var c in controls) c.BackdropImageAsset = v; });
                });
                AddMultiComboRow(Field("control.BackdropStretch"), controls, c => c.BackdropStretch,
                    Field("control.BackdropStretch").Choices.ToArray(),
                    (c, v) => c.BackdropStretch = v);
                AddMultiBoolRow(Field("control.AllowFocus"), controls, c => c.AllowFocus, (c, v) => c.AllowFocus = v);
                AddMultiBoolRow(Field("control.AllowFocusRing"), controls, c => c.AllowFocusRing, (c, v) => c.AllowFocusRing = v);
            }
            if (controlType == "GameCanvas")
            {
                AddSectionHeader("GameCanvas");
                AddMultiColourRow("BackColour", controls, propertyName: "BackColour");
                // FrameRate is passed isEnabled: false, the same flag that disables X and Y for
                // all-child selections, although a setter is still supplied.
                AddMultiNumericRow(Field("control.FrameRate"), controls, c => c.FrameRate, (c, v) => c.FrameRate = v,
                    allowNegative: false, isEnabled: false);
            }
            if (controlType == "AudioPlayer")
            {
                AddSectionHeader("AudioPlayer");
                // Volume and pan pass through CoerceDouble01 and CoercePanMinus1To1, and each
                // watermark states its range, 0.0-1.0 and -1.0-1.0.
                AddMultiDoubleRow(Field("control.AudioVolume"), controls, c => c.AudioVolume, (c, v) => c.AudioVolume = v,
                    watermark: "0.0-1.0",
                    valueCoercer: ControlInspectorView.CoerceDouble01);
                AddMultiDoubleRow(Field("control.AudioPan"), controls, c => c.AudioPan, (c, v) => c.AudioPan = v,
                    watermark: "-1.0-1.0",
                    valueCoercer: ControlInspectorView.CoercePanMinus1To1);
                AddMultiBoolRow(Field("control.AudioLoop"), controls, c => c.AudioLoop, (c, v) => c.AudioLoop = v);
            }
            if (controlType == "ScrollBox")
            {
                AddSectionHeader("ScrollBox");
                // Both content-size rows are passed allowNegative: false and isEnabled: false; the
                // scrollbar and colour rows after them carry no such flag.
                AddMultiNumericRow(Field("control.ContentWidth"), controls, c => c.ContentWidth, (c, v) => c.ContentWidth = v,
                    allowNegative: false, isEnabled: false);
                AddMultiNumericRow(Field("control.ContentHeight"), controls, c => c.ContentHeight, (c, v) => c.ContentHeight = v,
                    allowNegative: false, isEnabled: false);
                AddMultiBoolRow(Field("control.HasHorizontalScrollbar"), controls,
                    c => c.HasHorizontalScrollbar, (c, v) => c.HasHorizontalScrollbar = v);
                AddMultiBoolRow(Field("control.HasVerticalScrollbar"), controls,
                    c => c.HasVerticalScrollbar, (c, v) => c.HasVerticalScrollbar = v);
                AddMultiBoolRow(Field("control.HideUnneededScrollbars"), controls,
                    c => c.HideUnneededScrollbars, (c, v) => c.HideUnneededScrollbars = v);
                AddMultiColourRow("BackgroundColour", controls, propertyName: "BackgroundColour");
            }
            if (controlType == "Timer")
            {
                AddSectionHeader("Timer");
                // TimerInterval is another row passed isEnabled: false, while StartsAutomatically
                // stays an ordinary bool row.
                AddMultiNumericRow(Field("control.TimerInterval"), controls, c => c.TimerInterval, (c, v) => c.TimerInterval = v,
                    allowNegative: false, isEnabled: false);
                AddMultiBoolRow(Field("control.StartsAutomatically"), controls,
                    c => c.StartsAutomatically, (c, v) => c.StartsAutomatically = v);
            }

            if (controlType == "TimePicker")
            {
                AddSectionHeader("TimePicker");
                AddMultiTimePickerSelectedTimeRow(controls);
                AddMultiBoolRow(Field("control.UseSeconds"), controls,
                    c => c.UseSeconds,
                    (c, v) => c.UseSeconds = v);
                AddMultiBoolRow(Field("control.Use24HourClock"), controls,
                    c => c.Use24HourClock,
                    (c, v) => c.Use24HourClock = v);
                // MinuteIncrement is bounded to 1–59, so 0 falls outside the accepted range.
                AddMultiBoundedIntegerRow(Field("control.MinuteIncrement"), controls,
                    c => c.MinuteIncrement,
                    (c, v) => c.MinuteIncrement = v,
                    min: 1, max: 59);
            }

            if (controlType == "DateTimePicker")
            {
                AddSectionHeader("DateTimePicker");
                // DateTimePicker and Calendar both start with the locale row and both edit
                // SelectedDate through AddMultiDateRow. Calendar's display-date rows bind separate
                // Calendar* properties rather than DisplayDateStart and DisplayDateEnd.
                AddMultiLocaleRow(controls);
                AddMultiDateRow(Field("control.SelectedDate"), controls,
                    c => c.SelectedDate,
                    (c, v) => c.SelectedDate = v);
                AddMultiDateRow(Field("control.DisplayDateStart"), controls,
                    c => c.DisplayDateStart,
                    (c, v) => c.DisplayDateStart = v);
                AddMultiDateRow(Field("control.DisplayDateEnd"), controls,
                    c => c.DisplayDateEnd,
                    (c, v) => c.DisplayDateEnd = v);
                AddMultiStringRow(Field("control.Watermark"), controls,
                    c => c.Watermark,
                    (c, v) => c.Watermark = v);
            }

            if (controlType == "Calendar")
            {
                AddSectionHeader("Calendar");
                AddMultiLocaleRow(controls);
                AddMultiDateRow(Field("control.SelectedDate"), controls,
                    c => c.SelectedDate,
                    (c, v) => c.SelectedDate = v);
                AddMultiComboRow(Field("control.CalendarViewMode"), controls,
                    c => c.CalendarViewMode,
                    Field("control.CalendarViewMode").Choices.ToArray(),
                    (c, v) => c.CalendarViewMode = v);
                AddMultiDateRow(Field("control.CalendarDisplayDate"), controls,
                    c => c.CalendarDisplayDate,
                    (c, v) => c.CalendarDisplayDate = v);
                AddMultiDateRow(Field("control.CalendarDisplayDateStart"), controls,
                    c => c.CalendarDisplayDateStart,
                    (c, v) => c.CalendarDisplayDateStart = v);
                AddMultiDateRow(Field("control.CalendarDisplayDateEnd"), controls,
                    c => c.CalendarDisplayDateEnd,
                    (c, v) => c.CalendarDisplayDateEnd = v);
                // The Calendar bounds are: first day of week 0–6, work-day start hour 0–23, end
                // hour 1–24, and time-slot minutes 1–1440, which is 24 × 60. Each value is bounded
                // on its own; this method does not compare the start hour with the end hour.
                AddMultiBoundedIntegerRow(Field("control.CalendarFirstDayOfWeek"), controls,
                    c => c.CalendarFirstDayOfWeek,
                    (c, v) => c.CalendarFirstDayOfWeek = v,
                    min: 0, max: 6);
                AddMultiBoolRow(Field("control.CalendarShowWeekends"), controls,
                    c => c.CalendarShowWeekends,
                    (c, v) => c.CalendarShowWeekends = v);
                AddMultiBoundedIntegerRow(Field("control.CalendarWorkDayStartHour"), controls,
                    c => c.CalendarWorkDayStartHour,
                    (c, v) => c.CalendarWorkDayStartHour = v,
                    min: 0, max: 23);
                AddMultiBoundedIntegerRow(Field("control.CalendarWorkDayEndHour"), controls,
                    c => c.CalendarWorkDayEndHour,
                    (c, v) => c.CalendarWorkDayEndHour = v,
                    min: 1, max: 24);
                AddMultiBoundedIntegerRow(Field("control.CalendarTimeSlotMinutes"), controls,
                    c => c.CalendarTimeSlotMinutes,
                    (c, v) => c.CalendarTimeSlotMinutes = v,
                    min: 1, max: 1440);
                AddMultiBoolRow(Field("control.CalendarIsTodayHighlighted"), controls,
                    c => c.CalendarIsTodayHighlighted,
                    (c, v) => c.CalendarIsTodayHighlighted = v);
                AddMultiBoolRow(Field("control.CalendarShowTimeIndicator"), controls,
                    c => c.CalendarShowTimeIndicator,
                    (c, v) => c.CalendarShowTimeIndicator = v);
            }

            if (controlType == "ColourPicker")
            {
                AddSectionHeader("ColourPicker");
                // ColourPicker's colour row gets two extra arguments computed across the whole
                // selection, the shared selected view and the shared palette. It also asks for
                // tooltips in ExactRgbaHex mode.
                AddMultiColourRow(
                    "SelectedColour",
                    controls,
                    ControlInspectorView.GetSharedColourPickerSelectedView(controls),
                    ControlInspectorView.GetSharedColourPickerPalette(controls),
                    pickerToolTipMode: ColourPaletteToolTipMode.ExactRgbaHex,
                    propertyName: "SelectedColour");
                AddMultiBoolRow(Field("control.ShowAlpha"), controls,
                    c => c.ShowAlpha,
                    (c, v) => c.ShowAlpha = v);
                // The view and palette combos take their choices from DesignerControlViewModel
                // name lists rather than from a field descriptor's Choices.
                AddMultiComboRow(Field("control.ColourPickerSelectedView"), controls,
                    c => c.ColourPickerSelectedView,
                    DesignerControlViewModel.ColourPickerViewNames,
                    (c, v) => c.ColourPickerSelectedView = v);
                AddMultiComboRow(Field("control.ColourPickerPalette"), controls,
                    c => c.ColourPickerPalette,
                    DesignerControlViewModel.ColourPickerPaletteNames,
                    (c, v) => c.ColourPickerPalette = v);
            }

            if (controlType == "Chart")
            {
                AddSectionHeader("Chart");
                AddMultiColourRow("BackgroundColour", controls, propertyName: "BackgroundColour");
                // Chart repeats the Canvas backdrop logic. One case-insensitive distinct value is
                // shown, otherwise an empty string, and a choice is written to every chart inside
                // one Mutate call.
                var chartBackdrops = controls.Select(c => c.BackdropImageAsset).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var sharedChartBackdrop = chartBackdrops.Count == 1 ? chartBackdrops[0] : "";
                AddComboRow(Field("control.BackdropImageAsset"), sharedChartBackdrop, _view.GetImageAssetOptions(), v =>
                {
                    _view.Mutate(() => { foreach (var ch in controls) ch.BackdropImageAsset = v; });
                });
                AddMultiComboRow(Field("control.BackdropStretch"), controls, c => c.BackdropStretch,
                    Field("control.BackdropStretch").Choices.ToArray(),
                    (c, v) => c.BackdropStretch = v);
                AddMultiStringRow(Field("control.ChartTitle"), controls, c => c.ChartTitle, (c, v) => c.ChartTitle = v);
                AddMultiStringRow(Field("control.ChartSubtitle"), controls, c => c.ChartSubtitle, (c, v) => c.ChartSubtitle = v);
                // The reset command appears only when the view reports an application theme, and
                // it passes the view's ResetSelectedChartFontsToTheme method as the action.
                if (_view.HasApplicationTheme)
                {
                    AddCommandRow("chart-fonts.reset-theme", "Reset Chart Fonts to Theme", "Clear selected charts' font exceptions.", _view.ResetSelectedChartFontsToTheme);
                }
                AddMultiFontNameRow(
                    Field("control.ChartTitleFontName"),
                    controls,
                    c => ControlInspectorView.NullableFontName(c.ChartTitleFontName),
                    (c, v) => c.ChartTitleFontName = v);
                // Chart title and legend sizes wrap the stored value with NullableFontSize and
                // validate through CoerceFontSizeExceptionOrCommon with 50.0 and 24.0. The
                // typography FontSize row later calls the same method with no second argument.
                AddMultiDoubleRow(Field("control.ChartTitleFontSize"), controls, c => ControlInspectorView.NullableFontSize(c.ChartTitleFontSize), (c, v) => c.ChartTitleFontSize = v,
                    validator: d => ControlInspectorView.CoerceFontSizeExceptionOrCommon(d, 50.0));
                AddMultiFontNameRow(
                    Field("control.ChartLegendFontName"),
                    controls,
                    c => ControlInspectorView.NullableFontName(c.ChartLegendFontName),
                    (c, v) => c.ChartLegendFontName = v);
                AddMultiDoubleRow(Field("control.ChartLegendFontSize"), controls, c => ControlInspectorView.NullableFontSize(c.ChartLegendFontSize), (c, v) => c.ChartLegendFontSize = v,
                    validator: d => ControlInspectorView.CoerceFontSizeExceptionOrCommon(d, 24.0));
                AddMultiComboRow(Field("control.ChartType"), controls, c => c.ChartType, Field("control.ChartType").Choices.ToArray(), (c, v) => c.ChartType = v);
                // Clockwise rotation (0-90 degrees) for category tick labels on the
                // X-axis of Bar/Line/Scatter charts. See ControlInspectorView.CoerceChartLabelAngle.
                AddMultiDoubleRow(Field("control.ChartLabelAngle"), controls, c => c.ChartLabelAngle, (c, v) => c.ChartLabelAngle = v,
                    tooltip: "Clockwise rotation in degrees (0-90) for category labels on the X-axis of Bar, Line, and Scatter charts.",
                    valueCoercer: ControlInspectorView.CoerceChartLabelAngle);
                AddMultiBoolRow(Field("control.ShowLegend"), controls, c => c.ShowLegend, (c, v) => c.ShowLegend = v);
                AddMultiBoolRow(Field("control.ShowGrid"), controls, c => c.ShowGrid, (c, v) => c.ShowGrid = v);
                AddMultiBoolRow(Field("control.ShowValues"), controls, c => c.ShowValues, (c, v) => c.ShowValues = v);
                AddMultiBoolRow(Field("control.ShowTooltips"), controls, c => c.ShowTooltips, (c, v) => c.ShowTooltips = v);
            }
            if (controlType == "ShapeControl")
            {
                AddSectionHeader("Shape");
                // The label and the bound property are separate arguments. Shape rows label the
                // fill "FillColour" but bind "ShapeFillColour", just as Spinner labels "Colour"
                // and binds "SpinnerColour".
                AddMultiComboRow(Field("control.ShapeType"), controls, c => c.ShapeType, DesignerControlViewModel.ShapeTypeNames, (c, v) => c.ShapeType = v);
                AddMultiColourRow("FillColour", controls, propertyName: "ShapeFillColour");
                AddMultiShapeBorderColourRow(controls);
                AddMultiDoubleRow(Field("control.ShapeBorderThickness"), controls, c => c.ShapeBorderThickness, (c, v) => c.ShapeBorderThickness = v,
                    valueCoercer: ControlInspectorView.CoerceShapeBorderThickness);
                AddMultiDoubleRow(Field("control.ShapeCornerRadius"), controls, c => c.ShapeCornerRadius, (c, v) => c.ShapeCornerRadius = v,
                    valueCoercer: ControlInspectorView.CoerceShapeCornerRadius);
            }
            if (controlType == "Spinner")
            {
                AddSectionHeader("Spinner");
                AddMultiBoolRow(Field("control.SpinnerActive"), controls, c => c.SpinnerActive, (c, v) => c.SpinnerActive = v);
                AddMultiColourRow("Colour", controls, propertyName: "SpinnerColour");
            }
            if (controlType == "ImageViewer")
            {
                AddSectionHeader("ImageViewer");
                // ImageViewer uses the same shared-value and spread-to-all pattern as Canvas,
                // applied to ImageAsset.
                var imageAssets = controls.Select(c => c.ImageAsset).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var sharedImage = imageAssets.Count == 1 ? imageAssets[0] : "";
                AddComboRow(Field("control.ImageAsset"), sharedImage, _view.GetImageAssetOptions(), v =>
                {
                    _view.Mutate(() => { foreach (var ch in controls) ch.ImageAsset = v; });
                });
                AddMultiComboRow(Field("control.Stretch"), controls, c => c.Stretch,
                    Field("control.Stretch").Choices.ToArray(),
                    (c, v) => c.Stretch = v);
                AddMultiComboRow(Field("control.StretchDirection"), controls, c => c.StretchDirection,
                    Field("control.StretchDirection").Choices.ToArray(),
                    (c, v) => c.StretchDirection = v);
                AddMultiComboRow(Field("control.ImageAlignment"), controls, c => c.ImageAlignment,
                    Field("control.ImageAlignment").Choices.ToArray(),
                    (c, v) => c.ImageAlignment = v);
                AddMultiBoolRow(Field("control.HasBorder"), controls, c => c.HasBorder, (c, v) => c.HasBorder = v);
            }
            if (controlType == "ListBox")
            {
                AddSectionHeader("ListBox");
                AddMultiStringRow(Field("control.ColumnWidths"), controls, c => c.ColumnWidths, (c, v) => c.ColumnWidths = v);
                // RowHeight and HeaderHeight are passed isEnabled: false; the bool and combo rows
                // that follow carry no such flag.
                AddMultiNumericRow(Field("control.RowHeight"), controls, c => c.RowHeight, (c, v) => c.RowHeight = v, allowNegative: false, isEnabled: false);
                AddMultiNumericRow(Field("control.HeaderHeight"), controls, c => c.HeaderHeight, (c, v) => c.HeaderHeight = v, allowNegative: false, isEnabled: false);
                AddMultiBoolRow(Field("control.HasBorder"), controls, c => c.HasBorder, (c, v) => c.HasBorder = v);
                AddMultiBoolRow(Field("control.HasHeaders"), controls, c => c.HasHeaders, (c, v) => c.HasHeaders = v);
                AddMultiBoolRow(Field("control.GridLinesVisible"), controls, c => c.GridLinesVisible, (c, v) => c.GridLinesVisible = v);
                AddMultiBoolRow(Field("control.HasHorizontalScrollbar"), controls,
                    c => c.HasHorizontalScrollbar, (c, v) => c.HasHorizontalScrollbar = v);
                AddMultiBoolRow(Field("control.HasVerticalScrollbar"), controls,
                    c => c.HasVerticalScrollbar, (c, v) => c.HasVerticalScrollbar = v);
                AddMultiBoolRow(Field("control.HideUnneededScrollbars"), controls,
                    c => c.HideUnneededScrollbars, (c, v) => c.HideUnneededScrollbars = v);
                AddMultiComboRow(Field("control.SelectionMode"), controls, c => c.SelectionMode,
                    Field("control.SelectionMode").Choices.ToArray(),
                    (c, v) => c.SelectionMode = v);
                AddMultiBoolRow(Field("control.PreserveSelectionOnEmptyClick"), controls, c => c.PreserveSelectionOnEmptyClick, (c, v) => c.PreserveSelectionOnEmptyClick = v);
                AddMultiBoolRow(Field("control.ColumnSortable"), controls, c => c.ColumnSortable, (c, v) => c.ColumnSortable = v);
                AddMultiBoolRow(Field("control.ColumnSortCycleToNone"), controls,
                    c => c.ColumnSortCycleToNone, (c, v) => c.ColumnSortCycleToNone = v);
                AddMultiBoolRow(Field("control.AllowColumnReorder"), controls, c => c.AllowColumnReorder, (c, v) => c.AllowColumnReorder = v);
                AddMultiBoolRow(Field("control.AllowColumnResize"), controls, c => c.AllowColumnResize, (c, v) => c.AllowColumnResize = v);
                AddMultiBoolRow(Field("control.HoverHighlight"), controls, c => c.HoverHighlight, (c, v) => c.HoverHighlight = v);
                AddMultiBoolRow(Field("control.HighlightCurrentCell"), controls, c => c.HighlightCurrentCell, (c, v) => c.HighlightCurrentCell = v);
                AddMultiBoolRow(Field("control.AllowDragReorder"), controls,
                    c => c.AllowDragReorder, (c, v) => c.AllowDragReorder = v);
            }
            if (controlType == "TreeView")
            {
                AddSectionHeader("TreeView");
                AddMultiNumericRow(Field("control.RowHeight"), controls, c => c.RowHeight, (c, v) => c.RowHeight = v,
                    allowNegative: false, isEnabled: false);
                AddMultiComboRow(Field("control.SelectionMode"), controls, c => c.SelectionMode,
                    Field("control.SelectionMode").Choices.ToArray(),
                    (c, v) => c.SelectionMode = v);
                AddMultiBoolRow(Field("control.AllowDragReorder"), controls,
                    c => c.AllowDragReorder, (c, v) => c.AllowDragReorder = v);
            }
            if (controlType == "TabPanel")
            {
                AddSectionHeader("Tabs");
                AddMultiBoolRow(Field("control.AllowTabReordering"), controls, c => c.AllowTabReordering, (c, v) => c.AllowTabReordering = v);
                AddMultiComboRow(Field("control.TabOverflowMode"), controls, c => c.TabOverflowMode,
                    Field("control.TabOverflowMode").Choices.ToArray(),
                    (c, v) => c.TabOverflowMode = v);
                AddMultiBoolRow(Field("control.ShowCloseButtons"), controls, c => c.ShowCloseButtons, (c, v) => c.ShowCloseButtons = v);
                // The setter casts the double to int, which truncates toward zero, so 2.9 would
                // store 2; the row is also passed isEnabled: false. BorderThickness below is cast
                // the same way.
                AddMultiNumericRow(Field("control.SelectedTabIndex"), controls, c => c.SelectedTabIndex, (c, v) => c.SelectedTabIndex = (int)v,
                    allowNegative: false, isEnabled: false);
                // TabFontSize uses CoerceNullableFontSizeWithCommon with 72.0, a different coercer
                // from the one the chart and typography font rows use.
                AddMultiDoubleRow(Field("control.TabFontSize"), controls,
                    c => ControlInspectorView.NullableFontSize(c.TabFontSize),
                    (c, v) => c.TabFontSize = v,
                    validator: d => ControlInspectorView.CoerceNullableFontSizeWithCommon(d, 72.0));
                AddSectionHeader("Border");
                AddMultiBoolRow(Field("control.HasBorder"), controls, c => c.HasBorder, (c, v) => c.HasBorder = v);
                AddMultiNumericRow(Field("control.BorderThickness"), controls,
                    c => c.BorderThickness, (c, v) => c.BorderThickness = (int)v, allowNegative: false, isEnabled: false);
                AddMultiColourRow("BorderColour", controls, propertyName: "BorderColour");
            }
            if (controlType == "PagePanel")
            {
                AddSectionHeader("PagePanel");
                AddMultiNumericRow(Field("control.SelectedPanelIndex"), controls, c => c.SelectedPanelIndex, (c, v) => c.SelectedPanelIndex = (int)v,
                    allowNegative: false, isEnabled: false);
            }
            if (controlType == "RadioButtonGroup")
            {
                AddSectionHeader("RadioButtonGroup");
                AddMultiNumericRow(Field("control.RowHeight"), controls, c => c.RowHeight, (c, v) => c.RowHeight = v,
                    allowNegative: false, isEnabled: false);
                AddMultiNumericRow(Field("control.RowSpacing"), controls, c => c.RowSpacing, (c, v) => c.RowSpacing = v,
                    allowNegative: false, isEnabled: false);
                AddMultiComboRow(Field("control.Orientation"), controls, c => c.Orientation,
                    Field("control.Orientation").Choices.ToArray(),
                    (c, v) => c.Orientation = v);
            }
            if (controlType == "ComboBox" || controlType == "PopupMenu" || controlType == "RadioButtonGroup")
            {
                // ComboBox gets the header "Items", while PopupMenu and RadioButtonGroup get
                // "Rows". SelectedRowIndex allows negative values, is cast to int like the tab
                // index, and is the only row in this method given a livePropertyName.
                AddSectionHeader(controlType == "ComboBox" ? "Items" : "Rows");
                AddMultiNumericRow(Field("control.SelectedRowIndex"), controls, c => c.SelectedRowIndex,
                    (c, v) => c.SelectedRowIndex = (int)v,
                    livePropertyName: "SelectedRowIndex",
                    allowNegative: true, isEnabled: false);
            }
            } // end single-type aggregate

            // The sections below apply only when every selected control is visual.
            if (!allVisual) return;

            // This test reads each control's Type directly rather than the resolved types, and it
            // skips the Selection section when any selected control is a Label or a Timer.
            if (controls.All(c => c.Type != "Label" && c.Type != "Timer"))
            {
                AddSectionHeader("Selection");
                AddDesignerColourRow("SelectionBackground", controls, "SelectionBackground");
                AddDesignerColourRow("SelectionText", controls, "SelectionText");
            }
            // AddMultiFocusSectionIfApplicable decides for itself whether anything is added, so
            // this call needs no guard here.
            AddMultiFocusSectionIfApplicable(controls);

            // ShouldShowTypographySection receives the whole selection and decides for all of it;
            // when it returns false, no font rows are added.
            if (ControlInspectorView.ShouldShowTypographySection(controls))
            {
                AddSectionHeader("Typography");
                if (_view.HasApplicationTheme)
                {
                    AddCommandRow("typography.reset-theme", "Reset Typography to Theme", "Clear selected controls' font exceptions.", _view.ResetSelectedTypographyFontsToTheme);
                }
                // The command row above resets font size, name, bold and italic to the theme at once.
                AddMultiDoubleRow(Field("control.FontSize"), controls, c => ControlInspectorView.NullableFontSizeForEditor(c.FontSize), (c, v) => c.FontSize = v,
                    validator: d => ControlInspectorView.CoerceFontSizeExceptionOrCommon(d));
                // The FontSize and FontName getters pass the stored values through
                // ControlInspectorView helpers before the editor sees them, and the setters assign
                // what the editor returns.
                AddMultiFontNameRow(
                    Field("control.FontName"),
                    controls,
                    c => ControlInspectorView.NullableFontName(c.FontName),
                    (c, v) => c.FontName = v);
                AddMultiBoolRow(Field("control.Bold"), controls, c => c.Bold, (c, v) => c.Bold = v);
                AddMultiBoolRow(Field("control.Italic"), controls, c => c.Italic, (c, v) => c.Italic = v);
                // Underline is shown only when every selected control supports it.
                if (controls.All(c => c.SupportsUnderline))
                {
                    AddMultiBoolRow(Field("control.Underline"), controls, c => c.Underline, (c, v) => c.Underline = v);
                }
            }
            AddSectionHeader("Appearance");
            // The corner-radius row needs every resolved type to be one of these five names:
            // Button plus Chart qualifies, Button plus Label does not. The constant pattern match
            // is case-sensitive.
            if (controlTypes.All(t => t is "Button" or "ToggleButton" or "ImageViewer" or "ColourPicker" or "Chart"))
            {
                AddButtonCornerRadiusRow(controls);
            }
            // Opacity, tooltip, cursor, Enabled and Visible are added for every all-visual
            // selection, mixed or single-type, as the last rows of the panel.
            AddMultiDoubleRow(Field("control.Opacity"), controls, c => c.Opacity, (c, v) => c.Opacity = v,
                watermark: "0.0 to 1.0",
                tooltip: "Opacity from 0.0 (transparent) to 1.0 (opaque).",
                valueCoercer: ControlInspectorView.CoerceDouble01);
            AddMultiStringRow(Field("control.ToolTip"), controls, c => c.ToolTip, (c, v) => c.ToolTip = v);
            // MouseCursor choices come from ControlInspectorView.MouseCursorOptions rather than
            // from a field descriptor.
            AddMultiComboRow(Field("control.MouseCursor"), controls, c => c.MouseCursor, ControlInspectorView.MouseCursorOptions, (c, v) => c.MouseCursor = v);
            AddMultiBoolRow(Field("control.Enabled"), controls, c => c.Enabled, (c, v) => c.Enabled = v);
            AddMultiBoolRow(Field("control.Visible"), controls, c => c.Visible, (c, v) => c.Visible = v);
        }
        #endregion

    }
}
