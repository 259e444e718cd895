/*
 * Fills the inspector panel for one designer control, choosing which rows to show from the
 * control's flags and from the base type name that ResolveBase returns. BuildControlInspector sets
 * the section role, adds a header, then calls the Add* row helpers in a fixed sequence. Each
 * editable row gets a callback that goes through the local Setter to
 * _subscribedVm.ApplyDesignerControlEdit for the inspected control. Identity and geometry come
 * first, then per-type sections, selection colours and custom behaviour sections. Focus,
 * typography and appearance rows follow only for visual controls that can be placed on a window.
 */
using System.Collections.ObjectModel;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Telsaren.Studio.Views;

internal sealed partial class DesktopInspectorCatalogue
{
    /// <summary>
    /// Reads the control's current values once, while building, and hands each row a lambda that
    /// writes one property back. Most sections test the resolved base type name with ordinal,
    /// case-sensitive string matching, so a name spelled in other letter case matches none of those
    /// blocks. Several types get rows from more than one block. A ComboBox, for example, gets
    /// placeholder and read-only rows under Content, its own ComboBox section, and later an Items
    /// section.
    /// </summary>
    private void BuildControlInspector(DesignerControlViewModel control)
    {
        // Every row's edit goes to the inspected control, as one undoable step.
        void Setter(Action<DesignerControlViewModel> change) => _subscribedVm.ApplyDesignerControlEdit(control, change);

        // Stored before the header and any row are added, so the role is already set while every
        // helper below runs.
        _sectionRole = "control";
        // The header shows the control's type and adds the base type in brackets only when the two
        // differ. A ControlType of "Button" with base "Button" gives "Button", while "OkButton"
        // based on "Button" gives "OkButton (Button)". The comparison is ordinal and
        // case-sensitive.
        AddHeader(control.ControlType == control.BaseControlType
            ? control.ControlType
            : $"{control.ControlType} ({control.BaseControlType})");

        AddSectionHeader("Identity");
        // The name is edited on a single line, and the row is also given "Name" as its live
        // property name.
        AddStringRow(Field("control.Name"), control.Name, value => Setter(child => child.Name = value), multiline: false, livePropertyName: "Name");
        // Non-visual controls and components skip this row; every other control gets it.
        if (!control.IsNonVisual && !control.IsComponent)
            AddDesignerSuperRow(control);
        // The allowed scope values come from the Choices of the catalogue field for
        // "control.Scope", which is looked up a second time for the list.
        AddComboRow(Field("control.Scope"), control.Scope, Field("control.Scope").Choices.ToArray(),
            value => Setter(child => child.Scope = value));
        // Parent rows need both a hosted child and a subscribed view model, because the parent is
        // found by searching _subscribedVm.DesignerControls.
        if (control.IsHostedChild && _subscribedVm is not null)
        {
            // The parent is the first control named by this control's ParentControlName, compared
            // case-insensitively. If none has that name, neither parent row is added.
            var parent = _subscribedVm.DesignerControls.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, control.ParentControlName, StringComparison.OrdinalIgnoreCase));
            // A panel container parent gets a description of the current panel and possibly a move
            // combo. A ContainerControl or GroupBox parent only gets its name, in the else branch.
            if (parent is not null && DesignerControlViewModel.IsPanelContainerType(parent.BaseControlType))
            {
                // panelOptions is indexed by ParentTabIndex, both for the label shown in the
                // read-only row and for the move combo's initial value.
                var panelOptions = ControlInspectorView.GetPanelMoveOptions(parent);
                // Only a PagePanel parent is called a panel; every other panel container type is
                // labelled a tab.
                var panelLabel = parent.BaseControlType == "PagePanel" ? "Panel" : "Tab";
                // An in-range index shows that option's label, and any other index falls back to
                // the bare number. Take a parent "Tabs1" with three options: index 1 shows "Tabs1
                // → " followed by the second option, while index 5 shows "Tabs1 → Tab 5".
                var currentPanel = control.ParentTabIndex >= 0 && control.ParentTabIndex < panelOptions.Length
                    ? $"{parent.Name} → {panelOptions[control.ParentTabIndex]}"
                    : $"{parent.Name} → {panelLabel} {control.ParentTabIndex}";
                // The row is read-only, so the current panel is shown even when no move is
                // possible.
                AddReadOnlyRow("host.parent-panel", $"Parent {panelLabel}", currentPanel);
                // The move combo needs a second option to move to. It also needs a valid current
                // index, because its initial value is read as panelOptions[ParentTabIndex]. With
                // an out-of-range index only the read-only row appears.
                if (panelOptions.Length > 1 && control.ParentTabIndex >= 0 && control.ParentTabIndex < panelOptions.Length)
                {
                    // The field is built here rather than taken from the catalogue, and its label
                    // names Panel or Tab to match the parent. The chosen label is turned back into
                    // its position in panelOptions, so ParentTabIndex keeps storing an index.
                    AddComboRow(
                        new InspectorField("host.move-panel", "ParentTabIndex", $"Move to {panelLabel}", null, null),
                        panelOptions[control.ParentTabIndex],
                        panelOptions,
                        selected => Setter(child => child.ParentTabIndex = panelOptions.ToList().IndexOf(selected)));
                }
            }
            else if (parent is not null && (parent.BaseControlType.Equals("ContainerControl", StringComparison.OrdinalIgnoreCase)
                                            || parent.BaseControlType.Equals("GroupBox", StringComparison.OrdinalIgnoreCase)))
            {
                // ContainerControl and GroupBox parents are matched case-insensitively and shown
                // by name only, with no move option.
                AddReadOnlyRow("host.parent", "Parent", parent.Name);
            }
        }
        // Geometry rows are skipped for non-visual controls and for controls that cannot be placed
        // on a window.
        if (control.CanBeAddedToWindow && !control.IsNonVisual)
        {
            // A hosted child's X and Y are labelled as offsets in its parent. Its position in
            // window terms is added separately below, when it can be worked out.
            var xLabel = control.IsHostedChild ? "Left in Parent" : "Left";
            var yLabel = control.IsHostedChild ? "Top in Parent" : "Top";
            AddSectionHeader("Positioning");
            // X and Y accept negative values, unlike Width and Height. All four rows are disabled
            // while the control is locked, with IsLocked read once as the rows are built.
            AddNumericRow(Field("control.X", xLabel), control.X, value => Setter(child => child.X = value), "X", allowNegative: true, isEnabled: !control.IsLocked);
            AddNumericRow(Field("control.Y", yLabel), control.Y, value => Setter(child => child.Y = value), "Y", allowNegative: true, isEnabled: !control.IsLocked);
            // Without a subscribed view model an empty collection is passed, so
            // TryGetWindowPosition still receives a list to search. The two window rows appear
            // only when it returns true.
            if (control.IsHostedChild && ControlInspectorView.TryGetWindowPosition(control, _subscribedVm?.DesignerControls ?? new ObservableCollection<DesignerControlViewModel>(), out var windowLeft, out var windowTop))
            {
                // The window coordinates are derived values, formatted by FormatCoordinate and
                // shown read-only rather than edited.
                AddReadOnlyRow("host.window-left", "Window Left", ControlInspectorView.FormatCoordinate(windowLeft));
                AddReadOnlyRow("host.window-top", "Window Top", ControlInspectorView.FormatCoordinate(windowTop));
            }
            AddNumericRow(Field("control.Width"), control.Width, value => Setter(child => child.Width = value), "Width", isEnabled: !control.IsLocked);
            AddNumericRow(Field("control.Height"), control.Height, value => Setter(child => child.Height = value), "Height", isEnabled: !control.IsLocked);
            // The locking widget follows the geometry rows whose enabled state depends on
            // IsLocked.
            AddLockingWidget(control);
        }

        // Every per-type section from here on compares against this resolved name rather than
        // control.BaseControlType. ResolveBase also receives the view model, which may be null.
        var baseType = ResolveBase(control, _subscribedVm);
        // When the base type supports Text, the Content branch runs and the markdown, VideoPlayer,
        // PDFViewer and HTMLViewer branches of the same if/else chain are skipped. At most one of
        // these five branches runs.
        var buildableText = DesignerControlViewModel.SupportsTextProperty(baseType);
        // A GroupBox gets caption and border rows. This block sits outside the text chain, so it
        // runs whatever that chain does.
        if (baseType == "GroupBox")
        {
            AddSectionHeader("Caption");
            AddStringRow(Field("control.Caption"), control.Caption, value => Setter(child => child.Caption = value));
            AddBoolRow(Field("control.ShowCaption"), control.ShowCaption, value => Setter(child => child.ShowCaption = value));
            // Colour rows take an InspectorTarget wrapping the control plus a property name,
            // rather than a Setter callback.
            AddDesignerColourRow("CaptionColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.CaptionColour));
            AddSectionHeader("Border");
            AddDesignerColourRow("BorderColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.BorderColour));
            // Border thickness and corner radius are both bounded to 0 through 512, and the hint
            // strings say what 0 means for each.
            AddBoundedIntegerRow(Field("control.BorderThickness"), control.BorderThickness, "0 hides the border", 0, 512, value => Setter(child => child.BorderThickness = value), "BorderThickness");
            AddBoundedIntegerRow(Field("control.CornerRadius"), control.CornerRadius, "0 = square corners", 0, 512, value => Setter(child => child.CornerRadius = value), "CornerRadius");
            AddBoolRow(Field("control.ClipContents"), control.ClipContents, value => Setter(child => child.ClipContents = value));
        }

        // ContainerControl edits ClipContents through the inherited-aware row. That row gets a
        // reader of the current value as well as the Setter callback, unlike GroupBox's plain bool
        // row.
        if (baseType == "ContainerControl")
        {
            AddSectionHeader("ContainerControl");
            AddDesignerColourRow("BackgroundColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.BackgroundColour));
            AddInheritedAwareBoolRow("ClipContents", control, nameof(DesignerControlViewModel.ClipContents),
                () => control.ClipContents,
                value => Setter(child => child.ClipContents = value));
        }

        if (buildableText)
        {
            AddSectionHeader("Content");
            // ShouldUseMultilineTextEditorForText decides, per control, whether Text gets a
            // multi-line editor.
            AddStringRow(Field("control.Text"), control.Text, value => Setter(child => child.Text = value),
                multiline: ControlInspectorView.ShouldUseMultilineTextEditorForText(control));
            // TagField entries are typed as one comma-separated Text value, so a hint row follows
            // the Text row.
            if (baseType == "TagField")
                AddHintRow("Separate entries with commas, for example alpha, beta, gamma.");
            if (baseType == "Link")
            {
                // The Url row is forced to a single line and takes 65536 as its last argument.
                // Link and Label each add the label text colour row inside their own block.
                AddStringRow(Field("control.Url"), control.Url, value => Setter(child => child.Url = value), false, null, 65536);
                AddLabelTextColourRow(control);
            }
            if (baseType == "Label")
            {
                // Label gets its own Multiline row here; TagField adds another row under the same
                // field key in the TagField section.
                AddBoolRow(Field("control.Multiline"), control.Multiline, value => Setter(child => child.Multiline = value));
                AddBoolRow(Field("control.Ellipsis"), control.Ellipsis, value => Setter(child => child.Ellipsis = value));
                // The alignment is shown through FormatTextAlignment, and a chosen label is
                // converted back with ParseTextAlignment before it is stored. The combo works with
                // labels while the control keeps its own value type. Text inputs and
                // NumericTextField use the same pair.
                AddComboRow(Field("control.TextAlignment"), ControlInspectorView.FormatTextAlignment(control.TextAlignment), Field("control.TextAlignment").Choices.ToArray(), selected => Setter(child => child.TextAlignment = ControlInspectorView.ParseTextAlignment(selected)));
                // Label always gets the vertical alignment row; text inputs get it only when
                // SupportsVerticalTextAlignmentForType accepts their type.
                AddVerticalTextAlignmentRow(control);
                AddLabelTextColourRow(control);
            }

            // Button and ToggleButton share the alignment, symbol, icon and colour rows. Only the
            // rows added first differ between them.
            if (baseType is "Button" or "ToggleButton")
            {
                if (baseType == "Button")
                {
                    // A Button gets two dialog role rows from the same helper, one for IsDefault
                    // and one for IsCancel.
                    AddButtonDialogRoleRow(new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.IsDefault));
                    AddButtonDialogRoleRow(new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.IsCancel));
                }
                else
                {
                    // A ToggleButton gets a Pressed state in place of the dialog roles.
                    AddBoolRow(Field("control.Pressed"), control.Pressed, value => Setter(child => child.Pressed = value));
                }
                AddComboRow(Field("control.TextAlign"), control.TextAlign, Field("control.TextAlign").Choices.ToArray(), value => Setter(child => child.TextAlign = value));
                AddButtonSymbolRow(control);
                // The view's image asset list is extended when the control already names an asset
                // that the list lacks, so the combo can still show the current value. For example,
                // an IconAsset of "logo.png" that is not in the list is appended at the end of a
                // new collection.
                var imageOptions = _view.GetImageAssetOptions();
                if (!string.IsNullOrEmpty(control.IconAsset) && !imageOptions.Contains(control.IconAsset))
                    imageOptions = [.. imageOptions, control.IconAsset];
                // An empty IconAsset is displayed as "(None)", and a selection is stored exactly
                // as picked.
                AddComboRow(Field("control.IconAsset"), string.IsNullOrEmpty(control.IconAsset) ? "(None)" : control.IconAsset, imageOptions, value => Setter(child => child.IconAsset = value));
                AddComboRow(Field("control.SymbolPosition"), control.SymbolPosition, Field("control.SymbolPosition").Choices.ToArray(), value => Setter(child => child.SymbolPosition = value));
                // IconSize gets "16.0" as placeholder text, an explanatory tool tip, and
                // ValidateButtonIconSize as its check.
                AddDoubleRow(Field("control.IconSize"), control.IconSize, value => Setter(child => child.IconSize = value), "16.0", "Logical units used for both Picture and SystemSymbol content. Pictures keep their aspect ratio. Default: 16.", null, DesignerControlViewModel.ValidateButtonIconSize);
                AddButtonBackgroundColourRow(control);
                // The colour rows above these two toggles are separate helpers, and the toggle decides whether the chosen colour is used at
                // all.
                AddBoolRow(Field("control.HasBackgroundColour"), control.HasBackgroundColour, value => Setter(child => { child.HasBackgroundColour = value; }));
                // The text colour follows the background's pattern: a colour row, then the toggle
                // that switches that colour on.
                AddButtonTextColourRow(control);
                AddBoolRow(Field("control.HasTextColour"), control.HasTextColour, value => Setter(child => { child.HasTextColour = value; }));
            }

            // The text-entry types share the PlaceholderText field. ComboBox edits the same
            // property under another catalogue key below.
            if (baseType is "TextField" or "TextArea" or "SearchField" or "TagField")
            {
                AddStringRow(Field("control.PlaceholderText"), control.PlaceholderText, value => Setter(child => child.PlaceholderText = value));
            }
            if (baseType == "ComboBox")
            {
                // The "control.PlaceholderText.Placeholder" key gives ComboBox its own field
                // definition while still writing PlaceholderText.
                AddStringRow(Field("control.PlaceholderText.Placeholder"), control.PlaceholderText, value => Setter(child => child.PlaceholderText = value));
            }
            // ReadOnly covers the four text inputs and ComboBox. NumericTextField adds its own
            // ReadOnly row in its section.
            if (baseType is "TextField" or "TextArea" or "SearchField" or "ComboBox" or "TagField")
                AddBoolRow(Field("control.ReadOnly"), control.ReadOnly, value => Setter(child => child.ReadOnly = value));
            if (baseType is "TextField" or "TextArea" or "SearchField")
            {
                // A value of 0 means no limit, so the bound runs from 0 to int.MaxValue rather
                // than starting at 1.
                AddBoundedIntegerRow(Field("control.MaximumCharactersAllowed"), control.MaximumCharactersAllowed, "0 = unlimited", 0, int.MaxValue, value => Setter(child => child.MaximumCharactersAllowed = value));
                AddComboRow(Field("control.TextAlignment"), ControlInspectorView.FormatTextAlignment(control.TextAlignment), Field("control.TextAlignment").Choices.ToArray(), selected => Setter(child => child.TextAlignment = ControlInspectorView.ParseTextAlignment(selected)));
                // Among TextField, TextArea and SearchField, vertical alignment is offered only
                // for the types that SupportsVerticalTextAlignmentForType accepts.
                if (DesignerControlViewModel.SupportsVerticalTextAlignmentForType(baseType))
                    AddVerticalTextAlignmentRow(control);
                AddLabelTextColourRow(control);
            }
            // Tab acceptance and text wrapping are offered for TextArea only.
            if (baseType == "TextArea")
            {
                AddBoolRow(Field("control.AcceptTabs"), control.AcceptTabs, value => Setter(child => child.AcceptTabs = value));
                AddBoolRow(Field("control.WrapText"), control.WrapText, value => Setter(child => child.WrapText = value));
            }
            // Input mask, character case and password masking are offered for TextField alone, not
            // for TextArea or SearchField.
            if (baseType == "TextField")
            {
                AddStringRow(Field("control.InputMask"), control.InputMask, value => Setter(child => child.InputMask = value));
                AddComboRow(Field("control.CharacterCase"), control.CharacterCase, Field("control.CharacterCase").Choices.ToArray(), value => Setter(child => child.CharacterCase = value));
                AddBoolRow(Field("control.Password"), control.Password, value => Setter(child => child.Password = value));
            }
            if (baseType == "ComboBox")
            {
                // ComboBox's completion and sorting rows sit here, inside the text branch; its
                // item list is edited in a later Items section.
                AddSectionHeader("ComboBox");
                AddBoolRow(Field("control.AutoComplete"), control.AutoComplete, value => Setter(child => child.AutoComplete = value));
                AddBoolRow(Field("control.Sorted"), control.Sorted, value => Setter(child => child.Sorted = value));
            }
            // Only SearchField gets the clear button toggle.
            if (baseType == "SearchField")
                AddBoolRow(Field("control.HasClearButton"), control.HasClearButton, value => Setter(child => child.HasClearButton = value));
            if (baseType == "TagField")
            {
                AddSectionHeader("TagField");
                AddBoolRow(Field("control.Multiline"), control.Multiline, value => Setter(child => child.Multiline = value));
                AddBoolRow(Field("control.TagsHaveCloseButton"), control.TagsHaveCloseButton, value => Setter(child => child.TagsHaveCloseButton = value));
                AddBoolRow(Field("control.ParseOnComma"), control.ParseOnComma, value => Setter(child => child.ParseOnComma = value));
                AddBoolRow(Field("control.AllowDuplicates"), control.AllowDuplicates, value => Setter(child => child.AllowDuplicates = value));
                // MaximumTags uses 0 for unlimited and goes up to int.MaxValue.
                // SuggestionMinimumLength also starts at 0 and counts the characters typed before
                // suggestions appear.
                AddBoundedIntegerRow(Field("control.MaximumTags"), control.MaximumTags, "0 = unlimited", 0, int.MaxValue, value => Setter(child => child.MaximumTags = value));
                AddBoundedIntegerRow(Field("control.SuggestionMinimumLength"), control.SuggestionMinimumLength, "Characters before suggestions", 0, int.MaxValue, value => Setter(child => child.SuggestionMinimumLength = value));
                AddDesignerColourRow("TagBackgroundColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.TagBackgroundColour));
                AddDesignerColourRow("TagTextColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.TagTextColour));
            }
            // RadioButton gets a group name row, then shares the Checked row with CheckBox.
            if (baseType == "RadioButton")
                AddRadioButtonGroupNameRow(new InspectorTarget<DesignerControlViewModel>(control));
            if (baseType is "CheckBox" or "RadioButton")
                AddBoolRow(Field("control.Checked"), control.Checked, value => Setter(child => child.Checked = value));
        }
        else if (DesignerControlViewModel.SupportsMarkdownTextProperty(baseType))
        {
            // Markdown rows take a getter and a setter for their property instead of a current
            // value and a Setter callback, so these helpers read and write the control through
            // those delegates.
            AddSectionHeader("Content");
            AddMarkdownStringRow(control, Field("control.MarkdownText"), child => child.MarkdownText, (child, value) => child.MarkdownText = value, multiline: true);
            AddMarkdownStringRow(control, Field("control.BasePath"), child => child.BasePath, (child, value) => child.BasePath = value);

            AddSectionHeader("Behaviour");
            AddMarkdownBoolRow(control, Field("control.AllowRawHTML"), child => child.AllowRawHTML, (child, value) => child.AllowRawHTML = value);
            AddMarkdownBoolRow(control, Field("control.OpenLinksInBrowser"), child => child.OpenLinksInBrowser, (child, value) => child.OpenLinksInBrowser = value);
            AddMarkdownBoolRow(control, Field("control.PreserveScrollPosition"), child => child.PreserveScrollPosition, (child, value) => child.PreserveScrollPosition = value);
            AddMarkdownBoolRow(control, Field("control.SelectionEnabled"), child => child.SelectionEnabled, (child, value) => child.SelectionEnabled = value);
            AddMarkdownBoolRow(control, Field("control.WrapText"), child => child.WrapText, (child, value) => child.WrapText = value);

            AddSectionHeader("Border");
            AddMarkdownBoolRow(control, Field("control.HasBorder"), child => child.HasBorder, (child, value) => child.HasBorder = value);
            // Padding, border thickness and corner radius accept any value from 0 up to
            // int.MaxValue, unlike GroupBox's 0 through 512.
            AddMarkdownIntegerRow(control, Field("control.Padding"), child => child.Padding, (child, value) => child.Padding = value, minimum: 0, maximum: int.MaxValue);
            AddMarkdownIntegerRow(control, Field("control.BorderThickness"), child => child.BorderThickness, (child, value) => child.BorderThickness = value, minimum: 0, maximum: int.MaxValue);
            AddMarkdownIntegerRow(control, Field("control.CornerRadius"), child => child.CornerRadius, (child, value) => child.CornerRadius = value, minimum: 0, maximum: int.MaxValue);

            AddSectionHeader("Typography");
            // Every numeric typography value in this section goes through the same
            // PositiveDoubleOrNaN check.
            AddMarkdownDoubleRow(control, Field("control.BaseFontSize"), child => child.BaseFontSize, (child, value) => child.BaseFontSize = value, ControlInspectorView.PositiveDoubleOrNaN);
            AddMarkdownDoubleRow(control, Field("control.LineSpacing"), child => child.LineSpacing, (child, value) => child.LineSpacing = value, ControlInspectorView.PositiveDoubleOrNaN);
            AddMarkdownStringRow(control, Field("control.CodeFontName"), child => child.CodeFontName, (child, value) => child.CodeFontName = value);
            AddMarkdownDoubleRow(control, Field("control.CodeFontSize"), child => child.CodeFontSize, (child, value) => child.CodeFontSize = value, ControlInspectorView.PositiveDoubleOrNaN);
            AddMarkdownDoubleRow(control, Field("control.Heading1Scale"), child => child.Heading1Scale, (child, value) => child.Heading1Scale = value, ControlInspectorView.PositiveDoubleOrNaN);
            AddMarkdownDoubleRow(control, Field("control.Heading2Scale"), child => child.Heading2Scale, (child, value) => child.Heading2Scale = value, ControlInspectorView.PositiveDoubleOrNaN);
            AddMarkdownDoubleRow(control, Field("control.Heading3Scale"), child => child.Heading3Scale, (child, value) => child.Heading3Scale = value, ControlInspectorView.PositiveDoubleOrNaN);
            AddMarkdownDoubleRow(control, Field("control.Heading4Scale"), child => child.Heading4Scale, (child, value) => child.Heading4Scale = value, ControlInspectorView.PositiveDoubleOrNaN);

            AddSectionHeader("Colours");
            // All the markdown colours are added together by one helper.
            AddMarkdownColourRows(control);
        }
        else if (baseType == "VideoPlayer")
        {
            // VideoPlayer rows come from a single helper that takes an InspectorTarget; no section
            // header is added here.
            AddVideoPlayerRows(new InspectorTarget<DesignerControlViewModel>(control));
        }
        else if (baseType == "PDFViewer")
        {
            AddSectionHeader("PDFViewer");
            AddStringRow(Field("control.PdfResourceName"), control.PdfResourceName, value => Setter(child => child.PdfResourceName = value));
            AddBoolRow(Field("control.PdfShowToolbar"), control.PdfShowToolbar, value => Setter(child => child.PdfShowToolbar = value));
            AddBoolRow(Field("control.PdfShowDownloadButton"), control.PdfShowDownloadButton, value => Setter(child => child.PdfShowDownloadButton = value));
            // PdfZoom is a plain double row with no check function, next to the zoom mode combo.
            AddDoubleRow(Field("control.PdfZoom"), control.PdfZoom, value => Setter(child => child.PdfZoom = value));
            AddComboRow(Field("control.PdfZoomMode"), control.PdfZoomMode, Field("control.PdfZoomMode").Choices.ToArray(), value => Setter(child => child.PdfZoomMode = value));
        }
        else if (baseType == "HTMLViewer")
        {
            AddSectionHeader("Content");
            AddStringRow(Field("control.Source"), control.Source, value => Setter(child => child.Source = value));
            // Html and UserStyleSheet get multi-line editors, while Source, BaseURL and UserAgent
            // are added without the multiline argument.
            AddStringRow(Field("control.Html"), control.Html, value => Setter(child => child.Html = value), multiline: true);
            AddStringRow(Field("control.BaseURL"), control.BaseURL, value => Setter(child => child.BaseURL = value));
            AddSectionHeader("HTMLViewer");
            AddBoolRow(Field("control.UseThemeColours"), control.UseThemeColours, value => Setter(child => child.UseThemeColours = value));
            // The download policy is normalised both for display and before storing. A stored
            // value outside the choices is shown in normalised form, and whatever is picked is
            // stored normalised too.
            AddComboRow(Field("control.DownloadPolicy"), DesignerControlViewModel.NormaliseHTMLViewerDownloadPolicy(control.DownloadPolicy), Field("control.DownloadPolicy").Choices.ToArray(), value => Setter(child => child.DownloadPolicy = DesignerControlViewModel.NormaliseHTMLViewerDownloadPolicy(value)));
            AddStringRow(Field("control.UserStyleSheet"), control.UserStyleSheet, value => Setter(child => child.UserStyleSheet = value), multiline: true);
            AddStringRow(Field("control.UserAgent"), control.UserAgent, value => Setter(child => child.UserAgent = value));
            AddBoolRow(Field("control.BridgeEnabled"), control.BridgeEnabled, value => Setter(child => child.BridgeEnabled = value));
            AddBoolRow(Field("control.OpenLinksInBrowser"), control.OpenLinksInBrowser, value => Setter(child => child.OpenLinksInBrowser = value));
        }

        // NumericTextField and every section after it are separate if statements outside the chain
        // above, so each runs whenever its own type test passes.
        if (baseType == "NumericTextField")
        {
            AddSectionHeader("NumericTextField");
            AddRangeRows(control);
            AddDoubleRow(Field("control.Increment"), control.Increment, value => Setter(child => child.Increment = value));
            // DecimalPlaces is bounded 0 through 15, using the AddBoundedIntegerRow overload that
            // takes no hint text.
            AddBoundedIntegerRow(Field("control.DecimalPlaces"), control.DecimalPlaces, 0, 15, value => Setter(child => child.DecimalPlaces = value));
            AddBoolRow(Field("control.UseGroupingSeparators"), control.UseGroupingSeparators, value => Setter(child => child.UseGroupingSeparators = value));
            AddBoolRow(Field("control.HasUpDownButtons"), control.HasUpDownButtons, value => Setter(child => child.HasUpDownButtons = value));
            AddStringRow(Field("control.PlaceholderText"), control.PlaceholderText, value => Setter(child => child.PlaceholderText = value));
            AddBoolRow(Field("control.ReadOnly"), control.ReadOnly, value => Setter(child => child.ReadOnly = value));
            AddComboRow(Field("control.TextAlignment"), ControlInspectorView.FormatTextAlignment(control.TextAlignment), Field("control.TextAlignment").Choices.ToArray(), selected => Setter(child => child.TextAlignment = ControlInspectorView.ParseTextAlignment(selected)));
            // The text colour row reuses the helper that Label and the text inputs use.
            AddLabelTextColourRow(control);
        }

        // The gauges expose their range as MinimumVal/MaximumVal/Step/Value rather than the
        // Minimum/Maximum/Increment trio the AddRangeRows helper below speaks, so they keep
        // their own per-family section.
        if (baseType == "RadialGauge")
            AddRadialGaugeRows(new InspectorTarget<DesignerControlViewModel>(control));

        // MeterBar, like RadialGauge, gets its rows from its own helper built on an
        // InspectorTarget.
        if (baseType == "MeterBar")
            AddMeterBarRows(new InspectorTarget<DesignerControlViewModel>(control));

        // ProgressBar and Slider share the Range section and its rows, then each adds rows of its
        // own.
        if (baseType is "ProgressBar" or "Slider")
        {
            AddSectionHeader("Range");
            AddRangeRows(control);
            if (baseType == "ProgressBar")
            {
                // ProgressBar adds the indeterminate flag plus background and fill colours.
                AddBoolRow(Field("control.Indeterminate"), control.Indeterminate, value => Setter(child => child.Indeterminate = value));
                AddDesignerColourRow("BackgroundColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.BackgroundColour));
                AddDesignerColourRow("FillColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.FillColour));
            }
            if (baseType == "Slider")
            {
                AddDoubleRow(Field("control.TickFrequency"), control.TickFrequency, value => Setter(child => child.TickFrequency = value));
                // TickPlacement is normalised on display and before storing, so the combo and the
                // stored value use the same form.
                AddComboRow(Field("control.TickPlacement"), DesignerControlViewModel.NormaliseTickPlacement(control.TickPlacement), Field("control.TickPlacement").Choices.ToArray(), selected => Setter(child => child.TickPlacement = DesignerControlViewModel.NormaliseTickPlacement(selected)));
                // Orientation falls back to "Horizontal" for Slider and Separator, while Splitter
                // falls back to "Vertical".
                AddComboRow(Field("control.Orientation"), DesignerControlViewModel.NormaliseOrientation(control.Orientation, "Horizontal"), Field("control.Orientation").Choices.ToArray(), selected => Setter(child => child.Orientation = DesignerControlViewModel.NormaliseOrientation(selected, "Horizontal")));
                AddBoolRow(Field("control.SnapToTicks"), control.SnapToTicks, value => Setter(child => child.SnapToTicks = value));
            }
        }

        if (baseType == "Separator")
        {
            AddSectionHeader("Separator");
            AddComboRow(Field("control.Orientation"), DesignerControlViewModel.NormaliseOrientation(control.Orientation, "Horizontal"), Field("control.Orientation").Choices.ToArray(), selected => Setter(child => child.Orientation = DesignerControlViewModel.NormaliseOrientation(selected, "Horizontal")));
            // Thickness is coerced by a separator-specific function; Splitter uses
            // CoerceSplitterThickness for the same property.
            AddDoubleRow(Field("control.Thickness"), control.Thickness, value => Setter(child => child.Thickness = value), null, null, ControlInspectorView.CoerceSeparatorThickness);
        }

        if (baseType == "Splitter")
        {
            AddSectionHeader("Splitter");
            // The "control.Orientation.AddComboRow" key gives Splitter its own orientation field
            // and choices, separate from the "control.Orientation" entry used by Slider and
            // Separator.
            AddComboRow(Field("control.Orientation.AddComboRow"), DesignerControlViewModel.NormaliseOrientation(control.Orientation, "Vertical"), Field("control.Orientation.AddComboRow").Choices.ToArray(), selected => Setter(child => child.Orientation = DesignerControlViewModel.NormaliseOrientation(selected, "Vertical")));
            AddDoubleRow(Field("control.Thickness"), control.Thickness, value => Setter(child => child.Thickness = value), null, null, ControlInspectorView.CoerceSplitterThickness);
            AddDoubleRow(Field("control.MinimumBeforeArea"), control.MinimumBeforeArea, value => Setter(child => child.MinimumBeforeArea = value));
            AddDoubleRow(Field("control.MinimumAfterArea"), control.MinimumAfterArea, value => Setter(child => child.MinimumAfterArea = value));
            AddBoolRow(Field("control.ShowsPreview"), control.ShowsPreview, value => Setter(child => child.ShowsPreview = value));
            AddDoubleRow(Field("control.DragIncrement"), control.DragIncrement, value => Setter(child => child.DragIncrement = value));
            // The section listing the controls this splitter manages is built last, after the
            // splitter's own values.
            AddSplitterManagedControlsSection(control);
        }

        if (baseType == "Canvas")
        {
            AddSectionHeader("Canvas");
            // Canvas shows its current backdrop through GetImageAssetSelection rather than
            // appending a missing asset, as the Button icon combo does.
            var canvasBackdropOptions = _view.GetImageAssetOptions();
            var currentBackdropLabel = _view.GetImageAssetSelection(control.BackdropImageAsset);
            AddComboRow(Field("control.BackdropImageAsset"), currentBackdropLabel, canvasBackdropOptions, value => Setter(child => child.BackdropImageAsset = value));
            AddComboRow(Field("control.BackdropStretch"), control.BackdropStretch, Field("control.BackdropStretch").Choices.ToArray(), value => Setter(child => child.BackdropStretch = value));
            AddBoolRow(Field("control.AllowFocus"), control.AllowFocus, value => Setter(child => child.AllowFocus = value));
            AddBoolRow(Field("control.AllowFocusRing"), control.AllowFocusRing, value => Setter(child => child.AllowFocusRing = value));
        }

        if (baseType == "GameCanvas")
        {
            AddSectionHeader("GameCanvas");
            AddDesignerColourRow("BackColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.BackColour));
            // FrameRate is a plain numeric row; no bounds are given for it here.
            AddNumericRow(Field("control.FrameRate"), control.FrameRate, value => Setter(child => child.FrameRate = value));
        }

        if (baseType == "Timer")
        {
            AddSectionHeader("Timer");
            AddNumericRow(Field("control.TimerInterval"), control.TimerInterval, value => Setter(child => child.TimerInterval = value));
            AddBoolRow(Field("control.StartsAutomatically"), control.StartsAutomatically, value => Setter(child => child.StartsAutomatically = value));
        }

        if (baseType == "AudioPlayer")
        {
            AddSectionHeader("AudioPlayer");
            // The range strings "0.0-1.0" and "-1.0-1.0" are passed as text. No check function is
            // given, so no range check for volume or pan is supplied here.
            AddDoubleRow(Field("control.AudioVolume"), control.AudioVolume, value => Setter(child => child.AudioVolume = value), "0.0-1.0");
            AddDoubleRow(Field("control.AudioPan"), control.AudioPan, value => Setter(child => child.AudioPan = value), "-1.0-1.0");
            AddBoolRow(Field("control.AudioLoop"), control.AudioLoop, value => Setter(child => child.AudioLoop = value));
        }

        if (baseType == "TimePicker")
        {
            AddSectionHeader("TimePicker");
            // TimePicker's selected time comes from its own helper row.
            AddSingleTimePickerSelectedTimeRow(control);
            AddBoolRow(Field("control.UseSeconds"), control.UseSeconds, value => Setter(child => child.UseSeconds = value));
            AddBoolRow(Field("control.Use24HourClock"), control.Use24HourClock, value => Setter(child => child.Use24HourClock = value));
            // MinuteIncrement runs from 1 to 59, so zero cannot be entered through this row.
            AddBoundedIntegerRow(Field("control.MinuteIncrement"), control.MinuteIncrement, 1, 59, value => Setter(child => child.MinuteIncrement = value));
        }

        if (baseType == "DateTimePicker")
        {
            AddSectionHeader("DateTimePicker");
            // DateTimePicker and Calendar both edit DateTimePickerLocaleIdentifier and
            // SelectedDate through the same kinds of rows.
            AddLocaleRow(Field("control.DateTimePickerLocaleIdentifier"), control.DateTimePickerLocaleIdentifier, value => Setter(child => child.DateTimePickerLocaleIdentifier = value));
            AddDateRow(Field("control.SelectedDate"), control.SelectedDate, value => Setter(child => child.SelectedDate = value));
            AddDateRow(Field("control.DisplayDateStart"), control.DisplayDateStart, value => Setter(child => child.DisplayDateStart = value));
            AddDateRow(Field("control.DisplayDateEnd"), control.DisplayDateEnd, value => Setter(child => child.DisplayDateEnd = value));
            AddStringRow(Field("control.Watermark"), control.Watermark, value => Setter(child => child.Watermark = value));
        }

        if (baseType == "Calendar")
        {
            AddSectionHeader("Calendar");
            AddLocaleRow(Field("control.DateTimePickerLocaleIdentifier"), control.DateTimePickerLocaleIdentifier, value => Setter(child => child.DateTimePickerLocaleIdentifier = value));
            AddDateRow(Field("control.SelectedDate"), control.SelectedDate, value => Setter(child => child.SelectedDate = value));
            // The calendar view mode is normalised both for display and before storing, like the
            // other normalised combos.
            AddComboRow(Field("control.CalendarViewMode"), DesignerControlViewModel.NormaliseCalendarViewMode(control.CalendarViewMode), Field("control.CalendarViewMode").Choices.ToArray(), selected => Setter(child => child.CalendarViewMode = DesignerControlViewModel.NormaliseCalendarViewMode(selected)));
            AddDateRow(Field("control.CalendarDisplayDate"), control.CalendarDisplayDate, value => Setter(child => child.CalendarDisplayDate = value));
            AddDateRow(Field("control.CalendarDisplayDateStart"), control.CalendarDisplayDateStart, value => Setter(child => child.CalendarDisplayDateStart = value));
            AddDateRow(Field("control.CalendarDisplayDateEnd"), control.CalendarDisplayDateEnd, value => Setter(child => child.CalendarDisplayDateEnd = value));
            // First day of week is bounded to 0 through 6.
            AddBoundedIntegerRow(Field("control.CalendarFirstDayOfWeek"), control.CalendarFirstDayOfWeek, 0, 6, value => Setter(child => child.CalendarFirstDayOfWeek = value));
            AddBoolRow(Field("control.CalendarShowWeekends"), control.CalendarShowWeekends, value => Setter(child => child.CalendarShowWeekends = value));
            // The work-day start hour runs from 0 to 23 and the end hour from 1 to 24, each
            // bounded on its own.
            AddBoundedIntegerRow(Field("control.CalendarWorkDayStartHour"), control.CalendarWorkDayStartHour, 0, 23, value => Setter(child => child.CalendarWorkDayStartHour = value));
            AddBoundedIntegerRow(Field("control.CalendarWorkDayEndHour"), control.CalendarWorkDayEndHour, 1, 24, value => Setter(child => child.CalendarWorkDayEndHour = value));
            // Time slots run from 1 to 1440 minutes, and 1440 is 24 × 60, one full day.
            AddBoundedIntegerRow(Field("control.CalendarTimeSlotMinutes"), control.CalendarTimeSlotMinutes, 1, 1440, value => Setter(child => child.CalendarTimeSlotMinutes = value));
            AddBoolRow(Field("control.CalendarIsTodayHighlighted"), control.CalendarIsTodayHighlighted, value => Setter(child => child.CalendarIsTodayHighlighted = value));
            AddBoolRow(Field("control.CalendarShowTimeIndicator"), control.CalendarShowTimeIndicator, value => Setter(child => child.CalendarShowTimeIndicator = value));
        }

        if (baseType == "ColourPicker")
        {
            AddSectionHeader("ColourPicker");
            // The colour editor for the selected colour opens with the control's own chosen view
            // and palette.
            AddDesignerColourRow("SelectedColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.SelectedColour),
                ColourPickerViewMethods.FromName(control.ColourPickerSelectedView),
                ColourPickerPaletteMethods.FromName(control.ColourPickerPalette),
                pickerToolTipMode: ColourPaletteToolTipMode.ExactRgbaHex);
            AddBoolRow(Field("control.ShowAlpha"), control.ShowAlpha, value => Setter(child => child.ShowAlpha = value));
            // The view and palette combos list names from DesignerControlViewModel rather than
            // field Choices, and normalise both on display and before storing.
            AddComboRow(Field("control.ColourPickerSelectedView"), DesignerControlViewModel.NormaliseColourPickerView(control.ColourPickerSelectedView), DesignerControlViewModel.ColourPickerViewNames, selected => Setter(child => child.ColourPickerSelectedView = DesignerControlViewModel.NormaliseColourPickerView(selected)));
            AddComboRow(Field("control.ColourPickerPalette"), DesignerControlViewModel.NormaliseColourPickerPalette(control.ColourPickerPalette), DesignerControlViewModel.ColourPickerPaletteNames, selected => Setter(child => child.ColourPickerPalette = DesignerControlViewModel.NormaliseColourPickerPalette(selected)));
        }

        if (baseType == "TabPanel")
        {
            AddSectionHeader("Tabs");
            // The tab list editor opens the Tabs section, ahead of the tab behaviour rows.
            AddTabListEditor(control);
            AddBoolRow(Field("control.AllowTabReordering"), control.AllowTabReordering, value => Setter(child => child.AllowTabReordering = value));
            AddComboRow(Field("control.TabOverflowMode"), control.TabOverflowMode, Field("control.TabOverflowMode").Choices.ToArray(), value => Setter(child => child.TabOverflowMode = value));
            AddBoolRow(Field("control.ShowCloseButtons"), control.ShowCloseButtons, value => Setter(child => child.ShowCloseButtons = value));
            // The index is cast to int when stored, which drops any fraction, so 2.7 becomes 2.
            AddNumericRow(Field("control.SelectedTabIndex"), control.SelectedTabIndex, value => Setter(child => child.SelectedTabIndex = (int)value));
            // The row shows the value EffectiveThemeTypography returns for TabFontSize, cast to
            // double. An edit writes TabFontSize on the control itself.
            AddDoubleRow(Field("control.TabFontSize"), (double)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.TabFontSize), control.TabFontSize), value => Setter(child => child.TabFontSize = value));
            AddSectionHeader("Border");
            AddBoolRow(Field("control.HasBorder"), control.HasBorder, value => Setter(child => child.HasBorder = value));
            // The thickness and colour rows are added only when HasBorder is true at build time.
            if (control.HasBorder)
            {
                // TabPanel's border thickness uses a numeric row cast to int, whereas GroupBox
                // uses a bounded integer row.
                AddNumericRow(Field("control.BorderThickness"), control.BorderThickness, value => Setter(child => child.BorderThickness = (int)value));
                AddDesignerColourRow("BorderColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.BorderColour));
            }
        }

        if (baseType == "PagePanel")
        {
            AddSectionHeader("PagePanel");
            // The panel count is taken as at least 1, so the index range below is never empty.
            // With InitialPanelCount 0 the count becomes 1 and the index is bounded to 0 through
            // 0.
            var panelCount = Math.Max(1, control.InitialPanelCount);
            AddBoundedIntegerRow(Field("control.InitialPanelCount"), panelCount, 1, 99, value => Setter(child => child.InitialPanelCount = value));
            // The shown index is clamped into range, and this code does not write the clamped
            // value back. With 3 panels and a stored SelectedPanelIndex of 7 the row shows 2,
            // while the stored value stays 7.
            AddBoundedIntegerRow(Field("control.SelectedPanelIndex"), Math.Clamp(control.SelectedPanelIndex, 0, panelCount - 1), 0, panelCount - 1, value => Setter(child => child.SelectedPanelIndex = value));
        }

        if (baseType == "ImageViewer")
        {
            AddSectionHeader("ImageViewer");
            var imageOptions = _view.GetImageAssetOptions();
            // The current label comes from GetImageAssetSelection for the stored asset name.
            var currentLabel = _view.GetImageAssetSelection(control.ImageAsset);
            AddComboRow(Field("control.ImageAsset"), currentLabel, imageOptions, value => Setter(child => child.ImageAsset = value));
            AddComboRow(Field("control.Stretch"), control.Stretch, Field("control.Stretch").Choices.ToArray(), value => Setter(child => child.Stretch = value));
            AddComboRow(Field("control.StretchDirection"), control.StretchDirection, Field("control.StretchDirection").Choices.ToArray(), value => Setter(child => child.StretchDirection = value));
            AddComboRow(Field("control.ImageAlignment"), control.ImageAlignment, Field("control.ImageAlignment").Choices.ToArray(), value => Setter(child => child.ImageAlignment = value));
            AddBoolRow(Field("control.HasBorder"), control.HasBorder, value => Setter(child => child.HasBorder = value));
        }

        if (baseType == "Chart")
        {
            AddSectionHeader("Chart");
            AddDesignerColourRow("BackgroundColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.BackgroundColour));
            var chartBackdropOptions = _view.GetImageAssetOptions();
            var currentChartBackdrop = _view.GetImageAssetSelection(control.BackdropImageAsset);
            AddComboRow(Field("control.BackdropImageAsset"), currentChartBackdrop, chartBackdropOptions, value => Setter(child => child.BackdropImageAsset = value));
            AddComboRow(Field("control.BackdropStretch"), control.BackdropStretch, Field("control.BackdropStretch").Choices.ToArray(), value => Setter(child => child.BackdropStretch = value));
            AddStringRow(Field("control.ChartTitle"), control.ChartTitle, value => Setter(child => child.ChartTitle = value));
            AddStringRow(Field("control.ChartSubtitle"), control.ChartSubtitle, value => Setter(child => child.ChartSubtitle = value));
            // The reset command appears only when the view has an application theme. It runs
            // through Setter as one edit that calls ResetChartFontsToTheme.
            if (_view.HasApplicationTheme)
            {
                AddCommandRow(
                    "chart-fonts.reset-theme",
                    "Reset Chart Fonts to Theme",
                    "Clear chart font exceptions and inherit the active project theme.",
                    () => Setter(child => child.ResetChartFontsToTheme()));
            }
            // The chart font rows show the effective theme typography values, cast to string or
            // double, and edits write the control's own properties. Both font sizes go through
            // PositiveDouble.
            AddFontNameRow(Field("control.ChartTitleFontName"), (string)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.ChartTitleFontName), control.ChartTitleFontName), value => Setter(child => child.ChartTitleFontName = value));
            AddDoubleRow(Field("control.ChartTitleFontSize"), (double)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.ChartTitleFontSize), control.ChartTitleFontSize), value => Setter(child => child.ChartTitleFontSize = value), null, null, ControlInspectorView.PositiveDouble);
            AddFontNameRow(Field("control.ChartLegendFontName"), (string)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.ChartLegendFontName), control.ChartLegendFontName), value => Setter(child => child.ChartLegendFontName = value));
            AddDoubleRow(Field("control.ChartLegendFontSize"), (double)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.ChartLegendFontSize), control.ChartLegendFontSize), value => Setter(child => child.ChartLegendFontSize = value), null, null, ControlInspectorView.PositiveDouble);
            AddComboRow(Field("control.ChartType"), control.ChartType, Field("control.ChartType").Choices.ToArray(), selected => Setter(child => child.ChartType = selected));
            // ChartLabelAngle is coerced by CoerceChartLabelAngle, and the tool tip gives its 0 to
            // 90 degree range.
            AddDoubleRow(Field("control.ChartLabelAngle"), control.ChartLabelAngle, value => Setter(child => child.ChartLabelAngle = value), null, "Clockwise rotation in degrees (0-90) for category labels on the X-axis of Bar, Line, and Scatter charts.", ControlInspectorView.CoerceChartLabelAngle);
            AddBoolRow(Field("control.ShowLegend"), control.ShowLegend, value => Setter(child => child.ShowLegend = value));
            AddBoolRow(Field("control.ShowGrid"), control.ShowGrid, value => Setter(child => child.ShowGrid = value));
            AddBoolRow(Field("control.ShowValues"), control.ShowValues, value => Setter(child => child.ShowValues = value));
            AddBoolRow(Field("control.ShowTooltips"), control.ShowTooltips, value => Setter(child => child.ShowTooltips = value));
        }

        if (baseType == "ShapeControl")
        {
            AddSectionHeader("Shape");
            // ShapeType is normalised both ways and offered from ShapeTypeNames.
            AddComboRow(Field("control.ShapeType"), DesignerControlViewModel.NormaliseShapeType(control.ShapeType), DesignerControlViewModel.ShapeTypeNames, value => Setter(child => child.ShapeType = DesignerControlViewModel.NormaliseShapeType(value)));
            // The row is labelled FillColour but edits ShapeFillColour.
            AddDesignerColourRow("FillColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.ShapeFillColour));
            AddShapeBorderColourRow(control);
            // Border thickness and corner radius both go through NonNegativeInvariant.
            AddDoubleRow(Field("control.ShapeBorderThickness"), control.ShapeBorderThickness, value => Setter(child => child.ShapeBorderThickness = value), null, null, ControlInspectorView.NonNegativeInvariant);
            AddDoubleRow(Field("control.ShapeCornerRadius"), control.ShapeCornerRadius, value => Setter(child => child.ShapeCornerRadius = value), null, null, ControlInspectorView.NonNegativeInvariant);
        }

        if (baseType == "Spinner")
        {
            AddSectionHeader("Spinner");
            AddBoolRow(Field("control.SpinnerActive"), control.SpinnerActive, value => Setter(child => child.SpinnerActive = value));
            // The row named "Colour" edits SpinnerColour.
            AddDesignerColourRow("Colour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.SpinnerColour));
        }

        if (baseType == "ListBox")
        {
            AddSectionHeader("ListBox");
            // ColumnCount is cast to int when stored, dropping any fraction.
            AddNumericRow(Field("control.ColumnCount"), control.ColumnCount, value => Setter(child => child.ColumnCount = (int)value));
            // Frozen columns are bounded by the column count and never go below 0. With
            // ColumnCount 3 and FrozenColumnCount 5 the row shows 3 with a range of 0 to 3. A
            // negative ColumnCount makes the range 0 to 0.
            AddBoundedIntegerRow(Field("control.FrozenColumnCount"), Math.Min(control.FrozenColumnCount, Math.Max(0, control.ColumnCount)), 0, Math.Max(0, control.ColumnCount), value => Setter(child => child.FrozenColumnCount = value));
            AddStringRow(Field("control.ColumnWidths"), control.ColumnWidths, value => Setter(child => child.ColumnWidths = value));
            AddNumericRow(Field("control.RowHeight"), control.RowHeight, value => Setter(child => child.RowHeight = value));
            AddNumericRow(Field("control.HeaderHeight"), control.HeaderHeight, value => Setter(child => child.HeaderHeight = value));
            AddBoolRow(Field("control.HasBorder"), control.HasBorder, value => Setter(child => child.HasBorder = value));
            // Column headers get their own editor, placed between the border row and the
            // HasHeaders row.
            AddListBoxColumnHeaderEditor(control);
            AddBoolRow(Field("control.HasHeaders"), control.HasHeaders, value => Setter(child => child.HasHeaders = value));
            AddBoolRow(Field("control.GridLinesVisible"), control.GridLinesVisible, value => Setter(child => child.GridLinesVisible = value));
            AddBoolRow(Field("control.HasHorizontalScrollbar"), control.HasHorizontalScrollbar, value => Setter(child => child.HasHorizontalScrollbar = value));
            AddBoolRow(Field("control.HasVerticalScrollbar"), control.HasVerticalScrollbar, value => Setter(child => child.HasVerticalScrollbar = value));
            AddBoolRow(Field("control.HideUnneededScrollbars"), control.HideUnneededScrollbars, value => Setter(child => child.HideUnneededScrollbars = value));
            AddComboRow(Field("control.SelectionMode"), control.SelectionMode, Field("control.SelectionMode").Choices.ToArray(), selected => Setter(child => child.SelectionMode = selected));
            AddBoolRow(Field("control.PreserveSelectionOnEmptyClick"), control.PreserveSelectionOnEmptyClick, value => Setter(child => child.PreserveSelectionOnEmptyClick = value));
            AddBoolRow(Field("control.ColumnSortable"), control.ColumnSortable, value => Setter(child => child.ColumnSortable = value));
            AddBoolRow(Field("control.ColumnSortCycleToNone"), control.ColumnSortCycleToNone, value => Setter(child => child.ColumnSortCycleToNone = value));
            AddBoolRow(Field("control.AllowColumnReorder"), control.AllowColumnReorder, value => Setter(child => child.AllowColumnReorder = value));
            AddBoolRow(Field("control.AllowColumnResize"), control.AllowColumnResize, value => Setter(child => child.AllowColumnResize = value));
            AddBoolRow(Field("control.HoverHighlight"), control.HoverHighlight, value => Setter(child => child.HoverHighlight = value));
            AddBoolRow(Field("control.HighlightCurrentCell"), control.HighlightCurrentCell, value => Setter(child => child.HighlightCurrentCell = value));
            AddBoolRow(Field("control.AllowDragReorder"), control.AllowDragReorder, value => Setter(child => child.AllowDragReorder = value));
        }

        if (baseType == "ScrollBox")
        {
            AddSectionHeader("ScrollBox");
            AddNumericRow(Field("control.ContentWidth"), control.ContentWidth, value => Setter(child => child.ContentWidth = value));
            AddNumericRow(Field("control.ContentHeight"), control.ContentHeight, value => Setter(child => child.ContentHeight = value));
            AddBoolRow(Field("control.HasHorizontalScrollbar"), control.HasHorizontalScrollbar, value => Setter(child => child.HasHorizontalScrollbar = value));
            AddBoolRow(Field("control.HasVerticalScrollbar"), control.HasVerticalScrollbar, value => Setter(child => child.HasVerticalScrollbar = value));
            AddBoolRow(Field("control.HideUnneededScrollbars"), control.HideUnneededScrollbars, value => Setter(child => child.HideUnneededScrollbars = value));
            AddDesignerColourRow("BackgroundColour", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.BackgroundColour));
        }

        if (baseType == "TreeView")
        {
            AddSectionHeader("TreeView");
            AddNumericRow(Field("control.RowHeight"), control.RowHeight, value => Setter(child => child.RowHeight = value));
            AddComboRow(Field("control.SelectionMode"), control.SelectionMode, Field("control.SelectionMode").Choices.ToArray(), selected => Setter(child => child.SelectionMode = selected));
            AddBoolRow(Field("control.AllowDragReorder"), control.AllowDragReorder, value => Setter(child => child.AllowDragReorder = value));
        }

        // The ComboBox item list is edited here, after the Content rows the ComboBox got in the
        // text branch.
        if (baseType == "ComboBox")
        {
            AddSectionHeader("Items");
            AddRowListEditor(control);
            // SelectedRowIndex allows negative values. Its valueReader reads
            // control.SelectedRowIndex each time it is called, rather than the value captured when
            // the row was built.
            AddNumericRow(Field("control.SelectedRowIndex"), control.SelectedRowIndex, value => Setter(child => child.SelectedRowIndex = (int)value), "SelectedRowIndex", allowNegative: true, isEnabled: true, valueReader: () => control.SelectedRowIndex);
        }

        if (baseType == "SegmentedButton")
        {
            AddSectionHeader("Segments");
            AddSegmentedButtonItemsEditor(control);
            AddComboRow(Field("control.SelectionMode"), control.SelectionMode, Field("control.SelectionMode").Choices.ToArray(), selected => Setter(child => child.SelectionMode = selected));
            AddBoolRow(Field("control.AllowEmptySelection"), control.AllowEmptySelection, value => Setter(child => child.AllowEmptySelection = value));
            AddBoolRow(Field("control.EqualSegmentWidths"), control.EqualSegmentWidths, value => Setter(child => child.EqualSegmentWidths = value));
        }

        // RadioButtonGroup gets row sizing and orientation here, then also the shared Rows section
        // below.
        if (baseType == "RadioButtonGroup")
        {
            AddSectionHeader("RadioButtonGroup");
            AddNumericRow(Field("control.RowHeight"), control.RowHeight, value => Setter(child => child.RowHeight = value));
            AddNumericRow(Field("control.RowSpacing"), control.RowSpacing, value => Setter(child => child.RowSpacing = value));
            // Orientation is stored exactly as chosen here, without the normalising used by
            // Slider, Separator and Splitter.
            AddComboRow(Field("control.Orientation"), control.Orientation, Field("control.Orientation").Choices.ToArray(), selected => Setter(child => child.Orientation = selected));
        }

        // PopupMenu and RadioButtonGroup share the row list editor and the SelectedRowIndex row,
        // built exactly like ComboBox's Items section.
        if (baseType is "PopupMenu" or "RadioButtonGroup")
        {
            AddSectionHeader("Rows");
            AddRowListEditor(control);
            AddNumericRow(Field("control.SelectedRowIndex"), control.SelectedRowIndex, value => Setter(child => child.SelectedRowIndex = (int)value), "SelectedRowIndex", allowNegative: true, isEnabled: true, valueReader: () => control.SelectedRowIndex);
        }

        // Selection colours depend on the control's SupportsSelectionColours flag rather than on
        // the base type name.
        if (control.SupportsSelectionColours)
        {
            AddSectionHeader("Selection");
            AddDesignerColourRow("SelectionBackground", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.SelectionBackground));
            AddDesignerColourRow("SelectionText", new InspectorTarget<DesignerControlViewModel>(control), nameof(DesignerControlViewModel.SelectionText));
        }

        // Custom behaviour sections are added for every control before the early return, so
        // non-visual controls get them as well.
        AddCustomInspectorBehaviourSections(control);

        // Controls that cannot be placed on a window, and non-visual controls, stop here, without
        // focus, typography or appearance rows.
        if (!control.CanBeAddedToWindow || control.IsNonVisual)
        {
            return;
        }
        // Whether a focus section is added is decided inside the helper.
        AddFocusSectionIfApplicable(control);

        // The typography rows depend on the control's SupportsTypographyProperties flag.
        if (control.SupportsTypographyProperties)
        {
            AddSectionHeader("Typography");
            if (_view.HasApplicationTheme)
            {
                // The reset command applies ResetTypographyToTheme as a single edit and appears
                // only when the view has an application theme.
                AddCommandRow(
                    "typography.reset-theme",
                    "Reset Typography to Theme",
                    "Clear font exceptions and inherit the active project theme.",
                    () => Setter(child => child.ResetTypographyToTheme()));
            }
            // TabPanel already has its TabFontSize row, so the general FontSize row is left out
            // for it.
            if (baseType != "TabPanel")
                AddDoubleRow(Field("control.FontSize"), (double)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.FontSize), control.FontSize), value => Setter(child => child.FontSize = value), null, null, ControlInspectorView.PositiveDouble);
            AddFontNameRow(Field("control.FontName"), (string)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.FontName), control.FontName), value => Setter(child => child.FontName = value));
            // Bold and Italic show the effective theme values, cast to bool. Underline, below,
            // shows the control's own value and is added only for controls that support it.
            AddBoolRow(Field("control.Bold"), (bool)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.Bold), control.Bold), value => Setter(child => child.Bold = value));
            AddBoolRow(Field("control.Italic"), (bool)_view.EffectiveThemeTypography(control, nameof(DesignerControlViewModel.Italic), control.Italic), value => Setter(child => child.Italic = value));
            if (control.SupportsUnderline)
                AddBoolRow(Field("control.Underline"), control.Underline, value => Setter(child => child.Underline = value));
        }
        AddSectionHeader("Appearance");
        // Only Button gets a corner radius row, and it comes first in Appearance.
        if (baseType == "Button")
            AddButtonCornerRadiusRow(new InspectorTarget<DesignerControlViewModel>(control));
        // Opacity gets a range placeholder and a tool tip but no check function.
        AddDoubleRow(Field("control.Opacity"), control.Opacity, value => Setter(child => child.Opacity = value), "0.0 to 1.0", "Opacity from 0.0 (transparent) to 1.0 (opaque).");
        AddStringRow(Field("control.ToolTip"), control.ToolTip, value => Setter(child => child.ToolTip = value));
        // The cursor shown is the normalised form from NormaliseMouseCursor, while a choice from
        // MouseCursorOptions is stored as picked.
        if (control.CanBeAddedToWindow)
            AddComboRow(
                Field("control.MouseCursor"),
                DesignerControlViewModel.NormaliseMouseCursor(control.MouseCursor),
                ControlInspectorView.MouseCursorOptions,
                value => Setter(child => child.MouseCursor = value));
        // Enabled and Visible are the last two rows added for every placeable visual control.
        AddBoolRow(Field("control.Enabled"), control.Enabled, value => Setter(child => child.Enabled = value));
        AddBoolRow(Field("control.Visible"), control.Visible, value => Setter(child => child.Visible = value));
    }
}
