using System;
using System.Linq;
using Avalonia.Controls;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Views;

/// <summary>
/// The mobile designer's device box: the catalogue's devices by name, and "Custom" for a scenario
/// that matches none. Choosing a device reports its name; showing one (SelectedDeviceName) does not.
/// </summary>
internal sealed class MobileDevicePicker : ComboBox
{
    internal const string CustomName = "Custom";
    private bool _showing;

    public MobileDevicePicker()
    {
        ItemsSource = MobileDesignerScenarioPresets.DeviceCatalogue
            .Select(preset => preset.DisplayName)
            .Append(CustomName)
            .ToArray();
        SelectionChanged += (_, _) =>
        {
            if (!_showing && SelectedItem is string name)
                DeviceSelected?.Invoke(name);
        };
    }

    protected override Type StyleKeyOverride => typeof(ComboBox);

    internal event Action<string>? DeviceSelected;

    internal string SelectedDeviceName
    {
        get => SelectedItem as string ?? CustomName;
        set
        {
            _showing = true;
            try { SelectedItem = value; }
            finally { _showing = false; }
        }
    }
}
