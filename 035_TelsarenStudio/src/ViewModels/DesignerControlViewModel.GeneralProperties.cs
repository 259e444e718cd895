/*
 * Holds a designer control's general settings (tab order, text entry, tag behaviour, colours,
 * font, anchoring locks and alignment) as observable state that a view can bind to, in one part of
 * a partial class. It has no methods and sets no value after construction, so each field's
 * starting value is its only behaviour here.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class DesignerControlViewModel : ObservableObject
{
    /// <summary>
    /// The CommunityToolkit source generator turns each marked field into a public property, such
    /// as _tabIndex into TabIndex, that raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty]
    private int _tabIndex;

    [ObservableProperty]
    private bool _tabStop;

    [ObservableProperty]
    private bool _acceptTabs;

    [ObservableProperty]
    private string _placeholderText;

    [ObservableProperty]
    private bool _readOnly;

    /// <summary>
    /// These two start as true, so a new control shows close buttons on tags and splits input on
    /// commas until changed.
    /// </summary>
    [ObservableProperty]
    private bool _tagsHaveCloseButton = true;

    [ObservableProperty]
    private bool _parseOnComma = true;

    [ObservableProperty]
    private bool _allowDuplicates;

    [ObservableProperty]
    private int _maximumTags;

    [ObservableProperty]
    private int _suggestionMinimumLength = 2;

    /// <summary>
    /// Each colour is a plain int beside a separate boolean, and nothing here links them, so code
    /// that sets one must set the other.
    /// </summary>
    [ObservableProperty]
    private int _selectionBackground;

    [ObservableProperty]
    private int _selectionText;

    [ObservableProperty]
    private bool _hasExplicitSelectionBackground;

    [ObservableProperty]
    private bool _hasExplicitSelectionText;

    [ObservableProperty]
    private int _tagBackgroundColour;

    [ObservableProperty]
    private bool _hasExplicitTagBackgroundColour;

    [ObservableProperty]
    private int _tagTextColour;

    [ObservableProperty]
    private bool _hasExplicitTagTextColour;

    [ObservableProperty]
    private bool _checked;

    [ObservableProperty]
    private string _groupName;

    [ObservableProperty]
    private double _opacity = 1;

    [ObservableProperty]
    private string _toolTip;

    [ObservableProperty]
    private string _tag;

    [ObservableProperty]
    private string _mouseCursor;

    [ObservableProperty]
    private double _fontSize = 13;

    [ObservableProperty]
    private bool _bold;

    [ObservableProperty]
    private bool _italic;

    [ObservableProperty]
    private string _fontName;

    /// <summary>
    /// A new control starts locked to the left and top edges only.
    /// </summary>
    [ObservableProperty]
    private bool _lockLeft = true;

    [ObservableProperty]
    private bool _lockTop = true;

    [ObservableProperty]
    private bool _lockRight;

    [ObservableProperty]
    private bool _lockBottom;

    [ObservableProperty]
    private bool _isLocked;

    [ObservableProperty]
    private bool _isMouseDragLocked;

    [ObservableProperty]
    private string _scope;

    /// <summary>
    /// Alignment is held as free text with the default "Centre", so any reader must compare against
    /// that exact spelling.
    /// </summary>
    [ObservableProperty]
    private string _textAlign = "Centre";

    [ObservableProperty]
    private string _symbol;
}
