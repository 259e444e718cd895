/*
 * Pairs a nullable control id with a display label as one selectable option, so an option can have
 * a label but no id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System;

namespace Telsaren.Studio.Views;

public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    private sealed record ControlReferenceOption(Guid? Id, string Label)
    {
        /// <summary>
        /// Replaces the record's generated member listing, so controls that show items through
        /// ToString display only the label.
        /// </summary>
        public override string ToString() => Label;
    }
}
