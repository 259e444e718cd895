/*
 * Turns a compiled app theme's recipes into Avalonia resources and styles. PopulateRecipeResources
 * writes every recipe value into the Light and Dark theme dictionaries under a key built by
 * RecipeKey. Append then adds base font and selection styles, the button-variant defaults and one
 * style per recipe, family control type and template target, each binding to that key through a
 * DynamicResourceExtension. Targets decides which template elements and properties a family part
 * reaches, and falls back on Property for a type's plain property. PartTarget carries each answer,
 * with an optional row selector for lists and trees.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.AppThemes;
using AvaloniaCalendar = Avalonia.Controls.Calendar;
using TimePickerUpDown = Devolutions.AvaloniaControls.Controls.TimePickerUpDown;
namespace Telsaren.StdLib.Desktop;

internal static class DesktopThemeStyles
{
    /// <summary>
    /// Fills the Light and Dark theme dictionaries of resources with one parsed value per recipe
    /// property, so the styles built in Append can resolve their keys.
    /// </summary>
    internal static void PopulateRecipeResources(ResourceDictionary resources, CompiledAppTheme theme, Color systemAccent)
    {
        // The boolean picks the matching light or dark variant of the theme definition, and the
        // ThemeVariant picks the dictionary it is written to.
        foreach (var (variant, dark) in new[] { (ThemeVariant.Light, false), (ThemeVariant.Dark, true) })
        {
            foreach (var recipe in theme.Definition.Variant(dark).Recipes)
                foreach (var (property, literal) in recipe.Values)
                {
                    // Single throws if the property id is missing from the catalog or listed more
                    // than once, so every recipe property must have exactly one descriptor.
                    var descriptor = ThemeCatalog.RecipeValues.Single(x => x.Id == property);
                    var key = RecipeKey(recipe, property);
                    // The cast and lookup expect resources to already hold a ResourceDictionary
                    // for both Light and Dark.
                    var dictionary = (ResourceDictionary)resources.ThemeDictionaries[variant];
                    dictionary[key] = DesktopThemeResources.Parse(descriptor, literal, systemAccent);
                    // Number values also get a plain double under a ".Scalar" key, because Append
                    // binds StrokeThickness and Height to that key rather than to the parsed
                    // value. Invariant culture makes "1.5" parse the same in every locale, and a
                    // non-numeric literal throws here.
                    if (descriptor.Kind == ThemeValueKind.Number) dictionary[key + ".Scalar"] = double.Parse(literal, System.Globalization.CultureInfo.InvariantCulture);
                }
        }
    }
    /// <summary>
    /// Example: family Buttons, part Surface, variant Default, state 0, property Background gives
    /// "Telsaren.AppTheme.Recipe.Buttons.Surface.Default.0.Background". Append reuses this key, so
    /// both must format it the same way.
    /// </summary>
    private static string RecipeKey(AppThemeRecipe recipe, string property)
    => $"Telsaren.AppTheme.Recipe.{recipe.Family}.{recipe.Part}.{recipe.Variant}.{(int)recipe.State}.{property}";
    /// <summary>
    /// Writes the recipe resources, then adds to styles in a fixed order: the base styles, then the
    /// button-variant defaults, then the recipe styles. Among Avalonia styles of equal priority the
    /// later one wins, so recipe styles override the defaults.
    /// </summary>
    internal static void Append(Styles styles, ResourceDictionary resources, CompiledAppTheme theme, Color systemAccent)
    {
        // Every key the recipe styles below refer to is written here, in the same dictionaries.
        PopulateRecipeResources(resources, theme, systemAccent);
        // Only these three base design systems turn on the platform text caret for text boxes.
        if (theme.Definition.BaseDesignSystem is "telsaren.macos" or "telsaren.windows11" or "telsaren.gnome")
            styles.Add(new Style(x => x.Is<TextBox>()) { Setters = { new Setter(PlatformTextCaret.EnabledProperty, true) } });
        // Controls tagged with the "telsaren-control" class take their font from the theme's font
        // tokens.
        styles.Add(new Style(x => x.Is<TemplatedControl>().Class("telsaren-control")) { Setters =
        {
            new Setter(TemplatedControl.FontFamilyProperty,new DynamicResourceExtension(DesktopThemeResources.Key("FontFamily"))),
            new Setter(TemplatedControl.FontSizeProperty,new DynamicResourceExtension(DesktopThemeResources.Key("FontSize"))),
            new Setter(TemplatedControl.FontWeightProperty,new DynamicResourceExtension(DesktopThemeResources.Key("FontWeight")))
        }});
        // TextBlock is not a TemplatedControl, so it needs its own style. It also takes the
        // primary text colour.
        styles.Add(new Style(x => x.Is<TextBlock>().Class("telsaren-control")) { Setters =
        {
            new Setter(TextBlock.FontFamilyProperty,new DynamicResourceExtension(DesktopThemeResources.Key("FontFamily"))),
            new Setter(TextBlock.FontSizeProperty,new DynamicResourceExtension(DesktopThemeResources.Key("FontSize"))),
            new Setter(TextBlock.FontWeightProperty,new DynamicResourceExtension(DesktopThemeResources.Key("FontWeight"))),
            new Setter(TextBlock.ForegroundProperty,new DynamicResourceExtension(DesktopThemeResources.Key("PrimaryText")))
        }});
        // Applies to every TextBox, with or without the class, so selection colours follow the
        // theme everywhere.
        styles.Add(new Style(x => x.OfType<TextBox>()) { Setters =
        {
            new Setter(TextBox.SelectionBrushProperty,new DynamicResourceExtension(DesktopThemeResources.Key("SelectionBackground"))),
            new Setter(TextBox.SelectionForegroundBrushProperty,new DynamicResourceExtension(DesktopThemeResources.Key("SelectionText")))
        }});
        // Added before the recipe styles so that recipe values for the same button properties take
        // precedence.
        AddButtonVariants(styles);
        // Sorting decides which recipe wins where selectors overlap: lower StatePriority first,
        // Default variant before named variants (false sorts before true), and the Choices
        // Indicator part last. The last style added wins.
        foreach (var (appearance, dark) in new[] { (ThemeVariant.Light, false), (ThemeVariant.Dark, true) })
            foreach (var recipe in theme.Definition.Variant(dark).Recipes.OrderBy(x => CompiledThemeVariant.StatePriority(x.State)).ThenBy(x => x.Variant != "Default").ThenBy(x => x.Family == "Choices" && x.Part == "Indicator"))
                foreach (var property in recipe.Values.Keys)
                {
                    // Same key PopulateRecipeResources wrote for this recipe and property.
                    var key = RecipeKey(recipe, property);
                    // The indexer throws for a family missing from FamilyTypes. CustomControls
                    // maps to an empty array, so its recipes add no styles.
                    foreach (var type in FamilyTypes[recipe.Family])
                    {
                        // Targets may yield nothing, one target or several, and each target
                        // becomes its own style.
                        foreach (var target in Targets(type, recipe.Part, property, theme.Definition.BaseDesignSystem))
                        {
                            var style = new Style(x =>
                            {
                                // The family class and the control's actual theme variant restrict
                                // the style to the opted-in controls of this appearance, so Light
                                // recipes never style a Dark scope.
                                Selector selector = x.OfType(type).Class("telsaren-family-" + recipe.Family).PropertyEquals(ThemeVariantScope.ActualThemeVariantProperty, appearance);
                                // Background and Foreground apply only while the matching override
                                // flag is false, so colours set explicitly on a control are not
                                // replaced.
                                if (property is "Background" or "Foreground") selector =
                                    selector.PropertyEquals(property == "Background" ? DesktopThemeProperties.HasBackgroundOverrideProperty :
                                        DesktopThemeProperties.HasForegroundOverrideProperty, false);
                                // The button focus-ring radius applies only while no button
                                // corner-radius override is set (the property is null).
                                if (type == typeof(Button) && recipe.Part == "FocusRing" && property == "CornerRadius")
                                    selector = selector.PropertyEquals(DesktopThemeProperties.ButtonCornerRadiusOverrideProperty, null);
                                // Default-variant recipes match every VisualVariant. Named
                                // variants match only their own value, and because they sort later
                                // they win over Default.
                                if (recipe.Variant != "Default")
                                    selector = selector.PropertyEquals<string>(DesktopThemeProperties.VisualVariantProperty, recipe.Variant);
                                // For row targets the state is tested on the row, then the surface
                                // inside it is selected. For example, a DataGrid Selection recipe
                                // in Hover becomes DataGrid → descendant
                                // DataGridRow:selected:pointerover → its template element. Other
                                // targets test the state on the control itself.
                                return target.Row ? target.Surface(SelectState(target.Owner(selector), recipe))
                                    : target.Surface(SelectState(selector, recipe));
                            });
                            var resourceKey = key;
                            // StrokeThickness and Height take a double, so they bind to the
                            // ".Scalar" copy of a Number value.
                            if (target.Property == Shape.StrokeThicknessProperty || target.Property == Layoutable.HeightProperty)
                                resourceKey += ".Scalar";
                            style.Setters.Add(new Setter(target.Property, new DynamicResourceExtension(resourceKey)));
                            // Opaque targets also get Opacity 1.0, so the recoloured element shows
                            // the recipe colour at full strength.
                            if (target.Opaque) style.Setters.Add(new Setter(Visual.OpacityProperty, 1.0));
                            styles.Add(style);
                        }
                        // "is" binds tighter than "&&", so this reads: Button-derived type and
                        // property Background or Foreground. These types also get their content
                        // presenter recoloured.
                        if (typeof(Button).IsAssignableFrom(type) && property is "Background" or "Foreground")
                        {
                            // Under the macOS base design system only ToggleButton gets this extra
                            // presenter style.
                            if (theme.Definition.BaseDesignSystem != "telsaren.macos" || type == typeof(ToggleButton))
                            {
                            // Unlike the main style, this selector always uses the Buttons family
                            // class and ignores the target routing and the corner-radius override.
                            var style = new Style(x =>
                            {
                                Selector selector = x.OfType(type).Class("telsaren-family-Buttons")
                                    .PropertyEquals(ThemeVariantScope.ActualThemeVariantProperty, appearance)
                                    .PropertyEquals(property == "Background" ? DesktopThemeProperties.HasBackgroundOverrideProperty : DesktopThemeProperties.HasForegroundOverrideProperty, false);
                                if (recipe.Variant != "Default")
                                    selector = selector.PropertyEquals<string>(DesktopThemeProperties.VisualVariantProperty, recipe.Variant);
                                // State pseudo-classes are tested on the button, then the setter
                                // reaches PART_ContentPresenter inside its template.
                                return SelectState(selector, recipe).Template().OfType<ContentPresenter>()
                                    .Name("PART_ContentPresenter");
                            });
                            // Brush properties, so the key is used as is, without the ".Scalar"
                            // suffix.
                            style.Setters.Add(new Setter(property == "Background" ? ContentPresenter.BackgroundProperty : ContentPresenter.ForegroundProperty, new DynamicResourceExtension(key)));
                            styles.Add(style);
                            }
                        }
                    }
                }
    }
    /// <summary>
    /// Binds a named theme token through DesktopThemeResources.Key.
    /// </summary>
    private static DynamicResourceExtension Resource(string token)
        => new(DesktopThemeResources.Key(token));
    /// <summary>
    /// Turns a recipe's state flags into pseudo-class and property tests appended to selector. For
    /// example, Hover | Checked gives :not(:disabled):pointerover:checked.
    /// </summary>
    private static Selector SelectState(Selector selector, AppThemeRecipe recipe)
    {
        var state = recipe.State;
        // Any recipe without the Disabled flag excludes disabled controls, so the Default state
        // does not paint them.
        if ((state & ThemeControlState.Disabled) == 0) selector = selector.Not(x => x.Class(":disabled"));
        // Default keeps only the not-disabled guard.
        if (state == ThemeControlState.Default) return selector;
        if ((state & ThemeControlState.Hover) != 0) selector = selector.Class(":pointerover");
        if ((state & ThemeControlState.Pressed) != 0) selector = selector.Class(":pressed");
        // Focused uses :focus-within, so focus on an element inside the control's template also
        // counts.
        if ((state & ThemeControlState.Focused) != 0) selector = selector.Class(":focus-within");
        if ((state & ThemeControlState.Disabled) != 0) selector = selector.Class(":disabled");
        if ((state & ThemeControlState.Selected) != 0) selector = selector.Class(":selected");
        if ((state & ThemeControlState.Checked) != 0) selector = selector.Class(":checked");
        // Inactive is not a pseudo-class. It tests the attached window-active property for false.
        if ((state & ThemeControlState.Inactive) != 0) selector = selector.PropertyEquals(DesktopThemeProperties.IsWindowActiveProperty, false);
        return selector;
    }
    /// <summary>
    /// Maps a family part and property on a control type to the properties and template paths to
    /// set. The special cases are checked in order, each ending with yield break, so only the last
    /// line handles parts with no special case.
    /// </summary>
    private static IEnumerable<PartTarget> Targets(Type type, string part, string property, string baseId)
    {
        var mac = baseId == "telsaren.macos";
        // Focus rings are styled only under the macOS base design system. On other systems this
        // part yields nothing.
        if (part == "FocusRing")
        {
            if (mac && Property(typeof(Border), property, part) is { } macProperty)
            {
                // These controls draw their focus ring inside the template of a nested TextBox, so
                // the path goes through it.
                if (type == typeof(NumericUpDown) || type == typeof(CalendarDatePicker))
                    yield return new(macProperty, x =>
                        x.Template().OfType<TextBox>().Template().OfType<Border>().Name("FocusRing"));
                else if (type == typeof(TimePicker))
                    yield return new(macProperty, x =>
                        x.Template().OfType<TimePickerUpDown>().Template().OfType<Border>().Name("FocusRing"));
                else
                    yield return new(macProperty, x => x.Template().OfType<Border>().Name("FocusRing"));
            }
            yield break;
        }
        // Reads as NumericUpDown and part in (Placeholder, Caret, Selection). The text-editing
        // parts are set on the TextBox inside its template.
        if (type == typeof(NumericUpDown) && part is "Placeholder" or "Caret" or "Selection")
        {
            var textBoxProperty = part switch
            {
                "Selection" => property switch
                {
                    "Background" => TextBox.SelectionBrushProperty,
                    "Foreground" => TextBox.SelectionForegroundBrushProperty,
                    _ => null
                },
                "Caret" => property == "Foreground" ? TextBox.CaretBrushProperty : null,
                _ => property == "Foreground" ? TextBox.PlaceholderForegroundProperty : null
            };
            // Property combinations not listed above yield nothing.
            if (textBoxProperty is not null)
                yield return new(textBoxProperty, x => x.Template().OfType<TextBox>());
            yield break;
        }
        // Only a TextBox Foreground reaches the placeholder. On macOS it colours the
        // PART_Watermark text block. Elsewhere it sets the placeholder brush directly.
        if (part == "Placeholder")
        {
            if (property == "Foreground" && type == typeof(TextBox))
                yield return mac ? new(TextBlock.ForegroundProperty, x => x.Template().OfType<TextBlock>().Name("PART_Watermark"))
                    : new(TextBox.PlaceholderForegroundProperty, x => x);
            yield break;
        }
        // Reads as part in (Indicator, Border) and a CheckBox or RadioButton.
        if (part is "Indicator" or "Border" && (type == typeof(CheckBox) || type == typeof(RadioButton)))
        {
            if (property == "Foreground")
            {
                // Foreground fills the glyph shape. A macOS CheckBox also has an indeterminate
                // mark, which gets the same fill.
                yield return new(Shape.FillProperty, x => x.Template().Is<Shape>().Name(mac && type == typeof(CheckBox) ? "CheckMark" : "CheckGlyph"));
                if (mac && type == typeof(CheckBox))
                    yield return new(Shape.FillProperty, x => x.Template().OfType<Rectangle>().Name("IndeterminateMark"));
            }
            else if (!mac && type == typeof(RadioButton))
            {
                // Outside macOS the radio button is drawn from ellipses, so brush and thickness
                // values go to their Fill, Stroke and StrokeThickness.
                AvaloniaProperty? shapeProperty = property switch
                {
                    "Background" => Shape.FillProperty,
                    "BorderColour" => Shape.StrokeProperty,
                    "BorderThickness" => Shape.StrokeThicknessProperty,
                    _ => null
                };
                // Both ellipses receive the same value. Each iteration's name is captured
                // separately by the lambda.
                if (shapeProperty is not null)
                    foreach (var name in new[] { "OuterEllipse", "CheckOuterEllipse" })
                        yield return new(shapeProperty, x => x.Template().OfType<Ellipse>().Name(name));
            }
            else if (Property(typeof(Border), property, part) is { } selectorProperty)
                yield return new(selectorProperty, x => x.Template().OfType<Border>().Name(mac ? "ControlBorder" : "NormalRectangle"));
            yield break;
        }
        if (type == typeof(Slider) && part is "Track" or "FilledTrack" or "Thumb")
        {
            // The thumb's corner radius always goes to the Border inside the Thumb template,
            // whatever the base design system.
            if (part == "Thumb" && property == "CornerRadius")
                yield return new(Border.CornerRadiusProperty,
                    x => x.Template().OfType<Thumb>().Template().OfType<Border>());
            else if (part == "Thumb" && baseId is "telsaren.windows11" or "telsaren.gnome" &&
                     property is "Background" or "BorderColour" or "BorderThickness")
                // The native thumb is the rounded border, so that surface is recoloured directly.
                yield return new(Property(typeof(Border), property, part),
                    x => x.Template().OfType<Thumb>().Template().OfType<Border>());
            else if (part == "Thumb")
            {
                // Other thumb properties go to the Thumb itself, as far as Property maps them.
                if (Property(typeof(Thumb), property, part) is { } thumb)
                    yield return new(thumb, x => x.Template().OfType<Thumb>());
            }
            else
            {
                // Track colours the increase button, which covers the part past the thumb, and
                // FilledTrack colours the decrease button.
                var button = part == "Track" ? "PART_IncreaseButton" : "PART_DecreaseButton";
                if (property == "Background")
                    yield return new(TemplatedControl.BackgroundProperty, x => x.Template().OfType<RepeatButton>().Name(button));
                else if (property == "CornerRadius")
                    yield return new(Border.CornerRadiusProperty, x => x.Template().OfType<RepeatButton>().Name(button).Template().OfType<Border>().Name("TrackBackground"));
            }
            yield break;
        }
        if (type == typeof(ProgressBar) && part is "Track" or "FilledTrack")
        {
            // A ProgressBar draws its filled part with Foreground, so FilledTrack Background maps
            // there and Track Background maps to Background.
            if (property == "Background")
                yield return new(part == "FilledTrack" ? TemplatedControl.ForegroundProperty : TemplatedControl.BackgroundProperty, x => x);
            else if (part == "FilledTrack" && property == "CornerRadius")
                foreach (var name in new[] { "PART_Indicator", "IndeterminateProgressBarIndicator", "IndeterminateProgressBarIndicator2" })
                    yield return new(Border.CornerRadiusProperty, x => x.Template().OfType<Border>().Name(name));
            else if (part == "Track" && Property(typeof(Border), property, part) is { } border)
                yield return new(border, x => x.Template().OfType<Border>().Name("ProgressBarRoot"));
            yield break;
        }
        // Row and Selection on lists and trees style their item containers rather than the list
        // control.
        if (part is "Row" or "Selection" && (type == typeof(DataGrid) || type == typeof(TreeView) || type == typeof(ListBox)))
        {
            // DataGrid rows are DataGridRow, TreeView rows are TreeViewItem and ListBox rows are
            // ListBoxItem.
            var rowType = type == typeof(DataGrid) ? typeof(DataGridRow) :
                type == typeof(TreeView) ? typeof(TreeViewItem) : typeof(ListBoxItem);
            // Used as the row owner, so Append applies the recipe state to the row, not to the
            // list. Selection narrows the match to :selected rows.
            Selector rowSelector(Selector x)
                => part == "Selection" ? x.Descendant().OfType(rowType).Class(":selected")
                : x.Descendant().OfType(rowType);
            // The row container's own property, where Property maps it.
            if (Property(rowType, property, part) is { } row)
                yield return new(row, x => x, rowSelector);
            if (type == typeof(TreeView))
            {
                // The TreeView item's layout root and header presenter are also set, so the item's
                // template shows the value.
                if (property == "Background")
                    yield return new(Border.BackgroundProperty, x => x.Template().OfType<Border>().Name("PART_LayoutRoot"), rowSelector);
                if (property == "Foreground")
                    yield return new(ContentPresenter.ForegroundProperty, x => x.Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"), rowSelector);
            }
            // DataGrid text is set on the cells inside the row.
            if (type == typeof(DataGrid) && property == "Foreground")
                yield return new(TemplatedControl.ForegroundProperty, x => x.Descendant().OfType<DataGridCell>(), rowSelector);
            // On macOS the row background is a Border named ItemBorder. Elsewhere it is a
            // Rectangle fill marked Opaque.
            if (type == typeof(DataGrid) && property == "Background")
                yield return mac ? new(Border.BackgroundProperty, x => x.Template().OfType<Border>().Name("ItemBorder"), rowSelector)
                    : new(Shape.FillProperty, x => x.Template().OfType<Rectangle>().Name("BackgroundRectangle"), rowSelector, true);
            yield break;
        }
        // ComboBox selection styles the selected ComboBoxItem descendants.
        if (part == "Selection" && type == typeof(ComboBox))
        {
            static Selector selectedComboBoxItem(Selector x) => x.Descendant().OfType<ComboBoxItem>().Class(":selected");
            if (Property(typeof(ComboBoxItem), property, part) is { } comboSelection)
                yield return new(comboSelection, x => x, selectedComboBoxItem);
            // On macOS the item's root border, content presenter and check mark also receive the
            // selection colours.
            if (mac && property == "Background")
                yield return new(Border.BackgroundProperty, x => x.Template().OfType<Border>().Name("RootPanel"), selectedComboBoxItem);
            if (mac && property == "Foreground")
            {
                yield return new(ContentPresenter.ForegroundProperty, x => x.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), selectedComboBoxItem);
                yield return new(Shape.FillProperty, x => x.Template().OfType<Avalonia.Controls.Shapes.Path>().Name("CheckMark"), selectedComboBoxItem);
            }
            yield break;
        }
        // On macOS, Background and Foreground map to the selection brushes of the TextBox inside
        // the time picker's up-down control.
        if (part == "Selection" && type == typeof(TimePicker) && mac)
        {
            yield return new(property == "Background" ? TextBox.SelectionBrushProperty : TextBox.SelectionForegroundBrushProperty,
                x => x.Template().OfType<TimePickerUpDown>().Template().OfType<TextBox>());
            yield break;
        }
        // TabControl selection styles its selected TabItem descendants. macOS sets the content
        // presenter, other systems set the layout root or the item's foreground.
        if (part == "Selection" && type == typeof(TabControl))
        {
            static Selector selectedTabItem(Selector x) => x.Descendant().OfType<TabItem>().Class(":selected");
            if (property == "Background") yield return mac
                    ? new(ContentPresenter.BackgroundProperty, x => x.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), selectedTabItem)
                    : new(Border.BackgroundProperty, x => x.Template().OfType<Border>().Name("PART_LayoutRoot"), selectedTabItem);
            else if (property == "Foreground") yield return mac
                    ? new(ContentPresenter.ForegroundProperty, x => x.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), selectedTabItem)
                    : new(TemplatedControl.ForegroundProperty, x => x, selectedTabItem);
            yield break;
        }
        // The :selected test is added to the menu item itself, after the recipe state.
        if (part == "Selection" && type == typeof(MenuItem))
        {
            if (Property(type, property, part) is { } menu)
                yield return new(menu, x => x.Class(":selected"));
            if (mac && property == "Background")
                yield return new(Border.BackgroundProperty, x => x.Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"));
            yield break;
        }
        // These types take no Selection target at all.
        if (part == "Selection" &&
            (type == typeof(Menu) || type == typeof(ContextMenu) ||
             type == typeof(CommandBar) ||
             type == typeof(CalendarDatePicker) || type == typeof(AvaloniaCalendar)))
            yield break;
        // A TabItem styled directly uses the same elements as the TabControl case, but the recipe
        // state is not limited to selected items.
        if (type == typeof(TabItem) && part == "Selection")
        {
            if (property is "Background" or "Foreground")
                yield return mac
                    ? new(property == "Background" ? ContentPresenter.BackgroundProperty :
                        ContentPresenter.ForegroundProperty,
                        x => x.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
                    : new(property == "Background" ? Border.BackgroundProperty : TemplatedControl.ForegroundProperty,
                        property == "Background" ? new Func<Selector, Selector>(x => x.Template().OfType<Border>().Name("PART_LayoutRoot")) :
                        x => x);
            yield break;
        }
        // Separator BorderThickness becomes the height of a line. For a DataGrid the line is each
        // row's bottom grid line, and its Background becomes the horizontal grid-line brush.
        if (part == "Separator")
        {
            if (type == typeof(DataGrid))
            {
                if (property == "Background")
                    yield return new(DataGrid.HorizontalGridLinesBrushProperty, x => x);
                if (property == "BorderThickness")
                    yield return new(Layoutable.HeightProperty,
                        x => x.Descendant().OfType<DataGridRow>().Template().OfType<Rectangle>().Name("PART_BottomGridLine"));
            }
            else
            {
                if (property == "Background")
                    yield return new(TemplatedControl.BackgroundProperty, x => x.Descendant().OfType<Separator>());
                if (property == "BorderThickness")
                    yield return new(Layoutable.HeightProperty, x => x.Descendant().OfType<Separator>());
            }
            yield break;
        }
        // Fallback for any other part: the control's own property, or nothing when Property
        // returns null.
        if (Property(type, property, part) is { } selector) yield return new(selector, x => x);
    }
    /// <summary>
    /// Finds the property of target that a theme property name sets, or null when there is none.
    /// The order of checks matters: the TextBox and Slider cases come first, so Selection
    /// Background on a TextBox maps to the selection brush rather than to Background.
    /// </summary>
    private static AvaloniaProperty? Property(Type target, string property, string part)
    {
        // VisualVariant maps to the same attached property for any type.
        if (property == "VisualVariant") return DesktopThemeProperties.VisualVariantProperty;
        if (typeof(TextBox).IsAssignableFrom(target) && part == "Selection")
            return property switch
            {
                "Background" => TextBox.SelectionBrushProperty,
                "Foreground" => TextBox.SelectionForegroundBrushProperty,
                _ => null
            };
        if (typeof(TextBox).IsAssignableFrom(target) && part == "Caret")
            return property == "Foreground" ? TextBox.CaretBrushProperty : null;
        // A Slider's filled track is drawn with Foreground, so FilledTrack Background maps there.
        if (typeof(Slider).IsAssignableFrom(target) && part == "FilledTrack")
            return property == "Background" ? TemplatedControl.ForegroundProperty : null;
        // FocusRingThickness also maps to BorderThickness.
        if (typeof(Border).IsAssignableFrom(target))
            return property switch
            {
                "Background" => Border.BackgroundProperty,
                "BorderColour" => Border.BorderBrushProperty,
                "BorderThickness" or "FocusRingThickness" => Border.BorderThicknessProperty,
                "CornerRadius" => Border.CornerRadiusProperty,
                _ => null
            };
        // TextBlock is not a TemplatedControl, so it has its own mapping.
        if (typeof(TextBlock).IsAssignableFrom(target))
            return property switch
            {
                "Foreground" => TextBlock.ForegroundProperty,
                "FontFamily" => TextBlock.FontFamilyProperty,
                "FontSize" => TextBlock.FontSizeProperty,
                "FontWeight" => TextBlock.FontWeightProperty,
                _ => null
            };
        if (typeof(TemplatedControl).IsAssignableFrom(target))
            return property switch
            {
                "Background" => TemplatedControl.BackgroundProperty,
                "Foreground" => TemplatedControl.ForegroundProperty,
                "BorderColour" => TemplatedControl.BorderBrushProperty,
                "BorderThickness" => TemplatedControl.BorderThicknessProperty,
                "CornerRadius" => TemplatedControl.CornerRadiusProperty,
                "FontFamily" => TemplatedControl.FontFamilyProperty,
                "FontSize" => TemplatedControl.FontSizeProperty,
                "FontWeight" => TemplatedControl.FontWeightProperty,
                _ => null
            };
        return null;
    }
    /// <summary>
    /// Default look for each named button variant on every Buttons family type while enabled. For
    /// example, Outlined gets a transparent background, the Accent foreground and an Accent border,
    /// and Filled gets an Accent background with AccentText.
    /// </summary>
    private static void AddButtonVariants(Styles styles)
    {
        foreach (var type in FamilyTypes["Buttons"])
            foreach (var variant in new[] { "Filled", "Outlined", "Plain" })
            {
                var style = new Style(x => x.OfType(type).Class("telsaren-family-Buttons").Not(x => x.Class(":disabled")).PropertyEquals<string>(DesktopThemeProperties.VisualVariantProperty, variant));
                style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, variant == "Filled" ? Resource("Accent") : Brushes.Transparent));
                style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource(variant == "Filled" ? "AccentText" : "Accent")));
                style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, variant == "Outlined" ? Resource("Accent") : Brushes.Transparent));
                styles.Add(style);
            }
    }
    /// <summary>
    /// Control types each recipe family styles. RadioButton appears in both Buttons and Choices, so
    /// a control can receive styles from either family, depending on which family class it carries.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Type[]> FamilyTypes = new Dictionary<string, Type[]>
    {
        ["Buttons"] = [typeof(Button),typeof(ToggleButton),typeof(RadioButton),typeof(DropDownButton),typeof(HyperlinkButton)],
        ["TextEntry"] = [typeof(TextBox),typeof(NumericUpDown)],
        ["Choices"] = [typeof(CheckBox),typeof(RadioButton)],
        ["ListsAndTrees"] = [typeof(DataGrid),typeof(TreeView),typeof(ListBox)],
        ["Pickers"] = [typeof(ComboBox),typeof(CalendarDatePicker),typeof(TimePicker),typeof(ColorPicker),typeof(AvaloniaCalendar)],
        ["ContainersAndTabs"] = [typeof(TabControl),typeof(TabItem),typeof(Expander)],
        ["MenusAndToolbars"] = [typeof(Menu),typeof(MenuItem),typeof(ContextMenu),typeof(CommandBar),
            typeof(CommandBarButton),typeof(CommandBarToggleButton)],
        ["ProgressAndDisplay"] = [typeof(ProgressBar),typeof(Slider),typeof(TextBlock)],
        ["CustomControls"] = []
    };
    /// <summary>
    /// One styled target. Surface selects the element within the control and Property is set on it.
    /// RowOwner, when present, selects the row the state is tested on, and Opaque adds a
    /// full-opacity setter.
    /// </summary>
    private sealed record PartTarget(AvaloniaProperty Property, Func<Selector, Selector> Surface,
        Func<Selector, Selector>? RowOwner = null, bool Opaque = false)
    {
        internal bool Row => RowOwner is not null;
        /// <summary>
        /// Without a row owner the selector is returned unchanged.
        /// </summary>
        internal Selector Owner(Selector selector) => RowOwner?.Invoke(selector) ?? selector;
    }
}
