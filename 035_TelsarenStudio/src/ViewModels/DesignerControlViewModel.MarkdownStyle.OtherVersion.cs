/*
 * Holds one partial slice of a selected control's editable settings: Markdown styling, audio, web
 * browser, caption and behaviour. The CommunityToolkit generator turns each [ObservableProperty]
 * field into a public property that raises change notifications when set, so bound editors see
 * every edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Runtime.Models;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// ViewModel for a selected control.
/// </summary>
public partial class DesignerControlViewModel : ObservableObject
{
    [ObservableProperty] private double _baseFontSize = 14;
    [ObservableProperty] private double _lineSpacing = 1.5;
    /// <summary>
    /// The four heading scales fall from 2.0 to 1.1 as the heading level rises.
    /// </summary>
    [ObservableProperty] private double _heading1Scale = 2.0;
    [ObservableProperty] private double _heading2Scale = 1.5;
    [ObservableProperty] private double _heading3Scale = 1.25;
    [ObservableProperty] private double _heading4Scale = 1.1;
    [ObservableProperty] private double _codeFontSize = 13;
    [ObservableProperty] private int _headingColour;
    /// <summary>
    /// The hex literal is above int.MaxValue, so unchecked is required for the cast to compile; it
    /// wraps into a negative int holding the same 32 bits.
    /// </summary>
    [ObservableProperty] private int _linkColour = unchecked((int)0xFF0563C1); // dark blue
    [ObservableProperty] private int _visitedLinkColour = unchecked((int)0xFF954F72); // dark purple
    [ObservableProperty] private int _strongColour;
    [ObservableProperty] private int _emphasisColour;
    [ObservableProperty] private int _inlineCodeTextColour;
    [ObservableProperty] private int _inlineCodeBackgroundColour;
    [ObservableProperty] private int _codeBlockBackgroundColour;
    [ObservableProperty] private int _codeBlockBorderColour;
    [ObservableProperty] private int _blockquoteBorderColour;
    [ObservableProperty] private int _blockquoteTextColour;
    [ObservableProperty] private int _ruleColour;
    [ObservableProperty] private int _selectionColour;
    /// <summary>
    /// Volume starts at 1.0 and pan at its default double value.
    /// </summary>
    [ObservableProperty] private double _audioVolume = 1.0;
    [ObservableProperty] private double _audioPan;
    [ObservableProperty] private bool _audioLoop;

    // --- WebBrowser ---
    [ObservableProperty] private string _source = "";
    /// <summary>
    /// These text settings start as empty strings rather than null.
    /// </summary>
    [ObservableProperty] private string _html = "";
    [ObservableProperty] private string _baseURL = "";
    [ObservableProperty] private string _userAgent = "";
    [ObservableProperty] private string _userStyleSheet = "";
    [ObservableProperty] private bool _bridgeEnabled;
    [ObservableProperty] private bool _openLinksInBrowser = true;
    [ObservableProperty] private bool _useThemeColours = false;
    /// <summary>
    /// The download policy is kept as free text, not an enum, with "Prompt" as the default.
    /// </summary>
    [ObservableProperty] private string _downloadPolicy = "Prompt";

    // --- Container caption ---
    [ObservableProperty] private string _caption = "";
    [ObservableProperty] private bool _showCaption;

    // --- Behaviour ---
    [ObservableProperty] private bool _enabled = true;
    [ObservableProperty] private bool _visible = true;
}
