/*
 * Registers four control classes built on Control: Chart, RadialGauge, TagField and PopupMenu.
 * Each view is created on the UI thread and attached through ControlMethods, so the shared members
 * and events work on it. Members go through ControlMethods.RegisterProperty or the local Method
 * helper, so the native view is touched only on the UI thread while the VM thread waits. State the
 * Avalonia view does not hold, such as a chart's backdrop picture, a tag field's rules or a menu's
 * rows, is kept in weak tables keyed by the view. Events caused by user input are queued to the
 * VM, while those caused by programme calls fire at once on the VM thread.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The designer's Chart, RadialGauge, TagField and PopupMenu on the desktop: the members the
/// desktop catalogue declares for them, on ChartControl, RadialGaugeControl, TagFieldControl and
/// an Avalonia ComboBox holding PopupMenu's rows.
/// </summary>
internal static class DataViewMethods
{
    /// <summary>
    /// Must run after ControlMethods.Register, because every class here inherits from the global
    /// named Control.
    /// </summary>
    internal static void Register(VM.VM vm)
    {
        RegisterChart(vm);
        RegisterRadialGauge(vm);
        RegisterTagField(vm);
        RegisterPopupMenu(vm);
    }

    private static void Declare(VM.VM vm, string typeName, Func<TelsarenInstance, ControlState> create, params string[] events)
    {
        var type = new TelsarenClass(typeName);
        // The result of the lookup is not checked; the code relies on Control having been
        // registered first.
        vm.TryGetGlobal("Control", out var control);
        type.InheritFrom(control.AsClass);
        foreach (var name in events) type.DeclareEvent(name);
        vm.RegisterBuiltInClass(type);
        vm.RegisterNativeMethod(typeName, "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            // The view is built on the UI thread, and the state is then attached and wired from
            // the VM thread.
            var state = Dispatcher.UIThread.Invoke(() => create(instance));
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
    }

    /// <summary>A method on the control's native view, run on the UI thread.</summary>
    private static void Method<T>(VM.VM vm, string typeName, string name, int arity, Func<T, ReadOnlySpan<Value>, Value> call) where T : Control =>
        vm.RegisterNativeMethod(typeName, name, arity, (_, args) =>
        {
            var control = ControlMethods.Native<T>(args[0]);
            // The arguments are copied into an array so the UI-thread lambda can hold them. call
            // receives them as a span, with the receiver at index 0.
            var copy = args.ToArray();
            return Dispatcher.UIThread.Invoke(() => call(control, copy));
        });

    private static void RegisterChart(VM.VM vm)
    {
        const string type = "Chart";
        Declare(vm, type, instance =>
        {
            var chart = new ChartControl { Width = 300, Height = 200 };
            ControlMethods.AllowExplicitSize(chart);
            // The handler receives a series index and a point index. The name and value are read
            // from the snapshot current at the time of the click.
            chart.SeriesClicked += (series, index) =>
            {
                var values = chart.Snapshot.Series[series].Values;
                ControlMethods.QueueEvent(vm, instance, "SeriesClicked", Value.Str(chart.Snapshot.Series[series].Name), Value.Int(index), Value.Dbl(values[index]));
            };
            return new ControlState { AvaloniaControl = chart };
        }, "SeriesClicked");
        // Every set is followed by InvalidateVisual, so the chart redraws with the new setting.
        void Setting(string name, Func<ChartControl, Value> get, Action<ChartControl, Value> set) =>
            ControlMethods.RegisterProperty<ChartControl>(vm, type, name, get, (c, v) => { set(c, v); c.InvalidateVisual(); });
        void Text(string name, Func<ChartControl, string> get, Action<ChartControl, string> set) =>
            Setting(name, c => Value.Str(get(c)), (c, v) => set(c, ControlMethods.RequireStringPropertyValue(v, type, name)));
        void Number(string name, Func<ChartControl, double> get, Action<ChartControl, double> set) =>
            Setting(name, c => Value.Dbl(get(c)), (c, v) => set(c, ControlMethods.RequireFloatPropertyValue(v, type, name)));
        void Flag(string name, Func<ChartControl, bool> get, Action<ChartControl, bool> set) =>
            Setting(name, c => Value.Bool(get(c)), (c, v) => set(c, ControlMethods.RequireBoolPropertyValue(v, type, name)));
        // The type is clamped between the Bar and StackedHorizontalBar constants, so a value
        // outside that range becomes the nearest end.
        Setting("Type", c => Value.Int(c.Type), (c, v) => c.Type = (int)Math.Clamp(v.AsInt, ChartTypeMethods.Bar, ChartTypeMethods.StackedHorizontalBar));
        Text("Title", c => c.Title, (c, v) => c.Title = v);
        Text("Subtitle", c => c.Subtitle, (c, v) => c.Subtitle = v);
        Text("TitleFontName", c => c.TitleFontName, (c, v) => c.TitleFontName = v);
        Text("LegendFontName", c => c.LegendFontName, (c, v) => c.LegendFontName = v);
        Number("TitleFontSize", c => c.TitleFontSize, (c, v) => c.TitleFontSize = v);
        Number("LegendFontSize", c => c.LegendFontSize, (c, v) => c.LegendFontSize = v);
        Number("LabelAngle", c => c.LabelAngle, (c, v) => c.LabelAngle = v);
        Flag("ShowLegend", c => c.ShowLegend, (c, v) => c.ShowLegend = v);
        Flag("ShowGrid", c => c.ShowGrid, (c, v) => c.ShowGrid = v);
        Flag("ShowValues", c => c.ShowValues, (c, v) => c.ShowValues = v);
        Flag("ShowTooltips", c => c.ShowTooltips, (c, v) => c.ShowTooltips = v);
        // An unset background reads as transparent.
        Setting("BackgroundColour", c => Value.Colour((c.BackgroundColour ?? Colors.Transparent).ToUInt32()),
            (c, v) => c.BackgroundColour = ControlMethods.RequireColourPropertyValue(v, type, "BackgroundColour"));
        // Stretch values map to the ImageStretchMethods constants both ways. Any unknown value
        // becomes Uniform in either direction.
        Setting("BackdropStretch", c => Value.Int(c.BackdropStretch switch
        {
            Stretch.None => ImageStretchMethods.None, Stretch.Fill => ImageStretchMethods.Fill,
            Stretch.UniformToFill => ImageStretchMethods.UniformToFill, _ => ImageStretchMethods.Uniform,
        }), (c, v) => c.BackdropStretch = v.AsInt switch
        {
            ImageStretchMethods.None => Stretch.None, ImageStretchMethods.Fill => Stretch.Fill,
            ImageStretchMethods.UniformToFill => Stretch.UniformToFill, _ => Stretch.Uniform,
        });
        // Keeps the Telsaren picture that was assigned, so the getter returns the same object. Its
        // keys are weak and follow the chart's lifetime.
        var backdrops = new ConditionalWeakTable<ChartControl, TelsarenInstance>();
        vm.RegisterNativeProperty(type, "Backdrop", (_, args) =>
            backdrops.TryGetValue(ControlMethods.Native<ChartControl>(args[0]), out var picture) ? Value.Obj(picture) : Value.NothingValue);
        vm.RegisterNativePropertySetter(type, "Backdrop", (_, args) =>
        {
            var chart = ControlMethods.Native<ChartControl>(args[0]);
            // Any value that is not an attached picture, Nothing included, clears the backdrop: it
            // leaves the table and the image becomes null.
            var picture = args[1].IsObject ? PictureMethods.GetState(args[1].AsObject) : null;
            if (picture != null) backdrops.AddOrUpdate(chart, args[1].AsObject); else backdrops.Remove(chart);
            // Flushing first puts any pending drawing into the image that GetImage returns.
            if (picture != null) PictureMethods.FlushGraphics(picture);
            var image = picture?.GetImage();
            Dispatcher.UIThread.Invoke(() => { chart.Backdrop = image; chart.InvalidateVisual(); });
            return args[1];
        });

        // The series and labels: each change is a new snapshot.
        static void Change(ChartControl chart, Func<ChartSnapshot, ChartSnapshot> change) => chart.SetSnapshot(change(chart.Snapshot));
        // a[1] is the series name and a[2] is an array of numbers. Integers are widened through
        // AsNumber.
        Method<ChartControl>(vm, type, "AddSeries", 2, (c, a) =>
        {
            var series = new ChartSeriesSnapshot { Name = a[1].AsString, Values = a[2].AsArray.Select(value => value.AsNumber).ToList() };
            // Change swaps in a new snapshot record built with `with`, and never edits the current
            // one.
            Change(c, s => s with { Series = [.. s.Series, series] });
            return Value.NothingValue;
        });
        Method<ChartControl>(vm, type, "RemoveSeries", 1, (c, a) =>
        {
            var name = a[1].AsString;
            // Removes every series whose name matches, ignoring case, so "Sales" also removes
            // "sales".
            Change(c, s => s with { Series = s.Series.Where(series => !series.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList() });
            return Value.NothingValue;
        });
        Method<ChartControl>(vm, type, "ClearSeries", 0, (c, _) =>
        {
            Change(c, s => s with { Series = [] });
            return Value.NothingValue;
        });
        Method<ChartControl>(vm, type, "SetLabels", 1, (c, a) =>
        {
            var labels = a[1].AsArray.Select(label => label.AsString).ToList();
            Change(c, s => s with { Labels = labels });
            return Value.NothingValue;
        });
    }

    /// <summary>The RadialGauge's members are the shared ones (RadialGaugeNatives); the desktop draws its snapshot with RadialGaugeControl.</summary>
    private static void RegisterRadialGauge(VM.VM vm)
    {
        // RadialGauge declares no events of its own and keeps only the Control ones.
        var type = new TelsarenClass("RadialGauge");
        vm.TryGetGlobal("Control", out var control);
        type.InheritFrom(control.AsClass);
        vm.RegisterBuiltInClass(type);
        static void Show(RadialGaugeControl gauge, RadialGaugeSnapshot snapshot)
        {
            // Colours the snapshot leaves null fall back to the same defaults as the third
            // delegate passed below.
            gauge.PreviewColours = (Color.FromUInt32(snapshot.EffectiveFillColour ?? Colors.DodgerBlue.ToUInt32()),
                Color.FromUInt32(snapshot.TrackColour ?? Colors.LightGray.ToUInt32()), Color.FromUInt32(snapshot.TextColour ?? Colors.Black.ToUInt32()));
            gauge.Update(snapshot);
        }
        // The delegates, in order, create the view, show an updated snapshot, and give the default
        // colour for a named colour property.
        RadialGaugeNatives.Register(vm,
            (instance, snapshot) =>
            {
                var state = Dispatcher.UIThread.Invoke(() =>
                {
                    var gauge = new RadialGaugeControl { Width = 120, Height = 120 };
                    Show(gauge, snapshot);
                    return new ControlState { AvaloniaControl = gauge };
                });
                ControlMethods.AttachWithEvents(vm, instance, state);
            },
            (instance, snapshot) =>
            {
                // Looks up the view the create delegate attached, and never goes through an inner
                // control.
                var gauge = (RadialGaugeControl)ControlMethods.GetState(instance)!.AvaloniaControl;
                // Post rather than Invoke: the VM does not wait for the gauge to redraw.
                Dispatcher.UIThread.Post(() => Show(gauge, snapshot));
            },
            (_, name) => name switch { "FillColour" => Colors.DodgerBlue.ToUInt32(), "TrackColour" => Colors.LightGray.ToUInt32(), _ => Colors.Black.ToUInt32() });
        // RoundedEnds is kept on the view itself rather than in the snapshot, and is redrawn at
        // once.
        ControlMethods.RegisterProperty<RadialGaugeControl>(vm, "RadialGauge", "RoundedEnds", g => Value.Bool(g.RoundedEnds), (g, v) =>
        {
            g.RoundedEnds = ControlMethods.RequireBoolPropertyValue(v, "RadialGauge", "RoundedEnds");
            g.InvalidateVisual();
        });
    }

    /// <summary>What a TagField keeps beside its view: the limits on the tags the user adds.</summary>
    private sealed class TagRules
    {
        internal bool AllowDuplicates;
        /// <summary>
        /// Zero means there is no limit on the number of tags.
        /// </summary>
        internal long MaximumTags;
        /// <summary>
        /// Only stored and read back; see the comment on its setting below.
        /// </summary>
        internal long SuggestionMinimumLength = 2;
    }

    private static void RegisterTagField(VM.VM vm)
    {
        const string type = "TagField";
        // GetOrCreateValue gives a view that has no entry yet a TagRules with the default values.
        var rules = new ConditionalWeakTable<TagFieldControl, TagRules>();
        // Adds the text as a tag unless the rules refuse it; the new tag's index, or -1. On the UI thread.
        int Add(TagFieldControl field, string text)
        {
            var rule = rules.GetOrCreateValue(field);
            text = text.Trim();
            // For example, with MaximumTags at 3 and three tags present, a new tag is refused.
            // Without AllowDuplicates, "red" is refused when "Red" is already a tag.
            if (text.Length == 0 || rule.MaximumTags > 0 && field.Texts.Count >= rule.MaximumTags
                || !rule.AllowDuplicates && field.Texts.Contains(text, StringComparer.OrdinalIgnoreCase))
                return -1;
            // The tags are rebuilt with the new text at the end, so the new tag's index is Count -
            // 1.
            field.ResetTags([.. field.Texts, text]);
            return field.Texts.Count - 1;
        }
        // Removal rebuilds the list without the given index. An index outside the list removes
        // nothing.
        void Remove(TagFieldControl field, int index) => field.ResetTags(field.Texts.Where((_, i) => i != index));
        Declare(vm, type, instance =>
        {
            var field = new TagFieldControl { Width = 240, Height = 34, BorderThickness = new Avalonia.Thickness(1), BorderBrush = Brushes.Gray };
            ControlMethods.AllowExplicitSize(field);
            // Refused texts raise nothing. Each accepted text queues TagAdded and then Changed, in
            // that order.
            field.TagsTyped += texts =>
            {
                foreach (var text in texts)
                    if (Add(field, text) is var index and >= 0)
                    {
                        ControlMethods.QueueEvent(vm, instance, "TagAdded", Value.Int(index));
                        ControlMethods.QueueEvent(vm, instance, "Changed");
                    }
            };
            field.RemoveRequested += (index, viaCloseButton) =>
            {
                Remove(field, index);
                // viaCloseButton tells the handler whether the tag's close button asked for the
                // removal.
                ControlMethods.QueueEvent(vm, instance, "TagRemoved", Value.Int(index), Value.Bool(viaCloseButton));
                ControlMethods.QueueEvent(vm, instance, "Changed");
            };
            field.TagPressed += index => ControlMethods.QueueEvent(vm, instance, "TagPressed", Value.Int(index));
            // With the editor as TabNavigationTarget, both Tab and SetFocus land in the editor.
            return new ControlState { AvaloniaControl = field, TabNavigationTarget = field.Editor };
        }, "Changed", "TagAdded", "TagRemoved", "TagsCleared", "TagPressed");

        // ResetTags runs after every set, so the existing tags are redrawn with the new setting.
        void Setting(string name, Func<TagFieldControl, Value> get, Action<TagFieldControl, Value> set) =>
            ControlMethods.RegisterProperty<TagFieldControl>(vm, type, name, get, (f, v) => { set(f, v); f.ResetTags(f.Texts); });
        // The getter joins the tags with ", ". The setter clears the tags, then splits on commas
        // and passes each part through Add, so "a, b,,A" gives a and b unless duplicates are
        // allowed. No events are raised.
        Setting("Text", f => Value.Str(string.Join(", ", f.Texts)), (f, v) =>
        {
            f.ResetTags([]);
            foreach (var text in ControlMethods.RequireStringPropertyValue(v, type, "Text").Split(',')) Add(f, text);
        });
        Setting("PlaceholderText", f => Value.Str(f.Editor.PlaceholderText ?? ""), (f, v) => f.Editor.PlaceholderText = ControlMethods.RequireStringPropertyValue(v, type, "PlaceholderText"));
        Setting("ReadOnly", f => Value.Bool(f.Editor.IsReadOnly), (f, v) => f.Editor.IsReadOnly = ControlMethods.RequireBoolPropertyValue(v, type, "ReadOnly"));
        Setting("Multiline", f => Value.Bool(f.Multiline), (f, v) => f.Multiline = ControlMethods.RequireBoolPropertyValue(v, type, "Multiline"));
        Setting("TagsHaveCloseButton", f => Value.Bool(f.TagsHaveCloseButton), (f, v) => f.TagsHaveCloseButton = ControlMethods.RequireBoolPropertyValue(v, type, "TagsHaveCloseButton"));
        Setting("ParseOnComma", f => Value.Bool(f.ParseOnComma), (f, v) => f.ParseOnComma = ControlMethods.RequireBoolPropertyValue(v, type, "ParseOnComma"));
        Setting("AllowDuplicates", f => Value.Bool(rules.GetOrCreateValue(f).AllowDuplicates), (f, v) => rules.GetOrCreateValue(f).AllowDuplicates = ControlMethods.RequireBoolPropertyValue(v, type, "AllowDuplicates"));
        // A negative maximum is stored as 0, which means there is no limit.
        Setting("MaximumTags", f => Value.Int(rules.GetOrCreateValue(f).MaximumTags), (f, v) => rules.GetOrCreateValue(f).MaximumTags = Math.Max(0, ControlMethods.RequireIntPropertyValue(v, type, "MaximumTags")));
        // Suggestions are not offered on the desktop; the length is kept for the programme to read.
        Setting("SuggestionMinimumLength", f => Value.Int(rules.GetOrCreateValue(f).SuggestionMinimumLength),
            (f, v) => rules.GetOrCreateValue(f).SuggestionMinimumLength = Math.Max(0, ControlMethods.RequireIntPropertyValue(v, type, "SuggestionMinimumLength")));
        // A tag brush that is not a solid colour reads as the fallback colour.
        Setting("TagBackgroundColour", f => ControlMethods.ColourValue(f.TagBackground, Colors.LightGray),
            (f, v) => f.TagBackground = new SolidColorBrush(ControlMethods.RequireColourPropertyValue(v, type, "TagBackgroundColour")));
        Setting("TagTextColour", f => ControlMethods.ColourValue(f.TagForeground, Colors.Black),
            (f, v) => f.TagForeground = new SolidColorBrush(ControlMethods.RequireColourPropertyValue(v, type, "TagTextColour")));
        // The selection colours of the editor where tags are typed.
        foreach (var (name, background) in new[] { ("SelectionBackground", true), ("SelectionText", false) })
        {
            // One pass handles the selection background and the other the selected text, each with
            // its own TextBox property.
            var brush = background ? TextBox.SelectionBrushProperty : TextBox.SelectionForegroundBrushProperty;
            Setting(name, f => ControlMethods.ColourValue(f.Editor.GetValue(brush), Colors.Transparent),
                (f, v) => f.Editor.SetValue(brush, new SolidColorBrush(ControlMethods.RequireColourPropertyValue(v, type, name))));
            // Reads true when the editor has a value set for the brush. Writing false clears it
            // back to the theme; writing true changes nothing.
            Setting("Has" + name, f => Value.Bool(f.Editor.IsSet(brush)), (f, v) =>
            {
                if (!ControlMethods.RequireBoolPropertyValue(v, type, "Has" + name)) f.Editor.ClearValue(brush);
            });
        }

        // Read-only, because no setter is passed.
        ControlMethods.RegisterProperty<TagFieldControl>(vm, type, "TagCount", f => Value.Int(f.Texts.Count));
        // An index outside the list returns an empty string rather than an error.
        Method<TagFieldControl>(vm, type, "TagText", 1, (f, a) => Value.Str(a[1].AsInt is var i && i >= 0 && i < f.Texts.Count ? f.Texts[(int)i] : ""));
        vm.RegisterNativeMethod(type, "AddTag", 1, (v, args) =>
        {
            var field = ControlMethods.Native<TagFieldControl>(args[0]);
            var text = ControlMethods.RequireStringPropertyValue(args[1], type, "AddTag");
            // Add runs on the UI thread. The events below then fire at once on the VM thread, not
            // through the queue.
            var index = Dispatcher.UIThread.Invoke(() => Add(field, text));
            // A refused or empty tag returns Nothing and raises no event.
            if (index < 0) return Value.NothingValue;
            ControlMethods.FireEvent(v, args[0].AsObject, "TagAdded", Value.Int(index));
            ControlMethods.FireEvent(v, args[0].AsObject, "Changed");
            return Value.Int(index);
        });
        vm.RegisterNativeMethod(type, "RemoveTag", 1, (v, args) =>
        {
            var field = ControlMethods.Native<TagFieldControl>(args[0]);
            var index = args[1].AsInt;
            var removed = Dispatcher.UIThread.Invoke(() =>
            {
                // An index outside the list removes nothing and raises no event.
                if (index < 0 || index >= field.Texts.Count) return false;
                Remove(field, (int)index);
                return true;
            });
            if (!removed) return Value.NothingValue;
            // False tells handlers that the close button did not cause this removal.
            ControlMethods.FireEvent(v, args[0].AsObject, "TagRemoved", Value.Int(index), Value.False);
            ControlMethods.FireEvent(v, args[0].AsObject, "Changed");
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(type, "RemoveAllTags", 0, (v, args) =>
        {
            var field = ControlMethods.Native<TagFieldControl>(args[0]);
            var cleared = Dispatcher.UIThread.Invoke(() =>
            {
                // Clearing an empty field raises neither TagsCleared nor Changed.
                if (field.Texts.Count == 0) return false;
                field.ResetTags([]);
                return true;
            });
            if (!cleared) return Value.NothingValue;
            ControlMethods.FireEvent(v, args[0].AsObject, "TagsCleared");
            ControlMethods.FireEvent(v, args[0].AsObject, "Changed");
            return Value.NothingValue;
        });
    }

    /// <summary>A PopupMenu is a drop-down of rows (PopupMenuState); choosing one raises ValueChanged with its text.</summary>
    private static void RegisterPopupMenu(VM.VM vm)
    {
        const string type = "PopupMenu";
        // Maps each drop-down to its rows. The rows are the source of the text and enabled state;
        // the combo's items are only their visuals.
        var menus = new ConditionalWeakTable<ComboBox, PopupMenuState>();
        // Set while the drop-down's items are remade, when its selection changes only follow the rows.
        var rebuilding = false;
        Declare(vm, type, instance =>
        {
            var combo = new ComboBox { Width = 160, Height = 32 };
            ControlMethods.AllowExplicitSize(combo);
            menus.Add(combo, new PopupMenuState { ComboBox = combo });
            combo.SelectionChanged += (_, _) =>
            {
                if (rebuilding) return;
                var rows = menus.GetOrCreateValue(combo).Rows;
                // Reports the chosen row's text, or "" when nothing is selected. Selection set
                // through SelectedRowIndex or Text also lands here and queues ValueChanged.
                ControlMethods.QueueEvent(vm, instance, "ValueChanged", Value.Str(combo.SelectedIndex >= 0 ? rows[combo.SelectedIndex].Text : ""));
            };
            return new ControlState { AvaloniaControl = combo };
        }, "ValueChanged");
        // The drop-down's items follow the rows; the selection stays on its row while it can be chosen.
        void Rebuild(ComboBox combo, int selected)
        {
            // The flag is raised around the rebuild, so that clearing and refilling the items does
            // not queue ValueChanged.
            var rows = menus.GetOrCreateValue(combo).Rows;
            rebuilding = true;
            combo.Items.Clear();
            foreach (var row in rows) combo.Items.Add(row.CreateVisual(combo.FontSize));
            // The selection survives only on a row that still exists and is enabled. For example,
            // a selected index of 2 with only 2 rows becomes -1.
            combo.SelectedIndex = selected >= 0 && selected < rows.Count && rows[selected].IsEnabled ? selected : -1;
            rebuilding = false;
        }
        List<PopupMenuRowData> Rows(ComboBox combo) => menus.GetOrCreateValue(combo).Rows;
        ControlMethods.RegisterProperty<ComboBox>(vm, type, "RowCount", c => Value.Int(Rows(c).Count));
        // An index outside the rows clears the selection. An index of a disabled row is ignored
        // and keeps the current selection.
        ControlMethods.RegisterProperty<ComboBox>(vm, type, "SelectedRowIndex", c => Value.Int(c.SelectedIndex), (c, v) =>
        {
            var index = ControlMethods.RequireIntPropertyValue(v, type, "SelectedRowIndex");
            if (index < 0 || index >= Rows(c).Count) c.SelectedIndex = -1;
            else if (Rows(c)[(int)index].IsEnabled) c.SelectedIndex = (int)index;
        });
        ControlMethods.RegisterProperty<ComboBox>(vm, type, "SelectedRowText", c => Value.Str(c.SelectedIndex >= 0 ? Rows(c)[c.SelectedIndex].Text : ""));
        ControlMethods.RegisterProperty<ComboBox>(vm, type, "Text", c => Value.Str(c.SelectedIndex >= 0 ? Rows(c)[c.SelectedIndex].Text : ""), (c, v) =>
        {
            var text = ControlMethods.RequireStringPropertyValue(v, type, "Text");
            // Takes the first enabled row whose text matches exactly, with case counting. With no
            // match the selection is left as it was.
            var index = Rows(c).FindIndex(row => row.IsEnabled && row.Text == text);
            if (index >= 0) c.SelectedIndex = index;
        });
        Method<ComboBox>(vm, type, "AddRow", 1, (c, a) =>
        {
            Rows(c).Add(new PopupMenuRowData(a[1].AsString));
            // Appending never moves the current selection.
            Rebuild(c, c.SelectedIndex);
            return Value.NothingValue;
        });
        Method<ComboBox>(vm, type, "AddRowAt", 2, (c, a) =>
        {
            var index = a[1].AsInt;
            // An index equal to the row count is allowed, and appends the row.
            if (index < 0 || index > Rows(c).Count) return Value.NothingValue;
            Rows(c).Insert((int)index, new PopupMenuRowData(a[2].AsString));
            // The selection follows its row. For example, with index 2 selected, inserting at 1
            // selects 3 and inserting at 3 keeps 2.
            Rebuild(c, c.SelectedIndex >= index ? c.SelectedIndex + 1 : c.SelectedIndex);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(type, "RemoveRow", 1, (v, args) =>
        {
            var combo = ControlMethods.Native<ComboBox>(args[0]);
            var index = args[1].AsInt;
            var removed = Dispatcher.UIThread.Invoke(() =>
            {
                if (index < 0 || index >= Rows(combo).Count) return null;
                var row = Rows(combo)[(int)index];
                Rows(combo).RemoveAt((int)index);
                // Removing the selected row clears the selection, and a later selection moves up
                // by one. For example, with 3 selected, removing 1 leaves 2 selected.
                Rebuild(combo, combo.SelectedIndex == index ? -1 : combo.SelectedIndex > index ? combo.SelectedIndex - 1 : combo.SelectedIndex);
                return row;
            });
            // The row's tag is released on the VM thread, after the UI work has finished.
            removed?.ReleaseTag(v);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(type, "RemoveAllRows", 0, (v, args) =>
        {
            var combo = ControlMethods.Native<ComboBox>(args[0]);
            var removed = Dispatcher.UIThread.Invoke(() =>
            {
                // The rows are copied before clearing so that their tags can be released
                // afterwards.
                var rows = Rows(combo).ToList();
                Rows(combo).Clear();
                Rebuild(combo, -1);
                return rows;
            });
            foreach (var row in removed) row.ReleaseTag(v);
            return Value.NothingValue;
        });
        // Indexes outside the rows give "", and in RowEnabled they give false.
        Method<ComboBox>(vm, type, "RowTextAt", 1, (c, a) => Value.Str(a[1].AsInt is var i && i >= 0 && i < Rows(c).Count ? Rows(c)[(int)i].Text : ""));
        Method<ComboBox>(vm, type, "RowEnabled", 1, (c, a) => Value.Bool(a[1].AsInt is var i && i >= 0 && i < Rows(c).Count && Rows(c)[(int)i].IsEnabled));
        Method<ComboBox>(vm, type, "SetRowEnabled", 2, (c, a) =>
        {
            var index = a[1].AsInt;
            if (index < 0 || index >= Rows(c).Count) return Value.NothingValue;
            Rows(c)[(int)index].SetEnabled(a[2].AsBool);
            // The rebuild drops the selection if the row just disabled was the selected one.
            Rebuild(c, c.SelectedIndex);
            return Value.NothingValue;
        });
    }
}
