/*
 * Builds the inspector's Selected Time row for one or more selected controls. It reduces each
 * control to its effective initial time (null when none is fixed) and shows either that single
 * value or "Mixed". A picked time, or the reset button, is written back to every control inside
 * one Mutate call. Both methods expect at least one control, because they index the first control
 * and the first distinct time.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The Selected Time row of a TimePicker: the initial Hour/Minute/Second the layout stores while
/// TimePickerInitialTimeSet is on; unset (the current time at launch) otherwise.
/// </summary>
public partial class ControlInspectorView
{
    internal void AddSingleTimePickerSelectedTimeRow(DesignerControlViewModel control) =>
        AddMultiTimePickerSelectedTimeRow([control]);

    internal void AddMultiTimePickerSelectedTimeRow(IReadOnlyList<DesignerControlViewModel> controls)
    {
        // Each value is clamped before the TimeSpan is built, so Hour 25, Minute 70, Second 5
        // reads as 23:59:05. Distinct folds equal times together, and null counts as a value of
        // its own, so one control with a fixed time and one without makes two entries and the row
        // shows as mixed.
        var times = controls
            .Select(control => control.TimePickerInitialTimeSet
                ? new TimeSpan(Math.Clamp(control.Hour, 0, 23), Math.Clamp(control.Minute, 0, 59), Math.Clamp(control.Second, 0, 59))
                : (TimeSpan?)null)
            .Distinct()
            .ToArray();
        var isMixed = times.Length > 1;
        var first = controls[0];
        // Seconds and the 24-hour clock are used only when every control asks for them. The minute
        // increment comes from the first control and is raised to at least 1.
        var picker = new InspectorTimePicker
        {
            SelectedTime = isMixed ? null : times[0],
            EmptyDisplayText = isMixed ? "Mixed" : "Current at launch",
            UseSeconds = controls.All(control => control.UseSeconds),
            ClockIdentifier = controls.All(control => control.Use24HourClock) ? "24HourClock" : "12HourClock",
            MinuteIncrement = Math.Max(1, first.MinuteIncrement),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        void Apply(TimeSpan? time) =>
            Mutate(() =>
            {
                foreach (var control in controls)
                {
                    // Clearing the time only turns the flag off. The stored Hour, Minute and
                    // Second stay as they were, ready for the next time the flag is set.
                    control.TimePickerInitialTimeSet = time is not null;
                    if (time is { } value)
                    {
                        control.Hour = value.Hours;
                        control.Minute = value.Minutes;
                        control.Second = value.Seconds;
                    }
                }
            });
        picker.SelectedTimeChanged += (_, _) =>
        {
            // Picker changes made while _suppressSync is set are not written back to the controls.
            if (!_suppressSync)
                Apply(picker.SelectedTime);
        };
        var reset = new Button
        {
            Content = "×",
            Padding = new Avalonia.Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = isMixed || times[0] is not null,
        };
        ToolTip.SetTip(reset, "Clear the fixed time and use the current local time when the control is created.");
        reset.Click += (_, _) => Apply(null);
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(reset, 1);
        row.Children.Add(picker);
        row.Children.Add(reset);
        AddEditorRow("Selected Time", row);
    }
}
