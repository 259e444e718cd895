/*
 * Binds the script-visible PDFViewer members to a session's PDF operations and normalises the
 * message shown for a load failure. Each native method or setter receives the instance in call[0]
 * and its arguments from call[1] on. It checks or converts them, then hands off to
 * WebRuntimeSession, so an argument rejected here never reaches the session. Sanitise strips
 * control characters, caps the length and falls back to a default text for each error code.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.PDFViewer;

public static class WebPdfErrorMessages
{
    public const string DefaultInvalidDocument =
        "The document is not a valid PDF or its first page could not be prepared.";
    public const string DefaultPasswordRequired =
        "The document is encrypted and requires a password.";
    public const string DefaultUnsupported = "The document has no supported page presentation.";
    public const string DefaultLoadFailed = "The document could not be transferred or displayed.";
    public const string DefaultTooLarge = "The document exceeds the size or page limits.";
    public const string DeadlineExceeded = "The document did not finish loading in time.";
    /// <summary>
    /// Keyed by error code, matching the index of the same name in WebPdfViewerProtocol.ErrorNames;
    /// code 3 has no public constant.
    /// </summary>
    private static readonly Dictionary<int, string> Defaults = new()
    {
        [1] = DefaultInvalidDocument, [2] = DefaultPasswordRequired,
        [3] = "The PDF resource is missing, unreadable, or not deployed.", [4] = DefaultTooLarge,
        [5] = DefaultLoadFailed, [6] = DefaultUnsupported
    };

    /// <summary>
    /// Control characters are stripped and the result is truncated to MaximumErrorMessageLength
    /// before a text is chosen. For a known code, a message shorter than its default is replaced by
    /// that default: code 2 with "Locked" returns DefaultPasswordRequired. For an unknown code an
    /// empty result becomes DefaultLoadFailed, so code 9 with only a control character yields that
    /// text.
    /// </summary>
    public static string Sanitise(int errorCode, string? message)
    {
        var cleaned = new string((message ?? "").Where(character => !char.IsControl(character)).ToArray());
        if (cleaned.Length > WebPdfViewerProtocol.MaximumErrorMessageLength)
            cleaned = cleaned[..WebPdfViewerProtocol.MaximumErrorMessageLength];
        if (Defaults.TryGetValue(errorCode, out var canonical) && cleaned.Length < canonical.Length)
            return canonical;
        return cleaned.Length == 0 ? Defaults.GetValueOrDefault(errorCode, DefaultLoadFailed) : cleaned;
    }
}

public static class WebPdfViewerMethods
{
    /// <summary>
    /// Load is registered twice, with argument counts 1 and 2; the two-argument form also takes a
    /// content type.
    /// </summary>
    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        RegisterZoomAndResource(vm, session);
        RegisterPageNavigation(vm, session);

        vm.RegisterNativeMethod("PDFViewer", "Clear", 0,
            (_, call) => { session.PdfClear(call[0].AsObject); return Value.NothingValue; });
        // Loads start on the session and finish when the browser reports the document.
        vm.RegisterNativeMethod("PDFViewer", "Load", 1, (_, call) =>
        { session.PdfLoadBytes(call[0].AsObject, call[1], ""); return Value.NothingValue; });
        vm.RegisterNativeMethod("PDFViewer", "Load", 2, (_, call) =>
        {
            // The content type is trimmed and compared ignoring case, so " Application/PDF "
            // passes; anything else, including a non-string, throws before loading starts.
            if (!call[2].IsString || !call[2].AsString.Trim().Equals("application/pdf", StringComparison.OrdinalIgnoreCase))
                throw new RuntimeError("PDFViewer.Load accepts only application/pdf content.", SourceLocation.None, ErrorCategory.InvalidArgument);
            session.PdfLoadBytes(call[0].AsObject, call[1], "");
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("PDFViewer", "LoadResource", 1, (_, call) =>
        { session.PdfLoadResource(call[0].AsObject, call[1].AsString, explicitReload: true); return Value.NothingValue; });
    }

    private static void RegisterZoomAndResource(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativePropertySetter("PDFViewer", "Zoom", (_, call) =>
        { session.PdfSetZoom(call[0].AsObject, RequireZoom(call[1]), null); return Value.NothingValue; });
        // Zoom and ZoomMode share PdfSetZoom, each passing null for the value it does not set. The
        // checked cast throws OverflowException for an Integer outside the Int32 range.
        vm.RegisterNativePropertySetter("PDFViewer", "ZoomMode", (_, call) =>
        { session.PdfSetZoom(call[0].AsObject, null, checked((int)call[1].AsInt)); return Value.NothingValue; });
        vm.RegisterNativePropertySetter("PDFViewer", "ResourceName", (_, call) =>
        { session.PdfLoadResource(call[0].AsObject, call[1].AsString, explicitReload: false); return Value.NothingValue; });
    }

    private static void RegisterPageNavigation(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativePropertySetter("PDFViewer", "PageIndex", (_, call) =>
        { session.PdfNavigate(call[0].AsObject, checked((int)call[1].AsInt)); return Value.NothingValue; });
    }

    /// <summary>
    /// Only a Double is accepted, so an Integer 2 is rejected. The range check is inclusive, so 8
    /// passes and 0.05 fails.
    /// </summary>
    private static double RequireZoom(Value value)
    {
        if (!value.IsDouble || !double.IsFinite(value.AsDouble))
            throw new RuntimeError("PDFViewer.Zoom requires a finite Double.", SourceLocation.None, ErrorCategory.TypeMismatch);
        if (value.AsDouble is < WebPdfViewerProtocol.MinimumZoom or > WebPdfViewerProtocol.MaximumZoom)
            throw new RuntimeError($"PDFViewer.Zoom must be between {WebPdfViewerProtocol.MinimumZoom} and {WebPdfViewerProtocol.MaximumZoom}.",
                SourceLocation.None, ErrorCategory.TypeMismatch);

        return value.AsDouble;
    }
}
