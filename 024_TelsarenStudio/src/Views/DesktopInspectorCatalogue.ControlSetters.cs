/*
 * Applies inspector edits to one designer control's view model and records each edit as an
 * undoable step. Nearly every setter reads the current value, writes the new value (sometimes
 * clamped or normalised first), and only when the two differ hands a pair of restore and reapply
 * lambdas to the subscribed view model's PushPropertyUndoAction. The typography setters instead
 * pass a getter, a setter and a property key to ChangeDesignerTypography and do no comparison of
 * their own. The field c and the field catalogue must both be set before any setter runs. A few
 * setters also call the catalogue view's RebuildInspector, and the panel-count setter moves child
 * controls and the selected index along with the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

internal sealed partial class DesktopInspectorCatalogue
{
    private sealed partial class ControlSetters
    {
        /// <summary>
        /// The control every setter reads and writes. The undo lambdas read this field when they
        /// run, not when they are created, so pointing c at another control later makes pending
        /// undo and redo actions act on that other control.
        /// </summary>
        public DesignerControlViewModel c;

        /// <summary>
        /// Supplies the subscribed view model that receives undo actions and the view whose
        /// inspector is rebuilt. When _subscribedVm is null the property is still written, but no
        /// undo entry is recorded.
        /// </summary>
        public DesktopInspectorCatalogue catalogue;

        /// <summary>
        /// The new value is written even when it equals the old one. Only a real change pushes an
        /// undo pair, so re-selecting the same checkbox state leaves the undo stack unchanged.
        /// </summary>
        internal void SetShowsPreview(bool v)
        {
            bool old = c.ShowsPreview;
            c.ShowsPreview = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShowsPreview = old, () => c.ShowsPreview = v);
            }
        }

        /// <summary>
        /// Negative input becomes 0, and changes of 0.001 or less are not recorded. For example,
        /// going from 0.5 to 0.5004 stores 0.5004 but pushes no undo entry.
        /// </summary>
        internal void SetDragIncrement(double v)
        {
            double old = c.DragIncrement;
            double next = Math.Max(0d, v);
            c.DragIncrement = next;
            // The comparison uses the coerced value, so typing -3 when the stored value is already
            // 0 records nothing.
            if (Math.Abs(old - next) > 0.001)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.DragIncrement = old, () => c.DragIncrement = next);
            }
        }

        /// <summary>
        /// Shares BackdropImageAsset with SetImageBackdropAsset and handles the value the same way.
        /// </summary>
        internal void SetBackdropImageAsset(string v)
        {
            // The picker's "(None)" entry clears the asset to an empty string, and any other
            // choice is passed through ImageAssetPathHelper.NormalizeLogicalPath. The normalised
            // path is what gets stored and compared, so picking the same asset by a differently
            // written path records no undo step.
            string newValue = v == "(None)" ? "" : ImageAssetPathHelper.NormalizeLogicalPath(v);
            string old = c.BackdropImageAsset;
            c.BackdropImageAsset = newValue;
            if (old != newValue)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.BackdropImageAsset = old, () => c.BackdropImageAsset = newValue);
            }
        }

        internal void SetBackdropStretch(string v)
        {
            string old = c.BackdropStretch;
            c.BackdropStretch = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.BackdropStretch = old, () => c.BackdropStretch = v);
            }
        }

        internal void SetAllowFocus(bool v)
        {
            bool old = c.AllowFocus;
            c.AllowFocus = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowFocus = old, () => c.AllowFocus = v);
            }
        }

        internal void SetAllowFocusRing(bool v)
        {
            bool old = c.AllowFocusRing;
            c.AllowFocusRing = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowFocusRing = old, () => c.AllowFocusRing = v);
            }
        }

        /// <summary>
        /// There is no range check and no tolerance here. Any exact difference between doubles,
        /// however small, records an undo step.
        /// </summary>
        internal void SetFrameRate(double v)
        {
            double old = c.FrameRate;
            c.FrameRate = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.FrameRate = old, () => c.FrameRate = v);
            }
        }

        internal void SetTimerInterval(double v)
        {
            var old = c.TimerInterval;
            // The cast truncates toward zero before the floor of 1 is applied. For example, 2.9
            // gives 2, 0.5 gives 0 and then 1, and -5 gives 1.
            int interval = Math.Max(1, (int)v);
            c.TimerInterval = interval;
            // The comparison uses the truncated and floored value, so entering 3.7 over a stored 3
            // changes nothing and records nothing.
            if (old != interval)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.TimerInterval = old, () => c.TimerInterval = interval);
            }
        }

        internal void SetStartsAutomatically(bool v)
        {
            bool old = c.StartsAutomatically;
            c.StartsAutomatically = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.StartsAutomatically = old, () => c.StartsAutomatically = v);
            }
        }

        internal void SetAudioVolume(double v)
        {
            double old = c.AudioVolume;
            // The volume is kept between 0 and 1, so 1.3 is stored as 1. Changes of 0.0001 or less
            // after clamping are written but not recorded.
            double next = Math.Clamp(v, 0d, 1d);
            c.AudioVolume = next;
            if (Math.Abs(old - next) > 0.0001)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AudioVolume = old, () => c.AudioVolume = next);
            }
        }

        internal void SetAudioPan(double v)
        {
            double old = c.AudioPan;
            // Pan is kept between -1 and 1, using the same 0.0001 tolerance as volume. For
            // example, -2 is stored as -1.
            double next = Math.Clamp(v, -1d, 1d);
            c.AudioPan = next;
            if (Math.Abs(old - next) > 0.0001)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AudioPan = old, () => c.AudioPan = next);
            }
        }

        internal void SetAudioLoop(bool v)
        {
            bool old = c.AudioLoop;
            c.AudioLoop = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AudioLoop = old, () => c.AudioLoop = v);
            }
        }

        internal void SetUseSeconds(bool v)
        {
            bool old = c.UseSeconds;
            c.UseSeconds = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.UseSeconds = old, () => c.UseSeconds = v);
            }
        }

        internal void SetUse24HourClock(bool v)
        {
            bool old = c.Use24HourClock;
            c.Use24HourClock = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Use24HourClock = old, () => c.Use24HourClock = v);
            }
        }

        /// <summary>
        /// The value is stored exactly as given, with no range check.
        /// </summary>
        internal void SetMinuteIncrement(int v)
        {
            int old = c.MinuteIncrement;
            c.MinuteIncrement = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.MinuteIncrement = old, () => c.MinuteIncrement = v);
            }
        }

        /// <summary>
        /// Writes the same DateTimePickerLocaleIdentifier property that SetCalendarLocale writes,
        /// so both inspector rows edit one shared locale value.
        /// </summary>
        internal void SetDateTimePickerLocale(string v)
        {
            string old = c.DateTimePickerLocaleIdentifier;
            c.DateTimePickerLocaleIdentifier = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.DateTimePickerLocaleIdentifier = old, () => c.DateTimePickerLocaleIdentifier = v);
            }
        }

        /// <summary>
        /// Writes the same SelectedDate that SetCalendarSelectedDate writes. Dates are kept as
        /// strings and stored unparsed.
        /// </summary>
        internal void SetDateTimePickerSelectedDate(string v)
        {
            string old = c.SelectedDate;
            c.SelectedDate = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectedDate = old, () => c.SelectedDate = v);
            }
        }

        internal void SetDisplayDateStart(string v)
        {
            string old = c.DisplayDateStart;
            c.DisplayDateStart = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.DisplayDateStart = old, () => c.DisplayDateStart = v);
            }
        }

        internal void SetDisplayDateEnd(string v)
        {
            string old = c.DisplayDateEnd;
            c.DisplayDateEnd = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.DisplayDateEnd = old, () => c.DisplayDateEnd = v);
            }
        }

        /// <summary>
        /// Placeholder text is stored as given. Setting it to an empty string is an ordinary change
        /// and can be undone.
        /// </summary>
        internal void SetWatermark(string v)
        {
            string old = c.Watermark;
            c.Watermark = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Watermark = old, () => c.Watermark = v);
            }
        }

        /// <summary>
        /// Shares DateTimePickerLocaleIdentifier with SetDateTimePickerLocale, so a change here is
        /// visible through that setter's property too.
        /// </summary>
        internal void SetCalendarLocale(string v)
        {
            string old = c.DateTimePickerLocaleIdentifier;
            c.DateTimePickerLocaleIdentifier = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.DateTimePickerLocaleIdentifier = old, () => c.DateTimePickerLocaleIdentifier = v);
            }
        }

        /// <summary>
        /// Shares SelectedDate with SetDateTimePickerSelectedDate.
        /// </summary>
        internal void SetCalendarSelectedDate(string v)
        {
            string old = c.SelectedDate;
            c.SelectedDate = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectedDate = old, () => c.SelectedDate = v);
            }
        }

        internal void SetCalendarViewMode(string v)
        {
            string old = c.CalendarViewMode;
            // The raw input passes through NormaliseCalendarViewMode before it is stored. The old
            // value is compared with the normalised value, not with the raw input.
            string next = DesignerControlViewModel.NormaliseCalendarViewMode(v);
            c.CalendarViewMode = next;
            if (old != next)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarViewMode = old, () => c.CalendarViewMode = next);
            }
        }

        internal void SetCalendarDisplayDate(string v)
        {
            string old = c.CalendarDisplayDate;
            c.CalendarDisplayDate = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarDisplayDate = old, () => c.CalendarDisplayDate = v);
            }
        }

        internal void SetCalendarDisplayDateStart(string v)
        {
            string old = c.CalendarDisplayDateStart;
            c.CalendarDisplayDateStart = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarDisplayDateStart = old, () => c.CalendarDisplayDateStart = v);
            }
        }

        internal void SetCalendarDisplayDateEnd(string v)
        {
            string old = c.CalendarDisplayDateEnd;
            c.CalendarDisplayDateEnd = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarDisplayDateEnd = old, () => c.CalendarDisplayDateEnd = v);
            }
        }

        /// <summary>
        /// The day index is stored as given, with no range check here.
        /// </summary>
        internal void SetCalendarFirstDayOfWeek(int v)
        {
            int old = c.CalendarFirstDayOfWeek;
            c.CalendarFirstDayOfWeek = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarFirstDayOfWeek = old, () => c.CalendarFirstDayOfWeek = v);
            }
        }

        internal void SetCalendarShowWeekends(bool v)
        {
            bool old = c.CalendarShowWeekends;
            c.CalendarShowWeekends = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarShowWeekends = old, () => c.CalendarShowWeekends = v);
            }
        }

        /// <summary>
        /// The start and end hours are set independently. Nothing here checks that the start comes
        /// before the end.
        /// </summary>
        internal void SetCalendarWorkDayStartHour(int v)
        {
            int old = c.CalendarWorkDayStartHour;
            c.CalendarWorkDayStartHour = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarWorkDayStartHour = old, () => c.CalendarWorkDayStartHour = v);
            }
        }

        internal void SetCalendarWorkDayEndHour(int v)
        {
            int old = c.CalendarWorkDayEndHour;
            c.CalendarWorkDayEndHour = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarWorkDayEndHour = old, () => c.CalendarWorkDayEndHour = v);
            }
        }

        /// <summary>
        /// The slot length is stored unchecked, so zero or negative values reach the model as
        /// given.
        /// </summary>
        internal void SetCalendarTimeSlotMinutes(int v)
        {
            int old = c.CalendarTimeSlotMinutes;
            c.CalendarTimeSlotMinutes = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarTimeSlotMinutes = old, () => c.CalendarTimeSlotMinutes = v);
            }
        }

        internal void SetCalendarIsTodayHighlighted(bool v)
        {
            bool old = c.CalendarIsTodayHighlighted;
            c.CalendarIsTodayHighlighted = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarIsTodayHighlighted = old, () => c.CalendarIsTodayHighlighted = v);
            }
        }

        internal void SetCalendarShowTimeIndicator(bool v)
        {
            bool old = c.CalendarShowTimeIndicator;
            c.CalendarShowTimeIndicator = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.CalendarShowTimeIndicator = old, () => c.CalendarShowTimeIndicator = v);
            }
        }

        internal void SetShowAlpha(bool v)
        {
            bool old = c.ShowAlpha;
            c.ShowAlpha = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShowAlpha = old, () => c.ShowAlpha = v);
            }
        }

        /// <summary>
        /// The view name is normalised with NormaliseColourPickerView before storing and comparing,
        /// following the same pattern as the calendar view mode.
        /// </summary>
        internal void SetColourPickerSelectedView(string v)
        {
            string old = c.ColourPickerSelectedView;
            string next = DesignerControlViewModel.NormaliseColourPickerView(v);
            c.ColourPickerSelectedView = next;
            if (old != next)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ColourPickerSelectedView = old, () => c.ColourPickerSelectedView = next);
            }
        }

        /// <summary>
        /// The palette name is normalised with NormaliseColourPickerPalette before storing and
        /// comparing.
        /// </summary>
        internal void SetColourPickerPalette(string v)
        {
            string old = c.ColourPickerPalette;
            string next = DesignerControlViewModel.NormaliseColourPickerPalette(v);
            c.ColourPickerPalette = next;
            if (old != next)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ColourPickerPalette = old, () => c.ColourPickerPalette = next);
            }
        }

        internal void SetAllowTabReordering(bool value)
        {
            bool old = c.AllowTabReordering;
            c.AllowTabReordering = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.AllowTabReordering = old, () => c.AllowTabReordering = value);
            }
        }

        /// <summary>
        /// The overflow mode string is stored unnormalised, unlike the colour picker and calendar
        /// choices.
        /// </summary>
        internal void SetTabOverflowMode(string value)
        {
            string old = c.TabOverflowMode;
            c.TabOverflowMode = value;
            if (old != value)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.TabOverflowMode = old, () => c.TabOverflowMode = value);
            }
        }

        internal void SetShowCloseButtons(bool v)
        {
            bool old = c.ShowCloseButtons;
            c.ShowCloseButtons = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShowCloseButtons = old, () => c.ShowCloseButtons = v);
            }
        }

        internal void SetSelectedTabIndex(double v)
        {
            // Tabs are counted as newline-separated segments of InitialTabs, and empty segments
            // count too. For example, "A\nB\n" gives 3 tabs, and null or empty gives 0.
            int tabCount = string.IsNullOrEmpty(c.InitialTabs) ? 0 : c.InitialTabs.Split('\n', StringSplitOptions.None).Length;
            // The cast truncates the spinner value toward zero before clamping, so 1.9 becomes 1.
            int clamped = (int)v;
            // With tabs present, the index is held within 0 to tabCount - 1, so 5 with two tabs
            // becomes 1. With no tabs it is forced to 0.
            if (tabCount > 0)
            {
                clamped = Math.Clamp(clamped, 0, tabCount - 1);
            }
            else
            {
                clamped = 0;
            }
            int old = c.SelectedTabIndex;
            c.SelectedTabIndex = clamped;
            if (old != clamped)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.SelectedTabIndex = old, () => c.SelectedTabIndex = clamped);
            }
        }

        internal void SetTabFontSize(double v)
        {
            // Routes through ChangeDesignerTypography with a one-element collection and the
            // "TabFontSize" key. Change detection and undo recording are left to that method.
            catalogue._subscribedVm?.ChangeDesignerTypography<double>([c], "TabFontSize", x => x.TabFontSize, (x, value) => x.TabFontSize = value, v);
        }

        /// <summary>
        /// Unlike SetImageHasBorder, which writes the same HasBorder property, this setter rebuilds
        /// the inspector after the change and again after each undo or redo.
        /// </summary>
        internal void SetHasBorder(bool v)
        {
            bool old = c.HasBorder;
            c.HasBorder = v;
            if (old != v)
            {
                // Each lambda rebuilds the inspector after restoring or reapplying the flag, so
                // the inspector rows are regenerated from the control's state whichever direction
                // the history moves.
                catalogue._subscribedVm?.PushPropertyUndoAction(
                    () =>
                    {
                        c.HasBorder = old;
                        catalogue._view.RebuildInspector();
                    },
                    () =>
                    {
                        c.HasBorder = v;
                        catalogue._view.RebuildInspector();
                    });
                // The immediate rebuild happens even when there is no subscribed view model, but
                // only when the value actually changed.
                catalogue._view.RebuildInspector();
            }
        }

        internal void SetBorderThickness(double v)
        {
            int old = c.BorderThickness;
            // Thickness is truncated to an integer with a floor of 1. For example, 0.4 becomes 1
            // and 3.8 becomes 3.
            int val = Math.Max(1, (int)v);
            c.BorderThickness = val;
            if (old != val)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.BorderThickness = old, () => c.BorderThickness = val);
            }
        }

        /// <summary>
        /// Changing the panel count also rewrites the selected panel and the panel index of each
        /// child control. The state before and after the change is captured so one undo step can
        /// restore all of it together.
        /// </summary>
        internal void SetInitialPanelCount(int v)
        {
            // The count is clamped to 1 through 99, so 0 becomes 1 and 150 becomes 99. The old
            // count and the old selected index are read before anything is written.
            var state = new PanelCountUndo
            {
                scope = this,
                newCount = Math.Clamp(v, 1, 99),
                oldCount = c.InitialPanelCount,
                oldSelected = c.SelectedPanelIndex
            };
            // Records each child's current panel index, keyed by the child view model, using
            // IsChildOfControl to pick the children. Without a subscribed view model the map is
            // empty and no children are moved.
            state.childOldIndexes = catalogue._subscribedVm?.DesignerControls
                .Where(IsChildOfControl)
                .ToDictionary(child => child, child => child.ParentTabIndex)
                ?? new Dictionary<DesignerControlViewModel, int>();
            c.InitialPanelCount = state.newCount;
            // After clamping, a selected index outside the new range is moved to the nearest valid
            // panel. Because the new count is at least 1, the upper bound is never below 0. For
            // example, shrinking from 4 panels to 2 with panel 3 selected selects panel 1.
            if (c.SelectedPanelIndex < 0 || c.SelectedPanelIndex >= state.newCount)
            {
                c.SelectedPanelIndex = Math.Clamp(c.SelectedPanelIndex, 0, state.newCount - 1);
            }
            // Children on panels that no longer exist are moved onto the last remaining panel. For
            // example, with 2 panels, a child on panel 3 moves to panel 1, while children on lower
            // panels stay where they are.
            foreach (DesignerControlViewModel child in state.childOldIndexes.Keys)
            {
                if (child.ParentTabIndex >= state.newCount)
                {
                    child.ParentTabIndex = state.newCount - 1;
                }
            }
            // When the count is unchanged, the clamping above still runs, but no undo entry is
            // recorded and the inspector is not rebuilt.
            if (state.oldCount != state.newCount)
            {
                // The redo snapshot is taken after clamping, so redo reapplies exactly the
                // adjusted selected index and child positions that this call produced.
                var redo = new PanelCountRedo
                {
                    undo = state,
                    redoSelected = c.SelectedPanelIndex,
                    childRedoIndexes = state.childOldIndexes.Keys.ToDictionary(child => child, child => child.ParentTabIndex)
                };
                // The undo and redo are passed as method groups from the snapshot objects rather
                // than as inline lambdas, because they restore several values at once.
                catalogue._subscribedVm?.PushPropertyUndoAction(redo.undo.Undo, redo.Redo);
                catalogue._view.RebuildInspector();
            }
        }

        /// <summary>
        /// A control counts as a child when its ParentControlName matches this control's Name under
        /// an ordinal, case-insensitive comparison. For example, "panel1" matches "Panel1".
        /// </summary>
        internal bool IsChildOfControl(DesignerControlViewModel child)
        {
            return child.ParentControlName.Equals(c.Name, StringComparison.OrdinalIgnoreCase);
        }

        internal void SetImageAsset(string v)
        {
            // Same "(None)" and path normalisation rule as the backdrop asset setters, applied
            // here to ImageAsset.
            string newValue = v == "(None)" ? "" : ImageAssetPathHelper.NormalizeLogicalPath(v);
            string old = c.ImageAsset;
            c.ImageAsset = newValue;
            if (old != newValue)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ImageAsset = old, () => c.ImageAsset = newValue);
            }
        }

        internal void SetStretch(string v)
        {
            string old = c.Stretch;
            c.Stretch = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.Stretch = old, () => c.Stretch = v);
            }
        }

        internal void SetStretchDirection(string v)
        {
            string old = c.StretchDirection;
            c.StretchDirection = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.StretchDirection = old, () => c.StretchDirection = v);
            }
        }

        internal void SetImageAlignment(string v)
        {
            string old = c.ImageAlignment;
            c.ImageAlignment = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ImageAlignment = old, () => c.ImageAlignment = v);
            }
        }

        /// <summary>
        /// Writes the same HasBorder property as SetHasBorder, but without rebuilding the inspector
        /// on change, undo or redo.
        /// </summary>
        internal void SetImageHasBorder(bool v)
        {
            bool old = c.HasBorder;
            c.HasBorder = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.HasBorder = old, () => c.HasBorder = v);
            }
        }

        /// <summary>
        /// Writes BackdropImageAsset exactly as SetBackdropImageAsset does, so either setter's undo
        /// entry restores the same shared property.
        /// </summary>
        internal void SetImageBackdropAsset(string v)
        {
            string newValue = v == "(None)" ? "" : ImageAssetPathHelper.NormalizeLogicalPath(v);
            string old = c.BackdropImageAsset;
            c.BackdropImageAsset = newValue;
            if (old != newValue)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.BackdropImageAsset = old, () => c.BackdropImageAsset = newValue);
            }
        }

        /// <summary>
        /// Shares BackdropStretch with SetBackdropStretch and stores the value unnormalised.
        /// </summary>
        internal void SetImageBackdropStretch(string v)
        {
            string old = c.BackdropStretch;
            c.BackdropStretch = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.BackdropStretch = old, () => c.BackdropStretch = v);
            }
        }

        internal void SetChartTitle(string v)
        {
            string old = c.ChartTitle;
            c.ChartTitle = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ChartTitle = old, () => c.ChartTitle = v);
            }
        }

        internal void SetChartSubtitle(string v)
        {
            string old = c.ChartSubtitle;
            c.ChartSubtitle = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ChartSubtitle = old, () => c.ChartSubtitle = v);
            }
        }

        /// <summary>
        /// Resetting is delegated entirely to the view model. This setter records nothing itself,
        /// and nothing happens when no view model is subscribed.
        /// </summary>
        internal void ResetChartTypography()
        {
            catalogue._subscribedVm?.ResetDesignerChartTypography([c]);
        }

        /// <summary>
        /// Font name and size changes for the title and legend all go through
        /// ChangeDesignerTypography, each under its own property key, in the same way as
        /// SetTabFontSize.
        /// </summary>
        internal void SetChartTitleFontName(string v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography<string>([c], "ChartTitleFontName", x => x.ChartTitleFontName, (x, value) => x.ChartTitleFontName = value, v);
        }

        internal void SetChartTitleFontSize(double v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography<double>([c], "ChartTitleFontSize", x => x.ChartTitleFontSize, (x, value) => x.ChartTitleFontSize = value, v);
        }

        internal void SetChartLegendFontName(string v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography<string>([c], "ChartLegendFontName", x => x.ChartLegendFontName, (x, value) => x.ChartLegendFontName = value, v);
        }

        internal void SetChartLegendFontSize(double v)
        {
            catalogue._subscribedVm?.ChangeDesignerTypography<double>([c], "ChartLegendFontSize", x => x.ChartLegendFontSize, (x, value) => x.ChartLegendFontSize = value, v);
        }

        /// <summary>
        /// The chart type string is stored as given, with no normalisation, unlike the shape type.
        /// </summary>
        internal void SetChartType(string v)
        {
            string old = c.ChartType;
            c.ChartType = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ChartType = old, () => c.ChartType = v);
            }
        }

        internal void SetChartLabelAngle(double v)
        {
            double old = c.ChartLabelAngle;
            // The angle is kept between 0 and 90 degrees, so 120 is stored as 90 and -10 as 0.
            // Differences of 0.01 or less are written but not recorded.
            double coerced = Math.Clamp(v, 0d, 90d);
            c.ChartLabelAngle = coerced;
            if (Math.Abs(old - coerced) > 0.01)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ChartLabelAngle = old, () => c.ChartLabelAngle = coerced);
            }
        }

        internal void SetShowLegend(bool v)
        {
            bool old = c.ShowLegend;
            c.ShowLegend = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShowLegend = old, () => c.ShowLegend = v);
            }
        }

        internal void SetShowGrid(bool v)
        {
            bool old = c.ShowGrid;
            c.ShowGrid = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShowGrid = old, () => c.ShowGrid = v);
            }
        }

        internal void SetShowValues(bool v)
        {
            bool old = c.ShowValues;
            c.ShowValues = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShowValues = old, () => c.ShowValues = v);
            }
        }

        internal void SetShowTooltips(bool v)
        {
            bool old = c.ShowTooltips;
            c.ShowTooltips = v;
            if (old != v)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShowTooltips = old, () => c.ShowTooltips = v);
            }
        }

        internal void SetShapeType(string v)
        {
            string old = c.ShapeType;
            // The shape type is normalised with NormaliseShapeType, and the stored value is
            // compared against the normalised result rather than the raw input.
            string next = DesignerControlViewModel.NormaliseShapeType(v);
            c.ShapeType = next;
            if (old != next)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShapeType = old, () => c.ShapeType = next);
            }
        }

        internal void SetShapeBorderThickness(double v)
        {
            double old = c.ShapeBorderThickness;
            // Negative thickness becomes 0 and there is no upper bound. As with the label angle,
            // only changes larger than 0.01 push an undo entry.
            double coerced = Math.Max(0d, v);
            c.ShapeBorderThickness = coerced;
            if (Math.Abs(old - coerced) > 0.01)
            {
                catalogue._subscribedVm?.PushPropertyUndoAction(() => c.ShapeBorderThickness = old, () => c.ShapeBorderThickness = coerced);
            }
        }
    }
}
