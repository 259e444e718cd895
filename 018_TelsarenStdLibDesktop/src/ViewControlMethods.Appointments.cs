/*
 * Stores each native Calendar's appointments as an array of CalendarItemState. Change swaps in a
 * whole new array, so a reader never sees a list half-built. Script objects get item state lazily
 * through Item, and AddItem retains the script value and sets Changed, so editing any setting
 * repaints the calendar that shows the item. CalendarItemsOverlay lives beside the Calendar in its
 * parent Panel and works out bar rectangles from the day buttons' current layout; Render draws
 * those bars, while ItemAtPoint and the ItemPressed handler use the same rectangles for hit tests.
 * ToPicture renders the Calendar control into a bitmap.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// A Calendar's appointments: CalendarItem values the programme adds, drawn as bars on the days of
/// the month they cover, found by ItemAtPoint and pressed as ItemPressed; and the Calendar's
/// ToPicture.
/// </summary>
internal static partial class ViewControlMethods
{
    /// <summary>One CalendarItem's settings; Changed redraws the calendar showing it.</summary>
    internal sealed class CalendarItemState(TelsarenInstance instance)
    {
        internal TelsarenInstance Instance { get; } = instance;
        internal string Title = "";
        internal DateTime StartDate = DateTime.Today;
        internal DateTime EndDate = DateTime.Today;
        internal bool AllDay;
        internal Color Colour = Colors.DodgerBlue;
        internal Color TextColour = Colors.White;
        internal Value Tag = Value.NothingValue;
        /// <summary>
        /// Set by AddItem to repaint the calendar that holds the item, and cleared on removal; null
        /// while the item is on no calendar.
        /// </summary>
        internal Action? Changed;

        /// <summary>Whether the item shows on the day: from its start's day up to its (exclusive) end.</summary>
        internal bool Covers(DateTime day) =>
            day >= StartDate.Date && day <= (EndDate > StartDate ? EndDate.AddTicks(-1).Date : StartDate.Date);
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, CalendarItemState> CalendarItems = new();

    /// <summary>The items each month holds, replaced whole on a change so the UI thread reads a stable list.</summary>
    private static readonly ConditionalWeakTable<Calendar, StrongBox<CalendarItemState[]>> Appointments = new();

    private static CalendarItemState Item(Value value) =>
        value.IsObject ? CalendarItems.GetValue(value.AsObject, instance => new CalendarItemState(instance))
            : throw new RuntimeError("The calendar item is Nothing.", SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>
    /// A calendar with no items yet reads as an empty array.
    /// </summary>
    private static CalendarItemState[] ItemsOf(Calendar calendar) => Appointments.GetOrCreateValue(calendar).Value ?? [];

    private static void RegisterCalendarItems(VM.VM vm)
    {
        var type = new TelsarenClass("CalendarItem");
        if (vm.TryGetGlobal("Object", out var objectClass)) type.InheritFrom(objectClass.AsClass);
        vm.RegisterBuiltInClass(type);
        vm.RegisterNativeMethod("CalendarItem", "Constructor", 0, (_, args) => { Item(args[0]); return Value.NothingValue; });
        void Setting(string name, Func<CalendarItemState, Value> get, Action<CalendarItemState, Value> set)
        {
            // Each setter stores the converted value and then calls Changed. A conversion that
            // throws leaves the item unchanged and repaints nothing.
            vm.RegisterNativeProperty("CalendarItem", name, (_, args) => get(Item(args[0])));
            vm.RegisterNativePropertySetter("CalendarItem", name, (_, args) =>
            {
                var item = Item(args[0]);
                set(item, args[1]);
                item.Changed?.Invoke();
                return args[1];
            });
        }
        Setting("Title", i => Value.Str(i.Title), (i, v) => i.Title = ControlMethods.RequireStringPropertyValue(v, "CalendarItem", "Title"));
        // Dates are stored as given, time of day included; Covers uses only their day parts.
        Setting("StartDate", i => Value.DateTime(i.StartDate), (i, v) => i.StartDate = v.AsDateTime);
        Setting("EndDate", i => Value.DateTime(i.EndDate), (i, v) => i.EndDate = v.AsDateTime);
        Setting("AllDay", i => Value.Bool(i.AllDay), (i, v) => i.AllDay = ControlMethods.RequireBoolPropertyValue(v, "CalendarItem", "AllDay"));
        Setting("Colour", i => Value.Colour(i.Colour.ToUInt32()), (i, v) => i.Colour = ControlMethods.RequireColourPropertyValue(v, "CalendarItem", "Colour"));
        Setting("TextColour", i => Value.Colour(i.TextColour.ToUInt32()), (i, v) => i.TextColour = ControlMethods.RequireColourPropertyValue(v, "CalendarItem", "TextColour"));
        vm.RegisterNativeProperty("CalendarItem", "Tag", (_, args) => Item(args[0]).Tag);
        vm.RegisterNativePropertySetter("CalendarItem", "Tag", (v, args) =>
        {
            var item = Item(args[0]);
            // The new value is retained before the old one is released, so assigning the Tag its
            // own current value cannot release it in between.
            v.RetainValueForNativeStorage(args[1]);
            v.ReleaseValueFromNativeStorage(item.Tag);
            item.Tag = args[1];
            return args[1];
        });

        void Change(Calendar calendar, Func<CalendarItemState[], CalendarItemState[]> change)
        {
            var box = Appointments.GetOrCreateValue(calendar);
            // The new array is built from the current one and swapped in, and the overlay repaint
            // is posted to the UI thread without waiting for it.
            box.Value = change(box.Value ?? []);
            Dispatcher.UIThread.Post(() => Overlay(calendar)?.InvalidateVisual());
        }
        vm.RegisterNativeMethod("Calendar", "AddItem", 1, (v, args) =>
        {
            var calendar = ControlMethods.Native<Calendar>(args[0]);
            var item = Item(args[1]);
            // Adding an item that is already on this calendar does nothing, so the calendar
            // retains it only once.
            if (ItemsOf(calendar).Contains(item)) return Value.NothingValue;
            // The script value stays retained while the calendar holds it; RemoveItem and
            // RemoveAllItems release it.
            v.RetainValueForNativeStorage(args[1]);
            item.Changed = () => Dispatcher.UIThread.Post(() => Overlay(calendar)?.InvalidateVisual());
            Change(calendar, items => [.. items, item]);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Calendar", "RemoveItem", 1, (v, args) =>
        {
            var calendar = ControlMethods.Native<Calendar>(args[0]);
            var item = Item(args[1]);
            if (!ItemsOf(calendar).Contains(item)) return Value.NothingValue;
            // Items are matched by reference to their state, which Item creates once per script
            // object.
            Change(calendar, items => items.Where(held => held != item).ToArray());
            item.Changed = null;
            v.ReleaseValueFromNativeStorage(args[1]);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Calendar", "RemoveAllItems", 0, (v, args) =>
        {
            var calendar = ControlMethods.Native<Calendar>(args[0]);
            // The old array is captured before the swap so that each removed item can be unhooked
            // and released once.
            var removed = ItemsOf(calendar);
            Change(calendar, _ => []);
            foreach (var item in removed)
            {
                item.Changed = null;
                v.ReleaseValueFromNativeStorage(Value.Obj(item.Instance));
            }
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Calendar", "Items", 0, (v, args) =>
            v.CreateArray(ItemsOf(ControlMethods.Native<Calendar>(args[0])).Select(item => Value.Obj(item.Instance)).ToList()));
        // The point is in the month's own coordinates, as the Calendar's mouse events give them.
        vm.RegisterNativeMethod("Calendar", "ItemAtPoint", 2, (_, args) =>
        {
            var calendar = ControlMethods.Native<Calendar>(args[0]);
            var point = new Point(args[1].AsNumber, args[2].AsNumber);
            // The point is mapped into the overlay's space on the UI thread; with no overlay, or
            // no common visual root, the result is Nothing.
            var item = Dispatcher.UIThread.Invoke(() => Overlay(calendar) is { } overlay
                && calendar.TranslatePoint(point, overlay) is { } local ? overlay.ItemAt(local) : null);
            return item is null ? Value.NothingValue : Value.Obj(item.Instance);
        });
        vm.RegisterNativeMethod("Calendar", "ToPicture", 0, (v, args) =>
        {
            var shown = ControlMethods.RequireState(args[0]).AvaloniaControl;
            var picture = Dispatcher.UIThread.Invoke(() =>
            {
                // Uses the laid-out size when both sides are positive, and otherwise the set Width
                // and Height; a control never laid out is measured and arranged at that size first
                // so that it renders.
                var size = shown.Bounds.Size is { Width: > 0, Height: > 0 } laidOut ? laidOut : new Size(shown.Width, shown.Height);
                if (shown.Bounds.Width <= 0)
                {
                    shown.Measure(size);
                    shown.Arrange(new Rect(size));
                }
                // Each side rounds up to whole pixels and is at least 1: 200.4 by 0 gives 201 by
                // 1.
                var target = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height))));
                target.Render(shown);
                return new PictureState(null, target, 1);
            });
            return PictureMethods.CreatePictureValue(v, picture);
        });
    }

    private static CalendarItemsOverlay? Overlay(Calendar calendar) =>
        (calendar.Parent as Panel)?.Children.OfType<CalendarItemsOverlay>().FirstOrDefault();

    /// <summary>A press on an appointment raises the Calendar's ItemPressed with it.</summary>
    private static void WireItemPressed(VM.VM vm, TelsarenInstance instance, Calendar calendar) =>
        Dispatcher.UIThread.Invoke(() => calendar.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // Tunnelling with handledEventsToo sees releases that the day buttons handle
            // themselves. The overlay ignores hit tests, so the item is found from the bar
            // rectangles rather than from the pointer's target.
            if (Overlay(calendar) is { } overlay && overlay.ItemAt(e.GetPosition(overlay)) is { } item)
                ControlMethods.QueueEvent(vm, instance, "ItemPressed", Value.Obj(item.Instance));
        }, RoutingStrategies.Tunnel, handledEventsToo: true));

    /// <summary>
    /// Draws a month's appointments over its day buttons: a bar with the title for each item on the
    /// day, stacked up from the bottom of the day, as many as fit.
    /// </summary>
    internal sealed class CalendarItemsOverlay : Control
    {
        private readonly Calendar _month;

        internal CalendarItemsOverlay(Calendar month)
        {
            _month = month;
            // Presses pass through to the day buttons beneath; ItemAt finds items by geometry
            // instead.
            IsHitTestVisible = false;
            // The bars follow the day buttons, so a change of month or any layout pass repaints
            // the overlay.
            month.DisplayDateChanged += (_, _) => InvalidateVisual();
            month.LayoutUpdated += (_, _) => InvalidateVisual();
        }

        /// <summary>
        /// A point outside every bar yields the default tuple, whose Item is null.
        /// </summary>
        internal CalendarItemState? ItemAt(Point point) => Bars().LastOrDefault(bar => bar.Bar.Contains(point)).Item;

        /// <summary>Where each item's bar sits on the days shown, as the month is laid out now.</summary>
        private IEnumerable<(Rect Bar, CalendarItemState Item)> Bars()
        {
            var items = ItemsOf(_month);
            if (items.Length == 0) yield break;
            foreach (var day in _month.GetVisualDescendants().OfType<CalendarDayButton>())
            {
                // Skipped are hidden buttons, buttons not bound to a DateTime, and buttons that
                // cannot be mapped into the overlay.
                if (!day.IsVisible || day.DataContext is not DateTime date || day.TranslatePoint(default, this) is not { } origin) continue;
                var cell = new Rect(origin, day.Bounds.Size);
                // Each bar is a quarter of the cell high, at least 3, and the bars stack upward
                // from 1 unit above the cell's bottom with 1 unit between them.
                var height = Math.Max(3, cell.Height / 4);
                var bottom = cell.Bottom - 1;
                foreach (var item in items.Where(item => item.Covers(date)))
                {
                    // No bar may reach into the cell's top third. A 40-high cell at top 0 gets
                    // 10-high bars at 29 to 39 and then 18 to 28; a third bar would start at 7,
                    // above 13.3, so that item and any later ones are not drawn on that day.
                    if (bottom - height < cell.Top + cell.Height / 3) break;
                    yield return (new Rect(cell.X + 1, bottom - height, Math.Max(0, cell.Width - 2), height), item);
                    bottom -= height + 1;
                }
            }
        }

        public override void Render(DrawingContext context)
        {
            // The bars are recomputed from the current layout on every render.
            foreach (var (bar, item) in Bars())
            {
                context.FillRectangle(new SolidColorBrush(item.Colour), bar, 2);
                // The title is one line at 80% of the bar height, trimmed with an ellipsis at the
                // bar's width and clipped to the bar.
                var title = new FormattedText(item.Title, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default,
                    bar.Height * 0.8, new SolidColorBrush(item.TextColour)) { MaxTextWidth = bar.Width, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
                using (context.PushClip(bar)) context.DrawText(title, new Point(bar.X + 1, bar.Y));
            }
        }
    }
}
