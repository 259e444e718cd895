using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// A control of a Web page as the page designer shows it: the layout model's control seen at the
/// designer's current breakpoint, with its selection state.
/// </summary>
public sealed partial class WebDesignerItemViewModel : ObservableObject
{
    private WebBreakpoint _breakpoint;

    public WebDesignerItemViewModel(WebControlModel model, WebBreakpoint breakpoint)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        _breakpoint = breakpoint;
    }

    public WebControlModel Model { get; }

    public Guid Id => Model.Id;
    public string Type => Model.Type;
    public string Name => Model.Name;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public bool IsLocked => Model.IsLocked;
    public bool IsMouseDragLocked => Model.IsMouseDragLocked;

    /// <summary>The control type's catalogue entry; an unknown type reads as a Label.</summary>
    public WebControlDescriptor Descriptor =>
        WebControlDescriptors.Find(Model.Type) ?? WebControlDescriptors.Find(WebControlContracts.Label)!;

    /// <summary>
    /// The properties the inspector offers for the control's type, base types first: those a layout
    /// stores (the name is no property of them: the inspector's name box renames the control).
    /// </summary>
    public IReadOnlyList<WebControlPropertyDescriptor> EditableProperties =>
        [.. WebControlDescriptors.Properties(Model.Type).Where(property => property.IsLayoutProperty)];

    public WebBreakpoint Breakpoint => _breakpoint;
    public WebControlPlacement Placement => Model.GetPlacement(_breakpoint);
    public int Row => Placement.Row;
    public int Column => Placement.Column;
    public int ColumnSpan => Placement.ColumnSpan;
    public int RowSpan => Placement.RowSpan;
    public WebHeightMode HeightMode => Placement.HeightMode;

    public bool Visible => Model.GetBoolean("Visible");
    public bool Enabled => Model.GetBoolean("Enabled");

    public string GetString(string propertyName) => Model.GetString(propertyName);
    public bool GetBoolean(string propertyName) => Model.GetBoolean(propertyName);
    public long GetInteger(string propertyName) => Model.GetInteger(propertyName);
    public double GetDouble(string propertyName) => Model.GetDouble(propertyName);
    public Guid GetControlReference(string propertyName) => Model.GetControlReference(propertyName);
    public IReadOnlyList<string> GetStringList(string propertyName) => Model.GetStringList(propertyName);
    public WebLayoutPropertyValue GetProperty(string propertyName) => Model.GetProperty(propertyName);

    public void SetInteger(string propertyName, long value) => ApplyProperty(propertyName, WebPropertyValue.Integer(value));
    public void SetString(string propertyName, string value) =>
        ApplyProperty(propertyName, WebPropertyValue.String(value, WebControlDescriptors.Property(Model.Type, propertyName)?.MaximumStringLength ?? 65536));
    public void SetStringList(string propertyName, IEnumerable<string> values) =>
        ApplyProperty(propertyName, WebPropertyValue.StringList(values));

    private void ApplyProperty(string propertyName, WebPropertyValue value)
    {
        Model.SetProperty(propertyName, WebLayoutPropertyValue.FromRuntime(value));
        OnPropertyChanged(propertyName);
    }

    /// <summary>Shows the control at another breakpoint; its placement properties change with it.</summary>
    public void SetBreakpoint(WebBreakpoint breakpoint)
    {
        if (_breakpoint == breakpoint) return;
        _breakpoint = breakpoint;
        OnPropertyChanged(nameof(Breakpoint));
        OnPropertyChanged(nameof(Placement));
    }
}
