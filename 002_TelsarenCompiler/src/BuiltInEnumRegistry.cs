namespace Telsaren.Compiler;

/// <summary>
/// The closed enumerations the language itself defines. The type checker registers each one the
/// built-in API catalog exposes; the runtimes build their enum classes from the same members, so
/// compiled values and runtime values agree.
/// </summary>
public static class BuiltInEnumRegistry
{
    public sealed record Member(string Name, long Value);

    public sealed record Definition(TypeSymbol Type, IReadOnlyList<Member> Members);

    public static IReadOnlyList<Definition> All { get; } =
    [
        Enumerated(TypeSymbol.SystemArchitectures, "Unknown", "X86", "X64", "Arm", "Arm64"),
        Enumerated(TypeSymbol.SocketError, "ConnectionFailed", "ConnectionRefused", "ConnectionReset", "Timeout", "DNSResolutionFailed",
            "SSLError", "AddressInUse", "NotConnected", "AlreadyConnected", "SocketClosed", "InvalidAddress", "WebSocketError"),
        Enumerated(TypeSymbol.SerialTransport, "Unknown", "BuiltIn", "USB", "Bluetooth"),
        Enumerated(TypeSymbol.SerialError, "Unknown", "PortNotFound", "AccessDenied", "PortBusy", "AlreadyOpen", "NotOpen",
            "InvalidConfiguration", "Busy", "Timeout", "Cancelled", "Disconnected", "ReadFailed", "WriteFailed", "BufferOverflow",
            "Framing", "Parity", "Overrun", "BreakCondition", "BackendUnavailable"),
        Enumerated(TypeSymbol.SerialParity, "None", "Odd", "Even", "Mark", "Space"),
        Enumerated(TypeSymbol.SerialStopBits, "One", "OnePointFive", "Two"),
        Enumerated(TypeSymbol.SerialFlowControl, "None", "XOnXOff", "RequestToSend", "RequestToSendXOnXOff"),
        Enumerated(TypeSymbol.SerialLineState, "ClearToSend", "DataSetReady", "DataCarrierDetect", "RingIndicator", "Break"),
        Enumerated(TypeSymbol.LLMMessageRole, "System", "User", "Assistant", "Tool"),
        Enumerated(TypeSymbol.LLMContentKind, "Text", "ReasoningSummary", "Image", "File", "Unknown"),
        Enumerated(TypeSymbol.LLMSupport, "Unknown", "Supported", "Unsupported"),
        Enumerated(TypeSymbol.LLMFinishReason, "Stop", "ToolCalls", "Length", "ContentFiltered", "Safety", "InvalidToolCall", "Unknown"),
        Enumerated(TypeSymbol.LLMReasoningMode, "Default", "Disabled", "Enabled"),
        Enumerated(TypeSymbol.LLMReasoningEffort, "Default", "Low", "Medium", "High"),
        Enumerated(TypeSymbol.LLMToolChoice, "Auto", "None", "Required"),
        Enumerated(TypeSymbol.LLMErrorKind, "Provider", "Authentication", "RateLimit", "Timeout", "Cancelled", "Transport", "Protocol",
            "InvalidRequest", "UnsupportedCapability", "Persistence"),
        Enumerated(TypeSymbol.LLMStreamEventKind, "Text", "Reasoning", "ToolCall", "Usage", "Completed"),
        // The control enums the designers' inspectors and the Mobile catalogue read, with the members
        // (and numbers) the runtimes give them: 018's image enums, 011 WebStdLib's control enums,
        // Avalonia's tick placements, the window designer's tab overflow modes, and the mobile
        // layout's title styles; the vertical TextAlignment names share the horizontal ordinals.
        Enumerated(TypeSymbol.ImageStretch, "None", "Fill", "Uniform", "UniformToFill"),
        Enumerated(TypeSymbol.ImageStretchDirection, "Both", "UpOnly", "DownOnly"),
        Enumerated(TypeSymbol.ImageAlignment, "Centre", "TopLeft", "Top", "TopRight", "Left", "Right", "BottomLeft", "Bottom", "BottomRight"),
        Enumerated(TypeSymbol.Orientation, "Horizontal", "Vertical"),
        Enumerated(TypeSymbol.SelectionMode, "Single", "Multiple"),
        Enumerated(TypeSymbol.ChartType, "Bar", "HorizontalBar", "Line", "Pie", "Doughnut", "Scatter", "StackedBar", "StackedHorizontalBar"),
        Enumerated(TypeSymbol.PDFZoomMode, "Custom", "FitWidth", "FitPage"),
        Enumerated(TypeSymbol.SymbolPosition, "Leading", "Trailing", "Above", "Below"),
        Enumerated(TypeSymbol.TabOverflowMode, "Wrap", "Scroll"),
        Enumerated(TypeSymbol.TickPlacement, "None", "TopLeft", "BottomRight", "Outside"),
        new(TypeSymbol.TextAlignment, [new("Left", 0), new("Centre", 1), new("Right", 2), new("Top", 0), new("Middle", 1), new("Bottom", 2)]),
        Enumerated(TypeSymbol.TextStyle, "Body", "Title", "Headline", "Subheadline", "Caption", "Footnote"),
        Enumerated(TypeSymbol.KeyboardType, "Default", "Email", "Number", "Decimal", "Phone", "URL"),
        Enumerated(TypeSymbol.ReturnKeyType, "Default", "Done", "Go", "Next", "Search", "Send"),
        Enumerated(TypeSymbol.MobileNavigationKind, "Push", "Pop", "PopToRoot", "Replace", "SelectTab"),
        Enumerated(TypeSymbol.MobilePageTitleStyle, "Automatic", "Compact", "Large"),
        Enumerated(TypeSymbol.ColourPickerView, "Spectrum", "Palette", "Components"),
        Enumerated(TypeSymbol.ColourPickerPalette, "Standard", "Material", "Flat")
    ];

    /// <summary>Members numbered from zero in the order given, as the runtimes' codes are.</summary>
    private static Definition Enumerated(TypeSymbol type, params string[] names)
        => new(type, names.Select((name, index) => new Member(name, index)).ToArray());

    public static bool TryGetMembers(string typeName, out IReadOnlyList<Member> members)
    {
        var definition = All.FirstOrDefault(d => string.Equals(d.Type.Name, typeName, StringComparison.OrdinalIgnoreCase));
        members = definition?.Members ?? Array.Empty<Member>();
        return definition != null;
    }
}
