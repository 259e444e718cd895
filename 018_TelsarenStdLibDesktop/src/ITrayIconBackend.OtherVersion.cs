/*
 * Defines a disposable tray icon backend that callers configure through icon, menu, tooltip and
 * visibility setters. Availability is an integer with a change event.
 */
using Avalonia.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal interface ITrayIconBackend : IDisposable
{
    int Availability { get; }

    bool UsesTemplateIcons { get; }

    event Action<int> AvailabilityChanged;

    void SetIcon(TelsarenInstance picture, bool isTemplate);

    void SetMenu(Action<NativeMenu> updateMenu);

    void SetToolTip(string toolTip);

    void SetVisible(bool visible);
}
