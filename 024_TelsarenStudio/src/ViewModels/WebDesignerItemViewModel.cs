using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web;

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

    public WebBreakpoint Breakpoint => _breakpoint;
    public WebControlPlacement Placement => Model.GetPlacement(_breakpoint);

    public bool Visible => Model.GetBoolean("Visible");
    public bool Enabled => Model.GetBoolean("Enabled");

    public string GetString(string propertyName) => Model.GetString(propertyName);
    public bool GetBoolean(string propertyName) => Model.GetBoolean(propertyName);
    public long GetInteger(string propertyName) => Model.GetInteger(propertyName);
    public double GetDouble(string propertyName) => Model.GetDouble(propertyName);
    public Guid GetControlReference(string propertyName) => Model.GetControlReference(propertyName);
    public IReadOnlyList<string> GetStringList(string propertyName) => Model.GetStringList(propertyName);

    /// <summary>Shows the control at another breakpoint; its placement properties change with it.</summary>
    public void SetBreakpoint(WebBreakpoint breakpoint)
    {
        if (_breakpoint == breakpoint) return;
        _breakpoint = breakpoint;
        OnPropertyChanged(nameof(Breakpoint));
        OnPropertyChanged(nameof(Placement));
    }
}
