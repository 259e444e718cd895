using System.Linq;
using System.Threading;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed partial class WebPageDesignerViewModel
{
    private static int _controlPropertyTouch;

    /// <summary>A new number for each in-place control property edit the inspector makes.</summary>
    internal static int NextControlPropertyTouch => Interlocked.Increment(ref _controlPropertyTouch);

    /// <summary>The number of the last in-place edit written to the page.</summary>
    internal int DataBindingTouchIndex { get; private set; }

    /// <summary>
    /// The inspector has changed the document's controls in place (SetInteger, SetString,
    /// SetStringList): the page's layout becomes the document's, as one undo step from the layout
    /// the page held before.
    /// </summary>
    internal bool SetDataBindingTouchIndex(int touch)
    {
        DataBindingTouchIndex = touch;
        var before = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
        var after = WebLayoutModelEditor.Capture(_page.Code, WebLayoutSerializer.Serialize(_document));
        if (after.LayoutXml == before.LayoutXml) return false;
        return Commit(new WebLayoutEdit(before, after), SelectedControls.Select(control => control.Id).ToArray());
    }

    /// <summary>Writes a value the inspector has just set in place on the selected control to the page.</summary>
    internal bool SetControlPropertyOnTouch(object value) => SetDataBindingTouchIndex(NextControlPropertyTouch);
}
