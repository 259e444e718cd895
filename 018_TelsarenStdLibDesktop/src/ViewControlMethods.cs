/*
 * Gives the Telsaren VM nine desktop control classes, each a subclass of Control, and binds their
 * constructors, properties and methods to Avalonia controls. Every constructor goes through
 * Construct, which builds the Avalonia control on the UI thread and attaches it to the new
 * instance. Properties and methods then reach that control, marshalling onto the UI thread through
 * Dispatcher.UIThread.Invoke where they touch it directly. The container types (TabPanel,
 * PagePanel, ScrollBox and Splitter) all take children through Place, which records each child in
 * HostedChildren and moves its Avalonia control onto the container's surface. Avalonia events are
 * not handled inline: they only queue Telsaren events, such as TabChanged or ValueChanged, with
 * ControlMethods.QueueEvent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// ImageViewer, TabPanel, PagePanel, ScrollBox, Splitter, DateTimePicker, TimePicker, Calendar and
/// ColourPicker on their Avalonia controls, and the SegmentedButton's Text: what the Studio's
/// generated window code sets and calls on them. The containers hold their hosted controls on
/// canvases, at the children's Left and Top, as a window does.
/// </summary>
internal static partial class ViewControlMethods
{
    /// <summary>
    /// The nine classes are created before any Register* call, so the later calls can attach
    /// natives to them by type name. SegmentedButton is not created here; this method only
    /// registers its Text property.
    /// </summary>
    internal static void Register(VM.VM vm)
    {
        // Every class made below inherits from the Control global, so Register expects Control to
        // be defined before it is called.
        vm.TryGetGlobal("Control", out var control);
        foreach (var name in new[] { "ImageViewer", "TabPanel", "PagePanel", "ScrollBox", "Splitter", "DateTimePicker", "TimePicker", "Calendar", "ColourPicker" })
        {
            // Each class starts as a bare subclass of Control; its constructor and members come
            // from the Register* calls that follow.
            var type = new TelsarenClass(name);
            type.InheritFrom(control.AsClass);
            vm.RegisterBuiltInClass(type);
        }
        RegisterImageViewer(vm);
        RegisterTabPanel(vm);
        RegisterPagePanel(vm);
        // TabPanel and PagePanel get the same three settings and defaults, but each call to
        // RegisterStoredSettings makes its own table, so the two types never share stored values.
        foreach (var type in new[] { "TabPanel", "PagePanel" })
            RegisterStoredSettings(vm, type, ("TabOverflowMode", DesktopEnumMethods.ValueOf("TabOverflowMode", "Scroll")), ("ShowCloseButtons", Value.Bool(false)), ("AllowTabReordering", Value.Bool(false)));
        // Calendar starts in month view, shows weekends, and has a working day from 8 to 18 in
        // 30-minute slots; Locale starts as Nothing. Of these settings, NextPeriod and
        // PreviousPeriod read ViewMode to choose their step.
        RegisterStoredSettings(vm, "Calendar", ("ViewMode", DesktopEnumMethods.ValueOf("CalendarViewMode", "Month")), ("ShowWeekends", Value.Bool(true)),
            ("WorkDayStartHour", Value.Int(8)), ("WorkDayEndHour", Value.Int(18)), ("TimeSlotMinutes", Value.Int(30)), ("ShowTimeIndicator", Value.Bool(true)), ("Locale", Value.NothingValue));
        RegisterStoredSettings(vm, "DateTimePicker", ("Locale", Value.NothingValue));
        RegisterScrollBox(vm);
        RegisterSplitter(vm);
        RegisterPickers(vm);
        RegisterCalendarItems(vm);
        RegisterSegmentedButtonText(vm);
    }

    /// <summary>Makes the control on the UI thread and records it; its pointer and focus input reach the Control events.</summary>
    private static void Construct(VM.VM vm, string typeName, Func<ControlState> make, Action<TelsarenInstance, ControlState>? wire = null)
    {
        // The Constructor takes no script arguments; args[0] is the instance being built. wire
        // runs on the calling thread after the state is attached, and it is where each type
        // subscribes its own Avalonia events.
        vm.RegisterNativeMethod(typeName, "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            // Invoke blocks until the UI thread has built the control, because Avalonia controls
            // must be created and touched on that thread.
            var state = Dispatcher.UIThread.Invoke(make);
            ControlMethods.AttachWithEvents(v, instance, state);
            wire?.Invoke(instance, state);
            return Value.NothingValue;
        });
    }

    /// <summary>The controls placed in each container, which open with it.</summary>
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance, List<TelsarenInstance>> HostedChildren = new();

    /// <summary>Moves a child control onto a container's surface; it opens with the container, or now when that is open.</summary>
    private static void Place(VM.VM vm, Value parent, Value child, Func<Panel> surface)
    {
        // surface is called inside the UI-thread Invoke below, so TabPanel and PagePanel can
        // create the needed tab or page there, at the moment of placing.
        var hosted = HostedChildren.GetOrCreateValue(parent.AsObject);
        // Placing the same child again, for example into another tab, moves it but keeps a single
        // entry.
        if (!hosted.Contains(child.AsObject)) hosted.Add(child.AsObject);
        var state = ControlMethods.RequireState(child);
        Dispatcher.UIThread.Invoke(() =>
        {
            // Avalonia will not add a control that still has a parent, so the child is first
            // removed from the panel it sits on.
            if (state.AvaloniaControl.Parent is Panel previous) previous.Children.Remove(state.AvaloniaControl);
            surface().Children.Add(state.AvaloniaControl);
        });
        state.ParentInstance = parent.AsObject;
        // If the container has already opened, the child gets its opening at once. Otherwise
        // nothing fires here, and the child opens with the container.
        if (ControlMethods.GetState(parent.AsObject) is { Opened: true }) ControlMethods.FireOpening(vm, [child.AsObject]);
    }

    private static void RegisterImageViewer(VM.VM vm)
    {
        const string type = "ImageViewer";
        // Maps each Image to the Telsaren picture object last assigned to it, so the Image getter
        // returns that same object. Avalonia's Image only holds the bitmap.
        var pictures = new System.Runtime.CompilerServices.ConditionalWeakTable<Image, TelsarenInstance>();
        Construct(vm, type, () =>
        {
            // The Border is the 100 by 100 control the window places and the one HasBorder casts
            // to; the Image inside is kept as InnerControl. The transparent background lets
            // pointer input land anywhere in the border's area.
            var image = new Image { Stretch = Stretch.Uniform };
            return new ControlState { AvaloniaControl = new Border { Width = 100, Height = 100, Background = Brushes.Transparent, Child = image }, InnerControl = image };
        }, (instance, state) => state.AvaloniaControl.PointerReleased += (_, _) => ControlMethods.QueueEvent(vm, instance, "Pressed"));
        vm.RegisterNativeProperty(type, "Image", (_, args) =>
            pictures.TryGetValue(ControlMethods.Native<Image>(args[0]), out var picture) ? Value.Obj(picture) : Value.NothingValue);
        // Assigning anything that is not an object, such as Nothing, clears the shown image and
        // forgets the mapping.
        vm.RegisterNativePropertySetter(type, "Image", (v, args) =>
        {
            var image = ControlMethods.Native<Image>(args[0]);
            var picture = args[1].IsObject ? PictureMethods.GetState(args[1].AsObject) : null;
            // The picture's graphics are flushed on the calling thread before its image is taken
            // on the UI thread below.
            if (picture != null) PictureMethods.FlushGraphics(picture);
            if (picture != null) pictures.AddOrUpdate(image, args[1].AsObject); else pictures.Remove(image);
            Dispatcher.UIThread.Invoke(() =>
            {
                image.Source = picture?.GetImage();
                image.InvalidateVisual();
            });
            // Like every setter in this class, it hands back the assigned value as its result.
            return args[1];
        });
        // Unknown values fall back to Uniform in both directions, and Uniform is also what the
        // constructor sets.
        ControlMethods.RegisterProperty<Image>(vm, type, "Stretch", i => Value.Int(i.Stretch switch
        {
            Stretch.None => ImageStretchMethods.None, Stretch.Fill => ImageStretchMethods.Fill,
            Stretch.UniformToFill => ImageStretchMethods.UniformToFill, _ => ImageStretchMethods.Uniform,
        }), (i, v) => i.Stretch = v.AsInt switch
        {
            ImageStretchMethods.None => Stretch.None, ImageStretchMethods.Fill => Stretch.Fill,
            ImageStretchMethods.UniformToFill => Stretch.UniformToFill, _ => Stretch.Uniform,
        });
        // The getter switches on the enum's numeric value, where Avalonia's StretchDirection
        // numbers UpOnly, DownOnly and Both as 0, 1 and 2. The setter turns any value it does not
        // know into Both.
        ControlMethods.RegisterProperty<Image>(vm, type, "StretchDirection", i => Value.Int((int)i.StretchDirection switch { 0 => ImageStretchMethods.DirectionUpOnly, 1 => ImageStretchMethods.DirectionDownOnly, _ => ImageStretchMethods.DirectionBoth }),
            (i, v) => i.StretchDirection = v.AsInt switch
            {
                ImageStretchMethods.DirectionUpOnly => StretchDirection.UpOnly, ImageStretchMethods.DirectionDownOnly => StretchDirection.DownOnly, _ => StretchDirection.Both,
            });
        // The picture sits where its ImageAlignment says when it does not fill the viewer.
        ControlMethods.RegisterProperty<Image>(vm, type, "ImageAlignment",
            i => Value.Int((i.HorizontalAlignment, i.VerticalAlignment) switch
            {
                (HorizontalAlignment.Left, VerticalAlignment.Top) => ImageAlignmentMethods.TopLeft, (HorizontalAlignment.Center, VerticalAlignment.Top) => ImageAlignmentMethods.Top,
                (HorizontalAlignment.Right, VerticalAlignment.Top) => ImageAlignmentMethods.TopRight, (HorizontalAlignment.Left, VerticalAlignment.Center) => ImageAlignmentMethods.Left,
                (HorizontalAlignment.Right, VerticalAlignment.Center) => ImageAlignmentMethods.Right, (HorizontalAlignment.Left, VerticalAlignment.Bottom) => ImageAlignmentMethods.BottomLeft,
                (HorizontalAlignment.Center, VerticalAlignment.Bottom) => ImageAlignmentMethods.Bottom, (HorizontalAlignment.Right, VerticalAlignment.Bottom) => ImageAlignmentMethods.BottomRight,
                _ => ImageAlignmentMethods.Centre,
            }),
            (i, v) =>
            {
                // Each of the nine alignments splits into a column and a row. For example,
                // BottomRight gives Right and Bottom, and Top gives Center and Top. A value that
                // matches no list, Centre included, gives Center on that axis, and the getter
                // reads back any pairing it does not list as Centre.
                var alignment = (int)v.AsInt;
                i.HorizontalAlignment = alignment is ImageAlignmentMethods.TopLeft or ImageAlignmentMethods.Left or ImageAlignmentMethods.BottomLeft ? HorizontalAlignment.Left
                    : alignment is ImageAlignmentMethods.TopRight or ImageAlignmentMethods.Right or ImageAlignmentMethods.BottomRight ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                i.VerticalAlignment = alignment is ImageAlignmentMethods.TopLeft or ImageAlignmentMethods.Top or ImageAlignmentMethods.TopRight ? VerticalAlignment.Top
                    : alignment is ImageAlignmentMethods.BottomLeft or ImageAlignmentMethods.Bottom or ImageAlignmentMethods.BottomRight ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            });
        vm.RegisterNativeProperty(type, "HasBorder", (_, args) =>
        {
            var border = (Border)ControlMethods.RequireState(args[0]).AvaloniaControl;
            // Reading only the left thickness is enough, because the setter always gives all four
            // sides the same width.
            return Value.Bool(Dispatcher.UIThread.Invoke(() => border.BorderThickness.Left > 0));
        });
        vm.RegisterNativePropertySetter(type, "HasBorder", (_, args) =>
        {
            var border = (Border)ControlMethods.RequireState(args[0]).AvaloniaControl;
            var on = ControlMethods.RequireBoolPropertyValue(args[1], type, "HasBorder");
            Dispatcher.UIThread.Invoke(() => { border.BorderThickness = new Thickness(on ? 1 : 0); border.BorderBrush = Brushes.Gray; });
            return args[1];
        });
    }

    private static void RegisterTabPanel(VM.VM vm)
    {
        const string type = "TabPanel";
        // The 300 by 200 TabControl starts with no tabs. Every change of selection queues
        // TabChanged, including the change Tab makes when it first selects tab 0.
        Construct(vm, type, () => new ControlState { AvaloniaControl = new TabControl { Width = 300, Height = 200 } },
            (instance, state) => ((TabControl)state.AvaloniaControl).SelectionChanged += (_, _) => ControlMethods.QueueEvent(vm, instance, "TabChanged"));
        // Tabs are made as the window's code reaches them: a hosted control or a caption at an index adds tabs up to it.
        static Canvas Tab(TabControl tabs, long index)
        {
            // Pads with empty tabs up to the index. For example, index 2 on an empty panel makes
            // tabs 0, 1 and 2, each with an empty caption and a transparent Canvas. This runs on
            // the UI thread, inside Place or inside SetTabCaption's Invoke.
            while (tabs.Items.Count <= index)
                tabs.Items.Add(new TabItem { Header = "", Content = new Canvas { Background = Brushes.Transparent } });
            if (tabs.SelectedIndex < 0) tabs.SelectedIndex = 0;
            return (Canvas)((TabItem)tabs.Items[(int)index]!).Content!;
        }
        vm.RegisterNativeMethod(type, "AddControl", 2, (v, args) =>
        {
            var tabs = ControlMethods.Native<TabControl>(args[0]);
            // args[1] is the child and args[2] the tab index. A negative index puts the child on
            // tab 0, whereas SetTabCaption ignores negative indexes.
            var index = Math.Max(0, args[2].AsInt);
            Place(v, args[0], args[1], () => Tab(tabs, index));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(type, "SetTabCaption", 2, (_, args) =>
        {
            var tabs = ControlMethods.Native<TabControl>(args[0]);
            var index = args[1].AsInt;
            var caption = ControlMethods.RequireStringPropertyValue(args[2], type, "SetTabCaption");
            // Naming a caption for a tab that does not exist yet creates that tab and every tab
            // before it.
            if (index >= 0) Dispatcher.UIThread.Invoke(() => { Tab(tabs, index); ((TabItem)tabs.Items[(int)index]!).Header = caption; });
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(type, "TabCaption", 1, (_, args) =>
        {
            var tabs = ControlMethods.Native<TabControl>(args[0]);
            var index = args[1].AsInt;
            // An index out of range, or a header that is not a string, reads as an empty string
            // rather than raising an error.
            return Value.Str(Dispatcher.UIThread.Invoke(() => index >= 0 && index < tabs.Items.Count ? ((TabItem)tabs.Items[(int)index]!).Header as string ?? "" : ""));
        });
        ControlMethods.RegisterProperty<TabControl>(vm, type, "TabCount", t => Value.Int(t.Items.Count));
        // The value is clamped to the range from -1 to the last tab, where -1 clears the
        // selection. For example, 5 on three tabs selects tab 2. With no tabs, any value becomes
        // -1.
        ControlMethods.RegisterProperty<TabControl>(vm, type, "SelectedTabIndex", t => Value.Int(t.SelectedIndex),
            (t, v) => t.SelectedIndex = (int)Math.Clamp(v.AsInt, -1, t.Items.Count - 1));
        // Only a positive size is applied; zero or a negative size leaves the font size unchanged.
        ControlMethods.RegisterProperty<TabControl>(vm, type, "TabFontSize", t => Value.Dbl(t.FontSize),
            (t, v) => t.FontSize = ControlMethods.RequireFloatPropertyValue(v, type, "TabFontSize") is > 0 and var size ? size : t.FontSize);
        // Text is the caption of the selected tab. Assigning it when no tab is selected changes
        // nothing.
        ControlMethods.RegisterProperty<TabControl>(vm, type, "Text", t => Value.Str((t.SelectedItem as TabItem)?.Header as string ?? ""),
            (t, v) =>
            {
                var caption = ControlMethods.RequireStringPropertyValue(v, type, "Text");
                if (t.SelectedItem is TabItem selected) selected.Header = caption;
            });
    }

    /// <summary>
    /// Settings a control keeps for the programme to read back where its Avalonia control has no
    /// such option: a TabPanel's or PagePanel's tab overflow, close buttons and reordering, and the
    /// Calendar's scheduler settings (the month view is the one shown).
    /// </summary>
    private static void RegisterStoredSettings(VM.VM vm, string type, params (string Name, Value Initial)[] members)
    {
        // One table per call, keyed weakly by instance. Each instance's dictionary is created on
        // its first read or write, and a getter returns the initial value until that setting is
        // assigned.
        var settings = new System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance, Dictionary<string, Value>>();
        foreach (var (name, initial) in members)
        {
            vm.RegisterNativeProperty(type, name, (_, args) => settings.GetOrCreateValue(args[0].AsObject).GetValueOrDefault(name, initial));
            vm.RegisterNativePropertySetter(type, name, (v, args) =>
            {
                var stored = settings.GetOrCreateValue(args[0].AsObject);
                // Holds one retained reference per stored setting: the value being replaced is
                // released, and the new one is retained before it is stored.
                if (stored.TryGetValue(name, out var previous)) v.ReleaseValueFromNativeStorage(previous);
                v.RetainValueForNativeStorage(args[1]);
                stored[name] = args[1];
                return args[1];
            });
        }
    }

    private static void RegisterPagePanel(VM.VM vm)
    {
        const string type = "PagePanel";
        // Pages are Canvases stacked in the Grid's single cell, and the selected page is the only
        // one left visible.
        Construct(vm, type, () => new ControlState { AvaloniaControl = new Grid { Width = 300, Height = 200 } });
        static Canvas Page(Grid pages, long index)
        {
            // IsVisible is evaluated before each Add, so only the first page ever made starts
            // visible. For example, AddControl at index 1 on an empty panel makes a visible page 0
            // and a hidden page 1.
            while (pages.Children.Count <= index)
                pages.Children.Add(new Canvas { Background = Brushes.Transparent, IsVisible = pages.Children.Count == 0 });
            return (Canvas)pages.Children[(int)index];
        }
        vm.RegisterNativeMethod(type, "AddControl", 2, (v, args) =>
        {
            var pages = ControlMethods.Native<Grid>(args[0]);
            var index = Math.Max(0, args[2].AsInt);
            Place(v, args[0], args[1], () => Page(pages, index));
            return Value.NothingValue;
        });
        // Counts only the pages made so far by AddControl.
        ControlMethods.RegisterProperty<Grid>(vm, type, "PanelCount", g => Value.Int(g.Children.Count));
        ControlMethods.RegisterProperty<Grid>(vm, type, "TabFontSize", g => Value.Dbl(13), (_, _) => { });
        vm.RegisterNativeProperty(type, "SelectedPanelIndex", (_, args) =>
        {
            var pages = ControlMethods.Native<Grid>(args[0]);
            // The selected index is the position of the first visible page.
            return Value.Int(Dispatcher.UIThread.Invoke(() => pages.Children.IndexOf(pages.Children.FirstOrDefault(page => page.IsVisible)!)));
        });
        vm.RegisterNativePropertySetter(type, "SelectedPanelIndex", (v, args) =>
        {
            var pages = ControlMethods.Native<Grid>(args[0]);
            var index = ControlMethods.RequireIntPropertyValue(args[1], type, "SelectedPanelIndex");
            var changed = Dispatcher.UIThread.Invoke(() =>
            {
                // An index out of range, or the page already shown, returns false, so no
                // PanelChanged is queued. Otherwise only the chosen page is left visible.
                if (index < 0 || index >= pages.Children.Count || pages.Children[(int)index].IsVisible) return false;
                for (var i = 0; i < pages.Children.Count; i++) pages.Children[i].IsVisible = i == index;
                return true;
            });
            // The event is queued after Invoke returns, on the calling thread.
            if (changed) ControlMethods.QueueEvent(v, args[0].AsObject, "PanelChanged");
            return args[1];
        });
    }

    private static void RegisterScrollBox(VM.VM vm)
    {
        const string type = "ScrollBox";
        Construct(vm, type, () =>
        {
            // The contents are pinned to the top left so they keep their own size instead of
            // stretching to the viewer. Avalonia's Canvas measures as zero whatever its children,
            // so its extent comes from MinWidth and MinHeight, or from the content size
            // properties.
            var contents = new Canvas { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            var viewer = new ScrollViewer
            {
                Width = 200, Height = 200, Content = contents,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            };
            return new ControlState { AvaloniaControl = viewer };
        });
        static Canvas Contents(Value receiver)
        {
            // The Canvas is read on the UI thread. Callers then pass it into later Invoke calls.
            var viewer = (ScrollViewer)ControlMethods.RequireState(receiver).AvaloniaControl;
            return Dispatcher.UIThread.Invoke(() => (Canvas)viewer.Content!);
        }
        // AddControl takes one argument here, the child, which keeps the Left and Top it already
        // has.
        vm.RegisterNativeMethod(type, "AddControl", 1, (v, args) =>
        {
            var contents = Contents(args[0]);
            Place(v, args[0], args[1], () => contents);
            // Until ContentWidth and ContentHeight are set the contents reach as far as the controls placed in them.
            var child = ControlMethods.RequireState(args[1]).AvaloniaControl;
            Dispatcher.UIThread.Invoke(() =>
            {
                // The extent only grows. For example, a child at Left 50 and Width 80 raises
                // MinWidth to 130 if it was smaller. An unset Left counts as 0, and a child with
                // no explicit width adds only its Left.
                contents.MinWidth = Math.Max(contents.MinWidth, Canvas.GetLeft(child) is var x && double.IsFinite(x) ? x + (double.IsFinite(child.Width) ? child.Width : 0) : 0);
                contents.MinHeight = Math.Max(contents.MinHeight, Canvas.GetTop(child) is var y && double.IsFinite(y) ? y + (double.IsFinite(child.Height) ? child.Height : 0) : 0);
            });
            return Value.NothingValue;
        });
        // Registers a getter and setter pair for one dimension of the contents Canvas, both run on
        // the UI thread.
        void Size(string name, Func<Canvas, double> get, Action<Canvas, double> set)
        {
            vm.RegisterNativeProperty(type, name, (_, args) => { var c = Contents(args[0]); return Value.Dbl(Dispatcher.UIThread.Invoke(() => get(c))); });
            vm.RegisterNativePropertySetter(type, name, (_, args) =>
            {
                var c = Contents(args[0]);
                var value = ControlMethods.RequireFloatPropertyValue(args[1], type, name);
                Dispatcher.UIThread.Invoke(() => set(c, value));
                return args[1];
            });
        }
        // Reads the explicit size once one is set, and otherwise the extent grown by AddControl.
        // After a size is set, the Min value still wins in Avalonia layout if it is larger.
        Size("ContentWidth", c => double.IsFinite(c.Width) ? c.Width : c.MinWidth, (c, v) => c.Width = v);
        Size("ContentHeight", c => double.IsFinite(c.Height) ? c.Height : c.MinHeight, (c, v) => c.Height = v);
        // Each setter changes one axis of the offset and keeps the other.
        ControlMethods.RegisterProperty<ScrollViewer>(vm, type, "ScrollX", s => Value.Dbl(s.Offset.X), (s, v) => s.Offset = s.Offset.WithX(ControlMethods.RequireFloatPropertyValue(v, type, "ScrollX")));
        ControlMethods.RegisterProperty<ScrollViewer>(vm, type, "ScrollY", s => Value.Dbl(s.Offset.Y), (s, v) => s.Offset = s.Offset.WithY(ControlMethods.RequireFloatPropertyValue(v, type, "ScrollY")));
        ControlMethods.RegisterProperty<ScrollViewer>(vm, type, "ClipContents", s => Value.Bool(s.ClipToBounds), (s, v) => s.ClipToBounds = ControlMethods.RequireBoolPropertyValue(v, type, "ClipContents"));
        // The setter always installs a new SolidColorBrush of the given colour.
        ControlMethods.RegisterProperty<ScrollViewer>(vm, type, "BackgroundColour", s => ControlMethods.ColourValue(s.Background, Colors.Transparent),
            (s, v) => s.Background = new SolidColorBrush(ControlMethods.RequireColourPropertyValue(v, type, "BackgroundColour")));
    }

    /// <summary>
    /// A splitter is two panes and the bar between them: the first hosted control fills the pane
    /// before the bar, the next the pane after it. Vertical puts the panes side by side.
    /// </summary>
    private static void RegisterSplitter(VM.VM vm)
    {
        const string type = "Splitter";
        Construct(vm, type, () =>
        {
            // The child order is fixed: the pane before the bar, the GridSplitter bar, then the
            // pane after it. Bar, SetChild and Arrange all index the children on that order. A new
            // splitter is vertical with a 6-pixel bar.
            var grid = new Grid { Width = 300, Height = 200 };
            grid.Children.Add(new Panel());
            grid.Children.Add(new GridSplitter { Background = Brushes.Gray, ResizeDirection = GridResizeDirection.Columns });
            grid.Children.Add(new Panel());
            Arrange(grid, vertical: true, thickness: 6);
            return new ControlState { AvaloniaControl = grid };
        });
        vm.RegisterNativeMethod(type, "SetChild", 2, (v, args) =>
        {
            var grid = ControlMethods.Native<Grid>(args[0]);
            var child = ControlMethods.RequireState(args[1]).AvaloniaControl;
            Place(v, args[0], args[1], () =>
            {
                // The first call fills pane 0. Once pane 0 holds a child, every later call
                // replaces the contents of pane 2. The child's explicit size is cleared and its
                // alignment set to stretch, so it fills its pane.
                var pane = (Panel)(((Panel)grid.Children[0]).Children.Count == 0 ? grid.Children[0] : grid.Children[2]);
                pane.Children.Clear();
                child.Width = double.NaN;
                child.Height = double.NaN;
                child.HorizontalAlignment = HorizontalAlignment.Stretch;
                child.VerticalAlignment = VerticalAlignment.Stretch;
                return pane;
            });
            return Value.NothingValue;
        });
        // Arrange leaves only one set of definitions, so the presence of columns tells the
        // orientation. The setter keeps the bar's thickness: a vertical bar has a finite Width,
        // while a horizontal bar's Width is NaN, so its Height is used.
        ControlMethods.RegisterProperty<Grid>(vm, type, "Orientation",
            g => DesktopEnumMethods.ValueOf("Orientation", g.ColumnDefinitions.Count > 0 ? "Vertical" : "Horizontal"),
            (g, v) => Arrange(g, DesktopEnumMethods.RequireName("Orientation", v, type, "Orientation") == "Vertical", Bar(g).Width is var w && double.IsFinite(w) ? w : Bar(g).Height));
        // The thickness is read from definition 1 and is never set below 1. Changing Orientation
        // or Thickness rebuilds the definitions, so an earlier Position or minimum setting gives
        // way to two equal star panes.
        ControlMethods.RegisterProperty<Grid>(vm, type, "Thickness", g => Value.Dbl(g.ColumnDefinitions.Count > 0 ? g.ColumnDefinitions[1].Width.Value : g.RowDefinitions[1].Height.Value),
            (g, v) => Arrange(g, g.ColumnDefinitions.Count > 0, Math.Max(1, ControlMethods.RequireFloatPropertyValue(v, type, "Thickness"))));
        // The getter reads the laid-out size of pane 0, which is 0 before the first layout pass.
        // The setter gives pane 0 a fixed size in pixels, with negative values taken as 0.
        ControlMethods.RegisterProperty<Grid>(vm, type, "Position",
            g => Value.Dbl(g.ColumnDefinitions.Count > 0 ? g.Children[0].Bounds.Width : g.Children[0].Bounds.Height),
            (g, v) =>
            {
                var position = new GridLength(Math.Max(0, ControlMethods.RequireFloatPropertyValue(v, type, "Position")));
                if (g.ColumnDefinitions.Count > 0) g.ColumnDefinitions[0].Width = position; else g.RowDefinitions[0].Height = position;
            });
        // The minimums live on definitions 0 and 2, the two panes, on whichever axis the splitter
        // currently uses.
        ControlMethods.RegisterProperty<Grid>(vm, type, "MinimumBeforeArea", g => Value.Dbl(Definition(g, 0).min),
            (g, v) => SetMinimum(g, 0, ControlMethods.RequireFloatPropertyValue(v, type, "MinimumBeforeArea")));
        ControlMethods.RegisterProperty<Grid>(vm, type, "MinimumAfterArea", g => Value.Dbl(Definition(g, 2).min),
            (g, v) => SetMinimum(g, 2, ControlMethods.RequireFloatPropertyValue(v, type, "MinimumAfterArea")));
        ControlMethods.RegisterProperty<Grid>(vm, type, "ShowsPreview", g => Value.Bool(Bar(g).ShowsPreview), (g, v) => Bar(g).ShowsPreview = ControlMethods.RequireBoolPropertyValue(v, type, "ShowsPreview"));
        // A negative drag increment is taken as 0.
        ControlMethods.RegisterProperty<Grid>(vm, type, "DragIncrement", g => Value.Dbl(Bar(g).DragIncrement), (g, v) => Bar(g).DragIncrement = Math.Max(0, ControlMethods.RequireFloatPropertyValue(v, type, "DragIncrement")));

        // Relies on the child order set up by the constructor, with the bar always at index 1.
        static GridSplitter Bar(Grid grid) => (GridSplitter)grid.Children[1];
        static (double min, int index) Definition(Grid grid, int index) =>
            (grid.ColumnDefinitions.Count > 0 ? grid.ColumnDefinitions[index].MinWidth : grid.RowDefinitions[index].MinHeight, index);
        static void SetMinimum(Grid grid, int index, double minimum)
        {
            if (grid.ColumnDefinitions.Count > 0) grid.ColumnDefinitions[index].MinWidth = minimum; else grid.RowDefinitions[index].MinHeight = minimum;
        }
    }

    private static void Arrange(Grid grid, bool vertical, double thickness)
    {
        // Both definition sets are cleared, so only the active orientation's set remains; the
        // Orientation and Thickness getters depend on that.
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        var bar = (GridSplitter)grid.Children[1];
        if (vertical)
        {
            // The invariant culture keeps the decimal point. For example, 6.5 becomes "*,6.5,*",
            // where a comma decimal would give "*,6,5,*" and four columns.
            grid.ColumnDefinitions = new ColumnDefinitions($"*,{thickness.ToString(System.Globalization.CultureInfo.InvariantCulture)},*");
            bar.ResizeDirection = GridResizeDirection.Columns;
            bar.Width = thickness;
            bar.Height = double.NaN;
        }
        else
        {
            grid.RowDefinitions = new RowDefinitions($"*,{thickness.ToString(System.Globalization.CultureInfo.InvariantCulture)},*");
            bar.ResizeDirection = GridResizeDirection.Rows;
            bar.Height = thickness;
            bar.Width = double.NaN;
        }
        for (var i = 0; i < 3; i++)
        {
            // The three children go to columns 0, 1 and 2 of row 0 when vertical, and to rows 0, 1
            // and 2 of column 0 when horizontal.
            Grid.SetColumn(grid.Children[i], vertical ? i : 0);
            Grid.SetRow(grid.Children[i], vertical ? 0 : i);
        }
    }

    private static void RegisterPickers(VM.VM vm)
    {
        // DateTimePicker is built on Avalonia's CalendarDatePicker. Each change of the chosen date
        // queues ValueChanged.
        Construct(vm, "DateTimePicker", () => new ControlState { AvaloniaControl = new CalendarDatePicker { Width = 200, Height = 32 } },
            (instance, state) => ((CalendarDatePicker)state.AvaloniaControl).SelectedDateChanged += (_, _) => ControlMethods.QueueEvent(vm, instance, "ValueChanged"));
        // Assigning Nothing clears the date; reading with no date gives Nothing. The display
        // bounds below follow the same rule.
        ControlMethods.RegisterProperty<CalendarDatePicker>(vm, "DateTimePicker", "SelectedDate",
            p => p.SelectedDate is { } date ? Value.DateTime(date) : Value.NothingValue, (p, v) => p.SelectedDate = v.IsNothing ? null : v.AsDateTime);
        ControlMethods.RegisterProperty<CalendarDatePicker>(vm, "DateTimePicker", "DisplayDateStart", p => p.DisplayDateStart is { } d ? Value.DateTime(d) : Value.NothingValue, (p, v) => p.DisplayDateStart = v.IsNothing ? null : v.AsDateTime);
        ControlMethods.RegisterProperty<CalendarDatePicker>(vm, "DateTimePicker", "DisplayDateEnd", p => p.DisplayDateEnd is { } d ? Value.DateTime(d) : Value.NothingValue, (p, v) => p.DisplayDateEnd = v.IsNothing ? null : v.AsDateTime);
        ControlMethods.RegisterProperty<CalendarDatePicker>(vm, "DateTimePicker", "Watermark", p => Value.Str(p.PlaceholderText ?? ""),
            (p, v) => p.PlaceholderText = ControlMethods.RequireStringPropertyValue(v, "DateTimePicker", "Watermark"));
        ControlMethods.RegisterProperty<CalendarDatePicker>(vm, "DateTimePicker", "Text", p => Value.Str(p.Text ?? ""),
            (p, v) => p.Text = ControlMethods.RequireStringPropertyValue(v, "DateTimePicker", "Text"));

        const string time = "TimePicker";
        // TimePicker starts on the 24-hour clock with no time selected, and each change of the
        // selected time queues ValueChanged.
        Construct(vm, time, () => new ControlState { AvaloniaControl = new TimePicker { Width = 240, Height = 32, ClockIdentifier = "24HourClock" } },
            (instance, state) => ((TimePicker)state.AvaloniaControl).SelectedTimeChanged += (_, _) => ControlMethods.QueueEvent(vm, instance, "ValueChanged"));
        // Each part is read from the selected time, or from midnight when none is selected. A part
        // is clamped before use and the others are kept. For example, Minute 75 on 10:20:05 gives
        // 10:59:05, and Hour 5 with no time selected gives 05:00:00.
        void Part(string name, Func<TimeSpan, int> get, Func<TimeSpan, int, TimeSpan> set, int maximum) =>
            ControlMethods.RegisterProperty<TimePicker>(vm, time, name, p => Value.Int(get(p.SelectedTime ?? TimeSpan.Zero)),
                (p, v) => p.SelectedTime = set(p.SelectedTime ?? TimeSpan.Zero, (int)Math.Clamp(ControlMethods.RequireIntPropertyValue(v, time, name), 0, maximum)));
        Part("Hour", t => t.Hours, (t, v) => new TimeSpan(v, t.Minutes, t.Seconds), 23);
        Part("Minute", t => t.Minutes, (t, v) => new TimeSpan(t.Hours, v, t.Seconds), 59);
        Part("Second", t => t.Seconds, (t, v) => new TimeSpan(t.Hours, t.Minutes, v), 59);
        ControlMethods.RegisterProperty<TimePicker>(vm, time, "UseSeconds", p => Value.Bool(p.UseSeconds), (p, v) => p.UseSeconds = ControlMethods.RequireBoolPropertyValue(v, time, "UseSeconds"));
        ControlMethods.RegisterProperty<TimePicker>(vm, time, "Use24HourClock", p => Value.Bool(p.ClockIdentifier == "24HourClock"),
            (p, v) => p.ClockIdentifier = ControlMethods.RequireBoolPropertyValue(v, time, "Use24HourClock") ? "24HourClock" : "12HourClock");
        // The increment is kept between 1 and 59.
        ControlMethods.RegisterProperty<TimePicker>(vm, time, "MinuteIncrement", p => Value.Int(p.MinuteIncrement),
            (p, v) => p.MinuteIncrement = (int)Math.Clamp(ControlMethods.RequireIntPropertyValue(v, time, "MinuteIncrement"), 1, 59));
        // The time is returned as today's date plus that time of day; assigning a date and time
        // keeps only its time of day.
        ControlMethods.RegisterProperty<TimePicker>(vm, time, "SelectedTime", p => p.SelectedTime is { } t ? Value.DateTime(DateTime.Today + t) : Value.NothingValue,
            (p, v) => p.SelectedTime = v.IsNothing ? null : v.AsDateTime.TimeOfDay);
        // Text is hh:mm, or hh:mm:ss when seconds are in use, and is empty with no time selected.
        // Text that TimeSpan.TryParse rejects leaves the time unchanged.
        ControlMethods.RegisterProperty<TimePicker>(vm, time, "Text", p => Value.Str(p.SelectedTime is { } t ? t.ToString(p.UseSeconds ? @"hh\:mm\:ss" : @"hh\:mm") : ""),
            (p, v) => { if (TimeSpan.TryParse(ControlMethods.RequireStringPropertyValue(v, time, "Text"), out var t)) p.SelectedTime = t; });

        // The month, with its appointments drawn over it, is scaled to the size the window gives the calendar.
        Construct(vm, "Calendar", () =>
        {
            var month = new Calendar();
            // The month and the overlay share one Panel inside the Viewbox, so both scale
            // together. The Calendar itself is kept as InnerControl.
            var shown = new Panel { Children = { month, new CalendarItemsOverlay(month) } };
            return new ControlState { AvaloniaControl = new Viewbox { Width = 240, Height = 240, Child = shown }, InnerControl = month };
        },
            (instance, state) =>
            {
                var calendar = (Calendar)state.InnerControl!;
                WireItemPressed(vm, instance, calendar);
                // A change of selection always queues SelectionChanged, and then DatePressed
                // carrying the date when one is selected.
                calendar.SelectedDatesChanged += (_, _) =>
                {
                    ControlMethods.QueueEvent(vm, instance, "SelectionChanged");
                    if (calendar.SelectedDate is { } date) ControlMethods.QueueEvent(vm, instance, "DatePressed", Value.DateTime(date));
                };
                // Sends the newly shown date, or the current display date when the event carries
                // none.
                calendar.DisplayDateChanged += (_, e) => ControlMethods.QueueEvent(vm, instance, "DisplayDateChanged", Value.DateTime(e.AddedDate ?? calendar.DisplayDate));
            });
        ControlMethods.RegisterProperty<Calendar>(vm, "Calendar", "SelectedDate", c => c.SelectedDate is { } date ? Value.DateTime(date) : Value.NothingValue,
            (c, v) => c.SelectedDate = v.IsNothing ? null : v.AsDateTime);
        ControlMethods.RegisterProperty<Calendar>(vm, "Calendar", "DisplayDate", c => Value.DateTime(c.DisplayDate), (c, v) => c.DisplayDate = v.AsDateTime);
        ControlMethods.RegisterProperty<Calendar>(vm, "Calendar", "DisplayDateStart", c => c.DisplayDateStart is { } d ? Value.DateTime(d) : Value.NothingValue, (c, v) => c.DisplayDateStart = v.IsNothing ? null : v.AsDateTime);
        ControlMethods.RegisterProperty<Calendar>(vm, "Calendar", "DisplayDateEnd", c => c.DisplayDateEnd is { } d ? Value.DateTime(d) : Value.NothingValue, (c, v) => c.DisplayDateEnd = v.IsNothing ? null : v.AsDateTime);
        // Clamped to DayOfWeek's 0 to 6, Sunday to Saturday, so 9 becomes Saturday.
        ControlMethods.RegisterProperty<Calendar>(vm, "Calendar", "FirstDayOfWeek", c => Value.Int((int)c.FirstDayOfWeek), (c, v) => c.FirstDayOfWeek = (DayOfWeek)Math.Clamp(v.AsInt, 0, 6));
        ControlMethods.RegisterProperty<Calendar>(vm, "Calendar", "IsTodayHighlighted", c => Value.Bool(c.IsTodayHighlighted), (c, v) => c.IsTodayHighlighted = ControlMethods.RequireBoolPropertyValue(v, "Calendar", "IsTodayHighlighted"));
        // Text is the selected date as a short date in the current culture. Text that does not
        // parse leaves the selection unchanged.
        ControlMethods.RegisterProperty<Calendar>(vm, "Calendar", "Text", c => Value.Str(c.SelectedDate?.ToShortDateString() ?? ""),
            (c, v) => { if (DateTime.TryParse(ControlMethods.RequireStringPropertyValue(v, "Calendar", "Text"), out var date)) c.SelectedDate = date; });
        vm.RegisterNativeMethod("Calendar", "GoToToday", 0, (_, args) =>
        {
            var calendar = ControlMethods.Native<Calendar>(args[0]);
            // Both shows and selects today; selecting raises the calendar's own
            // SelectedDatesChanged handling.
            Dispatcher.UIThread.Invoke(() => { calendar.DisplayDate = DateTime.Today; calendar.SelectedDate = DateTime.Today; });
            return Value.NothingValue;
        });

        // Each loop iteration captures its own step, so NextPeriod always moves forwards and
        // PreviousPeriod backwards.
        foreach (var (name, step) in new[] { ("NextPeriod", 1), ("PreviousPeriod", -1) })
            vm.RegisterNativeMethod("Calendar", name, 0, (_, args) =>
            {
                var calendar = ControlMethods.Native<Calendar>(args[0]);
                // ViewMode comes from the stored settings, with Month when it cannot be read. Day
                // moves one day, Week seven days, and anything else a month. For example,
                // PreviousPeriod in Week mode moves the 15th to the 8th. AddMonths keeps the day
                // within the target month, so 31 January plus one month lands on the month's last
                // day.
                var mode = vm.TryGetNativePropertyValue(args[0].AsObject, "ViewMode", out var viewMode) ? DesktopEnumMethods.NameOf("CalendarViewMode", viewMode) : "Month";
                Dispatcher.UIThread.Invoke(() => calendar.DisplayDate = mode switch
                {
                    "Day" => calendar.DisplayDate.AddDays(step),
                    "Week" => calendar.DisplayDate.AddDays(7 * step),
                    _ => calendar.DisplayDate.AddMonths(step),
                });
                return Value.NothingValue;
            });

        const string colour = "ColourPicker";
        // ColourPicker starts white, and each colour change queues ColourChanged.
        Construct(vm, colour, () => new ControlState { AvaloniaControl = new ColorPicker { Width = 120, Height = 32, Color = Colors.White } },
            (instance, state) => ((ColorPicker)state.AvaloniaControl).ColorChanged += (_, _) => ControlMethods.QueueEvent(vm, instance, "ColourChanged"));
        // The getter passes the colour on packed as a 32-bit ARGB number.
        ControlMethods.RegisterProperty<ColorPicker>(vm, colour, "SelectedColour", p => Value.Colour(p.Color.ToUInt32()),
            (p, v) => p.Color = ControlMethods.RequireColourPropertyValue(v, colour, "SelectedColour"));
        // A picker with no selected view reads as view 0.
        ControlMethods.RegisterProperty<ColorPicker>(vm, colour, "SelectedView", p => Value.Int(Math.Max(0, p.SelectedIndex)),
            (p, v) => p.SelectedIndex = ColourPickerViewMethods.FromName(DesktopEnumMethods.RequireName("ColourPickerView", v, colour, "SelectedView")));
        // The getter reads 1 for the Material palette, 2 for the Flat palette, and 0 for any other
        // palette.
        ControlMethods.RegisterProperty<ColorPicker>(vm, colour, "Palette", p => Value.Int(p.Palette is MaterialColorPalette ? 1 : p.Palette is FlatColorPalette ? 2 : 0),
            (p, v) => p.Palette = ColourPickerPaletteMethods.Create(ColourPickerPaletteMethods.FromName(DesktopEnumMethods.RequireName("ColourPickerPalette", v, colour, "Palette"))));
        // One flag sets both whether alpha is enabled and whether it is shown; the getter reads
        // only the enabled flag.
        ControlMethods.RegisterProperty<ColorPicker>(vm, colour, "ShowAlpha", p => Value.Bool(p.IsAlphaEnabled),
            (p, v) => p.IsAlphaEnabled = p.IsAlphaVisible = ControlMethods.RequireBoolPropertyValue(v, colour, "ShowAlpha"));
    }

    /// <summary>The generated window code writes a SegmentedButton's Text: the selected segment's caption; assigning selects the segment with that caption.</summary>
    private static void RegisterSegmentedButtonText(VM.VM vm)
    {
        vm.RegisterNativeProperty("SegmentedButton", "Text", (_, args) =>
        {
            var model = SegmentedButtonNatives.GetModel(args[0].AsObject);
            // Uses the first selected segment, and reads an empty string when none is selected.
            return Value.Str(model.SelectedIndexes.FirstOrDefault(-1) is var index and >= 0 ? model.Rows[index].Text : "");
        });
        vm.RegisterNativePropertySetter("SegmentedButton", "Text", (_, args) =>
        {
            var model = SegmentedButtonNatives.GetModel(args[0].AsObject);
            var text = ControlMethods.RequireStringPropertyValue(args[1], "SegmentedButton", "Text");
            // The first row whose Text is exactly equal, with case counting, gets selected. Text
            // that matches no row leaves the selection as it was.
            var index = model.Rows.ToList().FindIndex(row => row.Text == text);
            if (index >= 0) model.SetSelected(index, true);
            return args[1];
        });
    }
}
