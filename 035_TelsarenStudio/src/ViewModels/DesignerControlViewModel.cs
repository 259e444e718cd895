using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.WebCanvas.Client;
using Telsaren.Printing;
using Telsaren.StdLib;
using SkiaSharp;
using Telsaren.VM;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace Telsaren.Studio.ViewModels;

public partial class DesignerControlViewModel : ObservableObject
{
    /// <summary>Padding</summary>
    [ObservableProperty] private int _padding = 8;

    /// <summary>CornerRadius</summary>
    [ObservableProperty] private int _cornerRadius = 8;

    /// <summary>BaseFontSize</summary>
    [ObservableProperty] private double _baseFontSize = 14.0;

    /// <summary>LineSpacing</summary>
    [ObservableProperty] private double _lineSpacing = 1.5;

    /// <summary>Heading1Scale</summary>
    [ObservableProperty] private double _heading1Scale = 2.0;

    /// <summary>Heading2Scale</summary>
    [ObservableProperty] private double _heading2Scale = 1.5;

    /// <summary>Heading3Scale</summary>
    [ObservableProperty] private double _heading3Scale = 1.25;

    /// <summary>Heading4Scale</summary>
    [ObservableProperty] private double _heading4Scale = 1.1;

    /// <summary>CodeFontSize</summary>
    [ObservableProperty] private double _codeFontSize = 13.0;

    /// <summary>HeadingColour</summary>
    [ObservableProperty] private int _headingColour = unchecked((int)0xFF222222);

    /// <summary>LinkColour</summary>
    [ObservableProperty] private int _linkColour = unchecked((int)0xFF1565C0);

    /// <summary>VisitedLinkColour</summary>
    [ObservableProperty] private int _visitedLinkColour = unchecked((int)0xFF7B1FA2);

    /// <summary>StrongColour</summary>
    [ObservableProperty] private int _strongColour = unchecked((int)0xFF000000);

    /// <summary>EmphasisColour</summary>
    [ObservableProperty] private int _emphasisColour = unchecked((int)0xFF000000);

    /// <summary>InlineCodeTextColour</summary>
    [ObservableProperty] private int _inlineCodeTextColour = unchecked((int)0xFFC62828);

    /// <summary>InlineCodeBackgroundColour</summary>
    [ObservableProperty] private int _inlineCodeBackgroundColour = 0;

    /// <summary>CodeBlockBackgroundColour</summary>
    [ObservableProperty] private int _codeBlockBackgroundColour = unchecked((int)0xFFF5F5F5);

    /// <summary>CodeBlockBorderColour</summary>
    [ObservableProperty] private int _codeBlockBorderColour = unchecked((int)0xFFDDDDDD);

    /// <summary>BlockquoteBorderColour</summary>
    [ObservableProperty] private int _blockquoteBorderColour = unchecked((int)0xFF1565C0);

    /// <summary>BlockquoteTextColour</summary>
    [ObservableProperty] private int _blockquoteTextColour = unchecked((int)0xFF555555);

    /// <summary>RuleColour</summary>
    [ObservableProperty] private int _ruleColour = unchecked((int)0xFFCCCCCC);

    /// <summary>SelectionColour</summary>
    [ObservableProperty] private int _selectionColour = unchecked((int)0xFFBBDEFB);

    /// <summary>AudioVolume</summary>
    [ObservableProperty] private double _audioVolume = 1.0;

    /// <summary>AudioPan</summary>
    [ObservableProperty] private double _audioPan = 0.0;

    /// <summary>AudioLoop</summary>
    [ObservableProperty] private bool _audioLoop = false;

    /// <summary>Source</summary>
    [ObservableProperty] private string _source = "";

    /// <summary>Html</summary>
    [ObservableProperty] private string _html = "";

    /// <summary>BaseURL</summary>
    [ObservableProperty] private string _baseURL = "";

    /// <summary>UserAgent</summary>
    [ObservableProperty] private string _userAgent = "";

    /// <summary>UserStyleSheet</summary>
    [ObservableProperty] private string _userStyleSheet = "";

    /// <summary>BridgeEnabled</summary>
    [ObservableProperty] private bool _bridgeEnabled = false;

    /// <summary>OpenLinksInBrowser</summary>
    [ObservableProperty] private bool _openLinksInBrowser = true;

    /// <summary>UseThemeColours</summary>
    [ObservableProperty] private bool _useThemeColours = true;

    /// <summary>DownloadPolicy</summary>
    [ObservableProperty] private string _downloadPolicy = "Block";

    /// <summary>Caption</summary>
    [ObservableProperty] private string _caption = "";

    /// <summary>ShowCaption</summary>
    [ObservableProperty] private bool _showCaption = false;

    /// <summary>Enabled</summary>
    [ObservableProperty] private bool _enabled = true;

    /// <summary>Visible</summary>
    [ObservableProperty] private bool _visible = true;
}
