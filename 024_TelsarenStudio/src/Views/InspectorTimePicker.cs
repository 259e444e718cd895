/*
 * Extends the time picker so that it shows placeholder text when no time is selected. It finds
 * named template parts when the template is applied. The presentation is refreshed when the
 * template is applied, when SelectedTime changes and when the placeholder text changes. An empty
 * value puts the placeholder in the hour text, widens the hour host and makes the remaining parts
 * transparent; a chosen time clears those overrides.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

internal sealed class InspectorTimePicker : Avalonia.Controls.TimePicker
{
    private Avalonia.Controls.Border? _firstPickerHost;
    private Avalonia.Controls.TextBlock? _hourText;
    private Avalonia.Controls.Control[] _emptyStateHiddenParts = [];

    /// <summary>
    /// Reusing the base type as style key makes the stock TimePicker theme and template apply to
    /// this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.TimePicker);

    public string EmptyDisplayText
    {
        get => _emptyDisplayText;
        set
        {
            // An identical string returns early, skipping a redundant refresh.
            if (string.Equals(_emptyDisplayText, value, StringComparison.Ordinal)) return;
            _emptyDisplayText = value;
            UpdateEmptyStatePresentation();
        }
    }

    private string _emptyDisplayText = "Unset";

    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Find yields null for absent parts, and each later use checks for that.
        _firstPickerHost = e.NameScope.Find<Avalonia.Controls.Border>("PART_FirstPickerHost");
        _hourText = e.NameScope.Find<Avalonia.Controls.TextBlock>("PART_HourTextBlock");
        _emptyStateHiddenParts =
        [
            e.NameScope.Find<Avalonia.Controls.TextBlock>("PART_MinuteTextBlock"),
            e.NameScope.Find<Avalonia.Controls.TextBlock>("PART_SecondTextBlock"),
            e.NameScope.Find<Avalonia.Controls.TextBlock>("PART_PeriodTextBlock"),
            e.NameScope.Find<Avalonia.Controls.Control>("PART_FirstColumnDivider"),
            e.NameScope.Find<Avalonia.Controls.Control>("PART_SecondColumnDivider"),
            e.NameScope.Find<Avalonia.Controls.Control>("PART_ThirdColumnDivider")
        ];
        UpdateEmptyStatePresentation();
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == Avalonia.Controls.TimePicker.SelectedTimeProperty)
            UpdateEmptyStatePresentation();
    }

    private void UpdateEmptyStatePresentation()
    {
        // Before a template is applied both parts are null and nothing changes.
        if (_firstPickerHost is null || _hourText is null) return;
        if (SelectedTime is not null)
        {
            // ClearValue returns span and opacity to the template's own values rather than to
            // fixed numbers.
            _firstPickerHost.ClearValue(Avalonia.Controls.Grid.ColumnSpanProperty);
            foreach (var part in _emptyStateHiddenParts) part?.ClearValue(Avalonia.Visual.OpacityProperty);
            return;
        }

        // The Empty state uses the editable token itself instead of a second
        // overlay. Avalonia then lays out, focuses and hit-tests the one
        // control that the user actually sees.
        _hourText.Text = EmptyDisplayText;
        // Widening the hour host lets the placeholder use the space of the columns whose parts are
        // hidden below.
        Avalonia.Controls.Grid.SetColumnSpan(_firstPickerHost, 7);
        foreach (var part in _emptyStateHiddenParts)
            if (part is not null) part.Opacity = 0;
    }
}
