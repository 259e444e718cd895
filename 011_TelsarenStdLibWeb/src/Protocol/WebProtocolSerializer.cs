/*
 * Converts between typed protocol messages and the JSON text exchanged with the browser. Outgoing
 * messages are built by the public Serialize methods through the private Serialize helper, which
 * runs a writer callback over a growable byte buffer and returns the UTF-8 text; many of them
 * check their input first and throw ArgumentException, and large bodies are split into base64
 * chunk messages by lazy iterators. Incoming JSON is parsed once by TryParseClientMessage, which
 * dispatches on the "message" tag to a private Parse method and returns either a WebClientMessage
 * or a WebProtocolError. The parsers share the HasOnlyProperties field whitelist, the TryRead
 * helpers and Fail, so unknown fields, duplicate fields, wrong JSON kinds and out-of-range values
 * are refused.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.StdLib.Web.Protocol;

/// <summary>Browser protocol message tag constants and JSON codecs.</summary>
public static class WebProtocolSerializer
{
    /// <summary>
    /// Each Message constant is the exact value of the "message" property: serializers write it as
    /// the first tag of their object and TryParseClientMessage switches on it with ordinal string
    /// comparison, so changing a value changes the wire protocol on both sides at once.
    /// </summary>
    public const string MessageAudioPlayers = "audioPlayers"; public const string MessageAudioReport="audioReport";
    public const string MessageBarcodeScanResult="barcodeScanResult";
    /// <summary>
    /// MaximumBarcodeTextLength bounds the text of a successful scan. MaximumCameraIdLength, 1024
    /// characters, is also reused below as the bound for ComboBox auto-complete and suggestion
    /// text, TagField suggestions and reconnect credentials, so changing it moves all of those
    /// limits together.
    /// </summary>
    public const int MaximumBarcodeTextLength=4096; public const int MaximumCameraIdLength=1024;
    public const string MessageComboBoxChange="comboBoxChange"; public const string MessageComboBoxSuggestions="comboBoxSuggestions";
    public const string MessageComboBoxSuggestionWindow="comboBoxSuggestionWindow";
    public const string MessageDialogShow = "dialogShow";
    public const string MessageDialogResult = "dialogResult";
    public const string MessageInAppNotificationShow = "inAppNotificationShow";
    public const string MessageInAppNotificationDismiss = "inAppNotificationDismiss";
    public const string MessageInAppNotificationDismissAll = "inAppNotificationDismissAll";
    public const string MessageInAppNotificationPosition = "inAppNotificationPosition";
    public const string MessageInAppNotificationDismissed = "inAppNotificationDismissed";
    public const string MessageNotificationPermissionRequest = "notificationPermissionRequest";
    public const string MessageNotificationPermissionResult = "notificationPermissionResult";
    public const string MessageNotificationShow = "notificationShow";
    public const string MessageNotificationClicked = "notificationClicked";
    public const string MessageNotificationFailed = "notificationFailed";
    public const string MessageNotificationClosed = "notificationClosed";
    public const string MessageHello = "hello";
    public const string MessageConnect = "connect";
    public const string MessageReady = "ready";
    public const string MessagePage = "page";
    public const string MessageEvent = "event";
    public const string MessageEventResult = "eventResult";
    public const string MessagePatch = "patch";
    public const string MessageRuntimeError = "runtimeError";
    public const string MessageCanvasReady = "canvasReady";
    public const string MessageCanvasMetrics = "canvasMetrics";
    public const string MessageCanvasReadyAcknowledgement = "canvasReadyAcknowledgement";
    public const string MessageCanvasFrame = "canvasFrame";
    public const string MessageCanvasFrameChunk = "canvasFrameChunk";
    public const string MessageCanvasPictureResourceChunk = "canvasPictureResourceChunk";
    public const string MessagePictureDownloadChunk = "pictureDownloadChunk";
    public const string MessageCanvasFrameAcknowledgement = "canvasFrameAcknowledgement";
    public const string MessageCanvasFrameResynchronise = "canvasFrameResynchronise";
    public const string MessageChartSnapshotChunk = "chartSnapshotChunk";
    public const string MessageTreeViewSnapshotChunk = "treeViewSnapshotChunk";
    public const string MessageTreeViewEvent = "treeViewEvent";
    public const string MessageTreeViewEventResult = "treeViewEventResult";
    public const string MessageMarkdownDocumentChunk = "markdownDocumentChunk";
    public const string MessageMarkdownViewerCommand = "markdownViewerCommand";
    public const string MessageMarkdownViewerState = "markdownViewerState";
    public const string MessageMarkdownRenderAcknowledgement = "markdownRenderAcknowledgement";
    public const string MessageMarkdownViewerCommandResult = "markdownViewerCommandResult";
    public const string MessageImageLoadError = "imageLoadError";
    public const string MessagePdfState = "pdfState";
    public const string MessagePdfCapability = "pdfCapability";
    public const string MessagePdfReport = "pdfReport";
    public const string MessageSessionCredentials = "sessionCredentials";
    public const string MessageSessionBusy = "sessionBusy";
    public const string MessageSessionRejected = "sessionRejected";
    public const string MessageDisconnected = "disconnected";
    public const string MessageShutdown = "shutdown";
    public const string MessageUploadBegin = "uploadBegin";
    public const string MessageUploadComplete = "uploadComplete";
    public const string MessageUploadCancel = "uploadCancel";
    public const string MessageUploadAdmission = "uploadAdmission";
    public const string MessageUploadAck = "uploadAck";
    public const string MessageUploadFinished = "uploadFinished";
    /// <summary>
    /// Slice size used by Chunk for Canvas frames, Picture resources and picture downloads: 1 048
    /// 576 bytes, so an 8 388 608-byte body, the largest these senders accept, becomes exactly 8
    /// chunk messages.
    /// </summary>
    private const int CanvasChunkBytes = 1_048_576;
    public const string MessageNavigationBarSnapshot = "navigationBarSnapshot";
    public const string MessageNavigationBarPressed = "navigationBarPressed";
    public const string MessageTagFieldEdit = "tagFieldEdit";
    public const string MessageTagFieldSuggestions = "tagFieldSuggestions";
    public const string MessageTagFieldSuggestionWindow = "tagFieldSuggestionWindow";
    /// <summary>
    /// Decodes a MarkdownViewer state report. The whitelist adds "selection" only when that
    /// property exists, so selection is optional while every other listed field is required; its
    /// absence yields hasSelection false with all four selection values left at -1.
    /// </summary>
    private static bool ParseMarkdownViewerState(JsonElement root,out WebClientMessage message,out WebProtocolError error){
        message=null;error=null;if(!HasOnlyProperties(root,root.TryGetProperty("selection",out _)?new[]{"message","activationId","controlId","revision","dark","scrollX","scrollY","appliedCommandId","selection"}:new[]{"message","activationId","controlId","revision","dark","scrollX","scrollY","appliedCommandId"}))return Fail("unknown_fields","The MarkdownViewer state contains unknown fields.",out message,out error);
        // One chained condition: the first failed read or range test short-circuits, and Fail then
        // replaces any field-specific error from the TryRead helpers with the single
        // invalid_markdown_state error. activationId must be at least 1, revision at least 1,
        // scroll offsets and appliedCommandId at least 0.
        if(!TryReadInt64Property(root,"activationId",out var activationId,out error)||activationId<=0||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadInt64Property(root,"revision",out var revision,out error)||revision<1||!TryReadBooleanProperty(root,"dark",out var dark,out error)||!TryReadInt32Property(root,"scrollX",out var scrollX,out error)||scrollX<0||!TryReadInt32Property(root,"scrollY",out var scrollY,out error)||scrollY<0||!TryReadInt64Property(root,"appliedCommandId",out var command,out error)||command<0)return Fail("invalid_markdown_state","The MarkdownViewer state is invalid.",out message,out error);
        var hasSelection=false;var start=-1;var startOffset=-1;var end=-1;var endOffset=-1;
        // When present, selection must be a JSON object holding exactly the four run and offset
        // fields, each a 32-bit integer of 0 or more; missing, extra or negative values all reject
        // the whole state.
        if(root.TryGetProperty("selection",out var selection)){if(selection.ValueKind!=JsonValueKind.Object||!HasOnlyProperties(selection,new[]{"startRun","startOffset","endRun","endOffset"})||!TryReadInt32Property(selection,"startRun",out start,out error)||start<0||!TryReadInt32Property(selection,"startOffset",out startOffset,out error)||startOffset<0||!TryReadInt32Property(selection,"endRun",out end,out error)||end<0||!TryReadInt32Property(selection,"endOffset",out endOffset,out error)||endOffset<0)return Fail("invalid_markdown_state","The MarkdownViewer selection is invalid.",out message,out error);hasSelection=true;}
        message=new WebMarkdownStateRequest(activationId,controlId,revision,dark,scrollX,scrollY,command,hasSelection,start,startOffset,end,endOffset);return true;}
    /// <summary>
    /// Alias kept so the Markdown parsers read in 32-bit terms; it behaves exactly like
    /// TryReadIntProperty, accepting only a JSON number that fits an int.
    /// </summary>
    private static bool TryReadInt32Property(JsonElement root,string name,out int value,out WebProtocolError error)=>TryReadIntProperty(root,name,out value,out error);
    /// <summary>
    /// Decodes the browser's report of whether a Markdown revision rendered. "error" is optional;
    /// when absent the failure category stays "", and when present it must be a string accepted by
    /// WebMarkdownProtocol.RenderFailureCategories.IsValid. The ok flag and the category are not
    /// checked against each other here.
    /// </summary>
    private static bool ParseMarkdownRenderAcknowledgement(JsonElement root,out WebClientMessage message,out WebProtocolError error){
        message=null;error=null;var hasError=root.TryGetProperty("error",out _);if(!HasOnlyProperties(root,hasError?new[]{"message","activationId","controlId","revision","ok","error"}:new[]{"message","activationId","controlId","revision","ok"}))return Fail("unknown_fields","The Markdown render acknowledgement contains unknown fields.",out message,out error);
        if(!TryReadInt64Property(root,"activationId",out var activationId,out error)||activationId<=0||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadInt64Property(root,"revision",out var revision,out error)||revision<1||!TryReadBooleanProperty(root,"ok",out var ok,out error))return Fail("invalid_markdown_acknowledgement","The Markdown render acknowledgement is invalid.",out message,out error);
        var failure="";if(hasError&&(!TryReadStringProperty(root,"error",out failure,out error)||!WebMarkdownProtocol.RenderFailureCategories.IsValid(failure)))return Fail("invalid_markdown_acknowledgement","The Markdown render failure category is invalid.",out message,out error);
        message=new WebMarkdownRenderAcknowledgementRequest(activationId,controlId,revision,ok,failure);return true;}
    /// <summary>
    /// Decodes the outcome of a MarkdownViewer command. commandId and revision must be at least 1.
    /// The optional "clipboard" field must be exactly "granted", "denied" or "unavailable"; if it
    /// is missing the request carries "".
    /// </summary>
    private static bool ParseMarkdownViewerCommandResult(JsonElement root,out WebClientMessage message,out WebProtocolError error){
        message=null;error=null;var hasClipboard=root.TryGetProperty("clipboard",out _);if(!HasOnlyProperties(root,hasClipboard?new[]{"message","activationId","controlId","commandId","revision","ok","clipboard"}:new[]{"message","activationId","controlId","commandId","revision","ok"}))return Fail("unknown_fields","The MarkdownViewer command result contains unknown fields.",out message,out error);
        if(!TryReadInt64Property(root,"activationId",out var activationId,out error)||activationId<=0||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadInt64Property(root,"commandId",out var commandId,out error)||commandId<1||!TryReadInt64Property(root,"revision",out var revision,out error)||revision<1||!TryReadBooleanProperty(root,"ok",out var ok,out error))return Fail("invalid_markdown_command_result","The MarkdownViewer command result is invalid.",out message,out error);
        var clipboard="";if(hasClipboard&&(!TryReadStringProperty(root,"clipboard",out clipboard,out error)||(clipboard!="granted"&&clipboard!="denied"&&clipboard!="unavailable")))return Fail("invalid_markdown_command_result","The MarkdownViewer clipboard outcome is invalid.",out message,out error);
        message=new WebMarkdownCommandResultRequest(activationId,controlId,commandId,revision,ok,clipboard);return true;}

    /// <summary>
    /// Writes the full audio player snapshot; the local PlayerIsValid rule accepts a player only if
    /// its id is 32 lowercase hex characters, revisions are in range, action is "play" or "pause",
    /// position is finite within 0..31 622 400, volume is finite within 0..1, the resource name has
    /// at most 256 non-control characters, and the url is either empty or "/audio/" followed by 64
    /// lowercase hex characters, 71 characters in all.
    /// </summary>
    public static string SerializeAudioPlayers(WebAudioPlayersMessage message)
    {
        // Authored player state is bounded Host-side.
        static bool PlayerIsValid(WebAudioPlayerState state) =>
            IsDialogIdentifier(state.Id) &&
            state.Revision >= 1 &&
            state.PlayRevision >= 0 &&
            state.SeekRevision >= 0 &&
            state.ResourceRevision >= 0 &&
            state.Action is "play" or "pause" &&
            double.IsFinite(state.Position) &&
            state.Position >= 0 &&
            state.Position <= 31_622_400 &&
            double.IsFinite(state.Volume) &&
            state.Volume >= 0 &&
            state.Volume <= 1 &&
            state.ResourceName.Length <= 256 && state.ResourceName.All(character=>!char.IsControl(character)) &&
            (state.Url.Length == 0 || (state.Url.Length == 71 && state.Url.StartsWith("/audio/", StringComparison.Ordinal) && state.Url[7..].All(char.IsAsciiHexDigitLower)));
        // Snapshot-wide rules: at most 16 players and no two with the same id under ordinal
        // comparison, found by comparing the distinct-id count with the list count; for example
        // ids "a…", "b…", "a…" give 2 distinct against 3 players and the call throws.
        if (message.ActivationId < 0 ||
            message.Players.Count > 16 ||
            message.Players.Select(state => state.Id).Distinct(StringComparer.Ordinal).Count() != message.Players.Count ||
            message.Players.Any(state => !PlayerIsValid(state)))
        {
            throw new ArgumentException("The audio player snapshot is invalid.", nameof(message));
        }
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageAudioPlayers);
            // 64-bit counters go out as decimal strings through CanvasDecimal, so values above
            // 2^53−1 stay exact for a JavaScript reader; position and volume are doubles and are
            // written as plain JSON numbers.
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteStartArray("players");
            foreach (var state in message.Players)
            {
                writer.WriteStartObject();
                writer.WriteString("id", state.Id);
                writer.WriteString("revision", CanvasDecimal(state.Revision));
                writer.WriteString("playRevision", CanvasDecimal(state.PlayRevision));
                writer.WriteString("seekRevision", CanvasDecimal(state.SeekRevision));
                writer.WriteString("resourceRevision", CanvasDecimal(state.ResourceRevision));
                writer.WriteString("resourceName", state.ResourceName);
                writer.WriteString("url", state.Url);
                writer.WriteString("action", state.Action);
                writer.WriteNumber("position", state.Position);
                writer.WriteNumber("volume", state.Volume);
                writer.WriteBoolean("loop", state.Loop);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Decodes a player report into WebAudioReportRequest. All nine listed fields are required;
    /// kind is one of five names, failure is "", "interaction", "unsupported" or "failed", and
    /// revision and sequence must be at least 1.
    /// </summary>
    private static bool ParseAudioReport(JsonElement root,out WebClientMessage message,out WebProtocolError error)
    {
        message=null;error=null;
        // The last clause ties kind to failure: a report of kind "error" must carry a non-empty
        // failure and every other kind must carry "", so {"kind":"ended","error":"failed"} is
        // rejected while {"kind":"error","error":"failed"} passes. Position and duration share the
        // 0..31 622 400 range used by the serializer.
        if(!HasOnlyProperties(root,new[]{"message","activationId","playerId","revision","sequence","kind","position","duration","error"})||
            !TryReadInt64Property(root,"activationId",out var activation,out error)||
            !TryReadInt64Property(root,"revision",out var revision,out error)||
            !TryReadInt64Property(root,"sequence",out var sequence,out error)||
            !TryReadStringProperty(root,"playerId",out var playerId,out error)||!IsDialogIdentifier(playerId)||
            !TryReadStringProperty(root,"kind",out var kind,out error)||
            kind is not ("metadata" or "position" or "playing" or "ended" or "error")||
            !TryReadDoubleProperty(root,"position",out var position,out error)||position<0||
            !TryReadDoubleProperty(root,"duration",out var duration,out error)||duration<0||
            !TryReadStringProperty(root,"error",out var failure,out error)||
            failure is not ("" or "interaction" or "unsupported" or "failed")||
            revision<1||sequence<1||position>31_622_400||duration>31_622_400||
            (kind=="error"?failure.Length==0:failure.Length!=0))
        {
            return Fail("invalid_audio_report","The audio report is invalid.",out message,out error);
        }
        message=new WebAudioReportRequest(activation,playerId,revision,sequence,kind,position,duration,failure);
        return true;
    }

    /// <summary>
    /// Start of a barcode scan in the browser; unlike most serializers here it writes the values as
    /// given without checking them, and its tag string is a literal rather than one of the
    /// constants above.
    /// </summary>
    public static string SerializeBarcodeScanShow(WebBarcodeScanShowMessage message) => Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message","barcodeScanShow");writer.WriteString("scanId",message.ScanId);writer.WriteString("activationId",CanvasDecimal(message.ActivationId));writer.WriteString("format",message.Format);writer.WriteString("preferredCameraId",message.PreferredCameraId);writer.WriteEndObject();});

    /// <summary>
    /// Stop request for the scan named by scanId; written without validation, with a literal tag.
    /// </summary>
    public static string SerializeBarcodeScanStop(string scanId)=>Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message","barcodeScanStop");writer.WriteString("scanId",scanId);writer.WriteEndObject();});

    /// <summary>
    /// Shared rule for barcode results, called by ParseBarcodeScanResult and public for host code
    /// that wants the same check. The first guard demands a 32-character lowercase hex scan id,
    /// activation id of 1 or more, bounded text and camera id, and no control characters in the
    /// camera id.
    /// </summary>
    public static bool IsValidBarcodeResult(WebBarcodeScanResultRequest result)
    {
        // Enum.TryParse also accepts numeric text such as "1" and other casings. The ToString
        // round trip limits status to the exact declared name, and NotConnected and Busy, which
        // only the host reports, are never accepted from the browser.
        if(!IsDialogIdentifier(result.ScanId)||result.ActivationId<1||result.Text.Length>MaximumBarcodeTextLength||result.CameraId.Length>MaximumCameraIdLength||result.CameraId.Any(character=>char.IsControl(character))||!Enum.TryParse<WebBarcodeScanStatus>(result.Status,out var status)||status.ToString()!=result.Status||!Enum.IsDefined(status)||status is WebBarcodeScanStatus.NotConnected or WebBarcodeScanStatus.Busy)return false;
        // The format gets the same exact-name round trip as the status, so "ean13" or "2" fails
        // where only the declared member name passes.
        if(!Enum.TryParse<WebBarcodeScanFormat>(result.Format,out var format)||format.ToString()!=result.Format||!Enum.IsDefined(format))return false;
        // Any status other than Success must carry empty text and the Any format.
        if(status!=WebBarcodeScanStatus.Success)return result.Text.Length==0&&format==WebBarcodeScanFormat.Any;
        // From here on status is Success: the result must name a concrete format and carry text.
        if(format==WebBarcodeScanFormat.Any||result.Text.Length==0)return false;
        // Retail formats must be all digits of the exact length with a valid check digit; EAN-13
        // text must additionally not start with '0'. Any other declared format accepts whatever
        // text passed the 4096-character bound.
        return format switch{WebBarcodeScanFormat.UpcA=>IsRetailCode(result.Text,12),WebBarcodeScanFormat.Ean13=>result.Text[0]!='0'&&IsRetailCode(result.Text,13),WebBarcodeScanFormat.Ean8=>IsRetailCode(result.Text,8),_=>true};}

    /// <summary>
    /// Check-digit test: weights alternate 1 and 3 starting from the rightmost digit, and the
    /// weighted sum must be a multiple of 10. Worked for "96385074": 4·1 + 7·3 + 0·1 + 5·3 + 8·1 +
    /// 3·3 + 6·1 + 9·3 = 90, and 90 % 10 is 0, so it passes as EAN-8.
    /// </summary>
    private static bool IsRetailCode(string text,int length){if(text.Length!=length||!text.All(char.IsAsciiDigit))return false;var sum=0;for(var index=length-1;index>=0;index--)sum+=(text[index]-'0')*((length-1-index)%2==0?1:3);return sum%10==0;}

    private static bool ParseBarcodeScanResult(JsonElement root,out WebClientMessage message,out WebProtocolError error)
    {
        message=null;error=null;if(!HasOnlyProperties(root,new[]{"message","scanId","activationId","status","text","format","cameraId"}))return Fail("unknown_fields","The barcode result contains unknown fields.",out message,out error);
        // A missing or mistyped field returns false straight away, so the caller sees the helper's
        // invalid_fields error naming that field rather than invalid_barcode_result.
        if(!TryReadStringProperty(root,"scanId",out var scanId,out error)||!TryReadInt64Property(root,"activationId",out var activationId,out error)||!TryReadStringProperty(root,"status",out var status,out error)||!TryReadStringProperty(root,"text",out var text,out error)||!TryReadStringProperty(root,"format",out var format,out error)||!TryReadStringProperty(root,"cameraId",out var camera,out error))return false;
        // The record is built before validation so IsValidBarcodeResult, which works on the record
        // type, can judge it; message is set only after it passes.
        var result=new WebBarcodeScanResultRequest(scanId,activationId,status,text,format,camera);if(!IsValidBarcodeResult(result))return Fail("invalid_barcode_result","The barcode result is invalid.",out message,out error);message=result;return true;
    }

    /// <summary>
    /// Writes one window of ComboBox suggestions. Throws unless identity values are set, revisions
    /// are at least 1, every suggestion index lies in 0..ItemCount−1, and AutoCompleteIndex is -1
    /// or an item index.
    /// </summary>
    public static string SerializeComboBoxSuggestionWindow(WebComboBoxSuggestionWindow window)
    {
        // With ItemCount 0 the only accepted AutoCompleteIndex is -1, since any other value fails
        // one of the two bounds; an index of -1 also requires empty AutoCompleteText, while a real
        // index may carry any text up to 1024 characters. At most 256 suggestions are sent.
        if (window.ActivationId < 1 || window.ControlId == Guid.Empty || window.RequestId == Guid.Empty ||
            window.InputRevision < 1 || window.ItemGeneration < 1 || window.ItemCount < 0 ||
            window.AutoCompleteIndex < -1 || window.AutoCompleteIndex >= window.ItemCount ||
            window.AutoCompleteText.Length > MaximumCameraIdLength ||
            window.Suggestions.Count > 256 ||
            window.Suggestions.Any(suggestion => suggestion.Index < 0 || suggestion.Index >= window.ItemCount ||
                suggestion.Text.Length > MaximumCameraIdLength) ||
            (window.AutoCompleteIndex == -1 && window.AutoCompleteText.Length != 0))
        {
            throw new ArgumentException("The ComboBox suggestion window is invalid.", nameof(window));
        }
        return Serialize(writer =>
        {
            writer.WriteStartObject(); writer.WriteString("message", MessageComboBoxSuggestionWindow);
            // activationId is written as a JSON number while the revisions, counts and indices go
            // out as decimal strings, the form TryExactInteger expects back in ComboBox requests.
            writer.WriteNumber("activationId", window.ActivationId); writer.WriteString("controlId", window.ControlId.ToString("D", CultureInfo.InvariantCulture)); writer.WriteString("requestId", window.RequestId.ToString("D", CultureInfo.InvariantCulture)); writer.WriteString("inputRevision", ComboBoxDecimal(window.InputRevision)); writer.WriteString("itemGeneration", ComboBoxDecimal(window.ItemGeneration)); writer.WriteString("itemCount", ComboBoxDecimal(window.ItemCount)); writer.WriteString("autoCompleteIndex", ComboBoxDecimal(window.AutoCompleteIndex)); writer.WriteString("autoCompleteText", window.AutoCompleteText);
            writer.WriteStartArray("suggestions"); foreach (var suggestion in window.Suggestions) { writer.WriteStartObject(); writer.WriteString("index", ComboBoxDecimal(suggestion.Index)); writer.WriteString("text", suggestion.Text); writer.WriteEndObject(); } writer.WriteEndArray(); writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Compact ComboBox state embedded under "comboBox" in a rendered control by
    /// WriteRenderControl; all three values are decimal strings.
    /// </summary>
    internal static void WriteComboBoxView(Utf8JsonWriter writer, WebComboBoxView view)
    {
        writer.WriteStartObject(); writer.WriteString("itemGeneration", ComboBoxDecimal(view.ItemGeneration)); writer.WriteString("itemCount", ComboBoxDecimal(view.ItemCount)); writer.WriteString("selectedIndex", ComboBoxDecimal(view.SelectedIndex)); writer.WriteEndObject();
    }

    /// <summary>
    /// Invariant-culture decimal text; CanvasDecimal, Decimal and TagFieldDecimal below produce the
    /// same output, so a value prints identically whichever helper writes it.
    /// </summary>
    private static string ComboBoxDecimal(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes a message dialog. Throws on a malformed dialog id, over-long text, an icon outside
    /// 0..4, any control character in displayed text, a dialog with no button caption at all, or an
    /// escape result that IsValidEscapeResult does not allow for the given captions.
    /// </summary>
    public static string SerializeDialogShow(WebMessageDialogShowMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsDialogIdentifier(message.DialogId) ||
            message.Title.Length > 256 ||
            message.Message.Length > 2048 ||
            message.Explanation.Length > 2048 ||
            message.ActionCaption.Length > 256 ||
            message.CancelCaption.Length > 256 ||
            message.AlternateCaption.Length > 256 ||
            message.Icon < 0 || message.Icon >= 5 ||
            HasDisplayControlCharacters(message.Title) ||
            HasDisplayControlCharacters(message.Message) ||
            HasDisplayControlCharacters(message.Explanation) ||
            HasDisplayControlCharacters(message.ActionCaption) ||
            HasDisplayControlCharacters(message.CancelCaption) ||
            HasDisplayControlCharacters(message.AlternateCaption) ||
            (message.ActionCaption.Length == 0 &&
                message.CancelCaption.Length == 0 &&
                message.AlternateCaption.Length == 0) ||
            !IsValidEscapeResult(
                message.EscapeResult,
                message.ActionCaption,
                message.CancelCaption,
                message.AlternateCaption))
        {
            throw new ArgumentException(
                "The message dialog show message is invalid.",
                nameof(message));
        }

        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageDialogShow);
            writer.WriteString("dialogId", message.DialogId);
            // Empty texts and captions are left out of the JSON entirely rather than sent as "",
            // so the browser tells an absent button by a missing property.
            if (message.Title.Length > 0) writer.WriteString("title", message.Title);
            if (message.Message.Length > 0) writer.WriteString("messageText", message.Message);
            if (message.Explanation.Length > 0) writer.WriteString("explanation", message.Explanation);
            writer.WriteNumber("icon", message.Icon);
            if (message.ActionCaption.Length > 0) writer.WriteString("actionCaption", message.ActionCaption);
            if (message.CancelCaption.Length > 0) writer.WriteString("cancelCaption", message.CancelCaption);
            if (message.AlternateCaption.Length > 0) writer.WriteString("alternateCaption", message.AlternateCaption);
            if (message.EscapeResult is not null) writer.WriteString("escapeResult", message.EscapeResult);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Derives the one escape result the caption set allows and requires escapeResult to match it
    /// exactly, null included. A cancel caption always makes it "cancel"; without one, a lone
    /// action or alternate caption makes it "action" or "alternate"; action plus alternate gives
    /// null.
    /// </summary>
    private static bool IsValidEscapeResult(
        string? escapeResult,
        string actionCaption,
        string cancelCaption,
        string alternateCaption)
    {
        // Worked case: action "Save", alternate "Discard", cancel "" gives expected null, so only
        // a null escapeResult passes; adding cancel "Close" makes expected "cancel" and then null
        // fails.
        var expected = cancelCaption.Length > 0
            ? "cancel"
            : actionCaption.Length > 0 && alternateCaption.Length > 0
                ? null
                : actionCaption.Length > 0
                    ? "action"
                    : alternateCaption.Length > 0 ? "alternate" : null;
        // An expected null demands a null escapeResult; otherwise the value must equal expected by
        // ordinal comparison, so "Cancel" with a capital letter fails.
        return expected is null
            ? escapeResult is null
            : escapeResult is not null && escapeResult.Equals(expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Decodes the button the user pressed in a dialog; the button name must be accepted by
    /// WebMessageDialogButtons.IsValid and the dialog id must have the same 32-character lowercase
    /// hex form that SerializeDialogShow required.
    /// </summary>
    private static bool ParseDialogResult(
        JsonElement root,
        out WebClientMessage? message,
        out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, ["message", "dialogId", "button"]))
            return Fail("unknown_fields", "The message dialog result contains unknown fields.", out message, out error);
        if (!TryReadStringProperty(root, "dialogId", out var dialogId, out error) ||
            !IsDialogIdentifier(dialogId) ||
            !TryReadStringProperty(root, "button", out var button, out error) ||
            !WebMessageDialogButtons.IsValid(button))
        {
            return Fail("invalid_dialog_result", "The message dialog result is invalid.", out message, out error);
        }

        message = new WebDialogResultRequest(dialogId, button);
        return true;
    }

    /// <summary>
    /// Exactly 32 characters from 0-9 and a-f; uppercase hex, hyphens or braces all fail. The same
    /// shape is checked by IsNotificationIdentifier and IsUploadIdentifier.
    /// </summary>
    private static bool IsDialogIdentifier(string value) =>
        value.Length == 32 &&
        value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// Writes a transient in-app notification. Text must be 1..2048 characters, title at most 256,
    /// kind 0..3, symbol empty or a registered system symbol, and none of them may contain control
    /// characters.
    /// </summary>
    public static string SerializeInAppNotificationShow(
        WebInAppNotificationShowMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A null DurationMs matches neither range pattern, so it passes this check and the
        // property is later omitted; a present value must be 1..600 000, so 0 or 600 001 throws.
        if (!IsValidGeneration(message.Generation) ||
            !IsNotificationIdentifier(message.NotificationId) ||
            !IsValidKind(message.Kind) ||
            !IsValidSymbolName(message.Symbol) ||
            message.Text.Length is 0 or
                > 2048 ||
            message.Title.Length > 256 ||
            HasDisplayControlCharacters(message.Text) ||
            HasDisplayControlCharacters(message.Title) ||
            HasDisplayControlCharacters(message.Symbol) ||
            message.DurationMs is < 1 or > 600_000)
        {
            throw new ArgumentException(
                "The in-app notification show message is invalid.",
                nameof(message));
        }
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageInAppNotificationShow);
            writer.WriteString("notificationId", message.NotificationId);
            writer.WriteNumber("generation", message.Generation);
            if (message.Title.Length > 0) writer.WriteString("title", message.Title);
            writer.WriteString("text", message.Text);
            writer.WriteNumber("kind", message.Kind);
            if (message.Symbol.Length > 0) writer.WriteString("symbol", message.Symbol);
            // Only a non-null duration is written; Title and Symbol are likewise omitted when
            // empty.
            if (message.DurationMs is { } duration) writer.WriteNumber("durationMs", duration);
            writer.WriteBoolean("showCountdown", message.ShowCountdown);
            writer.WriteBoolean("dismissOnClick", message.DismissOnClick);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Dismisses one in-app notification; the generation must be at least 1 and the id 32 lowercase
    /// hex characters, matching what ParseInAppNotificationDismissed accepts on the way back.
    /// </summary>
    public static string SerializeInAppNotificationDismiss(
        WebInAppNotificationDismissMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsValidGeneration(message.Generation) ||
            !IsNotificationIdentifier(message.NotificationId))
        {
            throw new ArgumentException(
                "The in-app notification dismiss message is invalid.",
                nameof(message));
        }
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageInAppNotificationDismiss);
            writer.WriteString("notificationId", message.NotificationId);
            writer.WriteNumber("generation", message.Generation);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Clears every in-app notification of the given generation; only the generation is checked.
    /// </summary>
    public static string SerializeInAppNotificationDismissAll(
        WebInAppNotificationDismissAllMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsValidGeneration(message.Generation))
            throw new ArgumentException(
                "The in-app notification dismiss-all message is invalid.",
                nameof(message));
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageInAppNotificationDismissAll);
            writer.WriteNumber("generation", message.Generation);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Moves where in-app notifications appear; the position string must be accepted by
    /// WebInAppNotificationPositions.IsValid.
    /// </summary>
    public static string SerializeInAppNotificationPosition(
        WebInAppNotificationPositionMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsValidGeneration(message.Generation) ||
            !WebInAppNotificationPositions.IsValid(message.Position))
        {
            throw new ArgumentException(
                "The in-app notification position message is invalid.",
                nameof(message));
        }
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageInAppNotificationPosition);
            writer.WriteNumber("generation", message.Generation);
            writer.WriteString("position", message.Position);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Decodes the browser's report that the user dismissed a notification. The generation is read
    /// as a 32-bit JSON number, matching the int Generation the serializers write.
    /// </summary>
    private static bool ParseInAppNotificationDismissed(
        JsonElement root,
        out WebClientMessage? message,
        out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, ["message", "generation", "notificationId"]))
            return Fail(
                "unknown_fields",
                "The in-app notification dismissal contains unknown fields.",
                out message,
                out error);
        // Any read or shape failure is replaced by the single
        // invalid_in_app_notification_dismissal error through Fail.
        if (!TryReadIntProperty(root, "generation", out var generation, out error) ||
            !IsValidGeneration(generation) ||
            !TryReadStringProperty(root, "notificationId", out var identifier, out error) ||
            !IsNotificationIdentifier(identifier))
        {
            return Fail(
                "invalid_in_app_notification_dismissal",
                "The in-app notification dismissal is invalid.",
                out message,
                out error);
        }
        message = new WebInAppNotificationDismissedRequest(generation, identifier);
        return true;
    }

    /// <summary>
    /// Generations start at 1; 0 and negatives are rejected in every message that carries one.
    /// </summary>
    private static bool IsValidGeneration(int generation) => generation >= 1;

    /// <summary>
    /// Four kinds, 0 through 3; SerializeInAppNotificationShow rejects anything else.
    /// </summary>
    private static bool IsValidKind(int kind) =>
        kind >= 0 && kind < 4;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as "empty, or at most 128 characters and
    /// known to SystemSymbolRegistry"; the registry lookup is only reached for non-empty names of
    /// bounded length.
    /// </summary>
    private static bool IsValidSymbolName(string symbol) =>
        symbol.Length == 0 ||
        symbol.Length <= 128 &&
        Telsaren.Compiler.SystemSymbolRegistry.TryGetDefinition(symbol, out _);

    /// <summary>
    /// Decodes one ListBox command. All eighteen whitelisted fields are read as required, so every
    /// operation sends the full set and unused ones carry neutral values such as -1 or "".
    /// </summary>
    private static bool ParseListBoxCommand(JsonElement root,out WebClientMessage? message,out WebProtocolError? error)
    {
        message=null;error=null;if(!HasOnlyProperties(root,new[]{"message","activationId","controlId","requestId","revision","operation","row","lastRow","column","key","text","flag","additive","geometryRevision","x","y","targetColumn","width"}))return Fail("unknown_fields","The ListBox command contains unknown fields.",out message,out error);
        // The run of non-short-circuit & between the sixteen negated Equals calls is true only
        // when operation matches none of the sixteen names, which then fails the || chain.
        // Revision, row, lastRow and geometryRevision use TryExactInteger, so they arrive as
        // canonical decimal strings; key is capped at 256 UTF-8 bytes and text at 65 536, while x,
        // y and width are limited to ±1 000 000 (width 0..1 000 000).
        if(!TryReadInt64Property(root,"activationId",out var activation,out error)||activation<=0||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadGuidProperty(root,"requestId",out var requestId,out error)||requestId==Guid.Empty||!TryExactInteger(root,"revision",1,out var revision)||!TryReadStringProperty(root,"operation",out var operation,out error)||!operation.Equals("select",StringComparison.Ordinal)&!operation.Equals("scroll",StringComparison.Ordinal)&!operation.Equals("selectAll",StringComparison.Ordinal)&!operation.Equals("clearSort",StringComparison.Ordinal)&!operation.Equals("editCheck",StringComparison.Ordinal)&!operation.Equals("clearSelection",StringComparison.Ordinal)&!operation.Equals("sort",StringComparison.Ordinal)&!operation.Equals("editText",StringComparison.Ordinal)&!operation.Equals("copyCell",StringComparison.Ordinal)&!operation.Equals("reorder",StringComparison.Ordinal)&!operation.Equals("resizeColumn",StringComparison.Ordinal)&!operation.Equals("reorderColumn",StringComparison.Ordinal)&!operation.Equals("headerPressed",StringComparison.Ordinal)&!operation.Equals("cellPressed",StringComparison.Ordinal)&!operation.Equals("ackGeometry",StringComparison.Ordinal)&!operation.Equals("cellDoublePressed",StringComparison.Ordinal)||!TryExactInteger(root,"row",-1,out var row)||!TryExactInteger(root,"lastRow",-1,out var lastRow)||!TryReadIntProperty(root,"column",out var column,out error)||column<-1||!TryReadStringProperty(root,"key",out var key,out error)||Encoding.UTF8.GetByteCount(key)>256||!TryReadStringProperty(root,"text",out var text,out error)||Encoding.UTF8.GetByteCount(text)>65_536||!TryReadBooleanProperty(root,"flag",out var flag,out error)||!TryReadBooleanProperty(root,"additive",out var additive,out error)||!TryExactInteger(root,"geometryRevision",0,out var geometryRevision)||!TryReadDoubleProperty(root,"x",out var x,out error)||Math.Abs(x)>1_000_000||!TryReadDoubleProperty(root,"y",out var y,out error)||Math.Abs(y)>1_000_000||!TryReadIntProperty(root,"targetColumn",out var targetColumn,out error)||targetColumn<-1||!TryReadDoubleProperty(root,"width",out var width,out error)||width<0||width>1_000_000)return Fail("invalid_listbox_command","The ListBox command is invalid.",out message,out error);
        message=new WebListBoxCommandRequest(activation,controlId,requestId,revision,operation,row,lastRow,column,key,text,flag,additive,geometryRevision,x,y,targetColumn,width);return true;}

    /// <summary>
    /// Reply to a ListBox command with the updated view; copyText is written only when present and
    /// copyCancelled only when true, so the browser sees neither property in the ordinary case.
    /// </summary>
    public static string SerializeListBoxCommandResult(WebListBoxCommandResult result)=>Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message","listBoxCommandResult");writer.WriteNumber("activationId",result.ActivationId);writer.WriteString("controlId",result.ControlId);writer.WriteString("requestId",result.RequestId);writer.WritePropertyName("view");WriteListBoxView(writer,result.View);writer.WriteBoolean("accepted",result.Accepted);writer.WriteString("error",result.Error);if(result.CopyText!=null)writer.WriteString("copyText",result.CopyText);if(result.CopyCancelled)writer.WriteBoolean("copyCancelled",true);writer.WriteEndObject();});

    /// <summary>
    /// Decodes one slice of a large ListBox edit sent in parts of 32 768 bytes. parts may be 1..16,
    /// so byteLength may be at most 524 288, and parts must equal the ceiling of byteLength / 32
    /// 768; for byteLength 40 000 that is 2 parts.
    /// </summary>
    private static bool ParseListBoxEditChunk(JsonElement root,out WebClientMessage? message,out WebProtocolError? error)
    {
        // The data bound ((32 768 + 2) / 3) × 4 = 43 692 is the base64 length of one full 32
        // 768-byte slice, so oversized text is refused before any decoding.
        message=null;error=null;if(!HasOnlyProperties(root,new[]{"message","activationId","controlId","requestId","part","parts","byteLength","data"})||!TryReadInt64Property(root,"activationId",out var activation,out error)||activation<=0||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||controlId==Guid.Empty||!TryReadGuidProperty(root,"requestId",out var requestId,out error)||requestId==Guid.Empty||!TryReadIntProperty(root,"part",out var part,out error)||part<0||!TryReadIntProperty(root,"parts",out var parts,out error)||parts<1||parts>16||part>=parts||!TryReadIntProperty(root,"byteLength",out var byteLength,out error)||byteLength<1||byteLength>524_288||parts!=(byteLength+32768-1)/32768||!TryReadStringProperty(root,"data",out var data,out error)||data.Length>((32768+2)/3)*4)return Fail("invalid_listbox_chunk","The ListBox edit chunk is invalid.",out message,out error);
        // The decoded slice must hold exactly the bytes its position implies: every part but the
        // last is 32 768 bytes, and for byteLength 40 000 part 1 must hold 40 000 − 32 768 = 7
        // 232. Re-encoding and comparing with data rejects any base64 that decodes but is not
        // written in the canonical form, such as one with embedded whitespace.
        byte[] bytes;try{bytes=Convert.FromBase64String(data);}catch(FormatException){return Fail("invalid_listbox_chunk","The ListBox edit encoding is invalid.",out message,out error);}if(bytes.Length!=Math.Min(32768,byteLength-part*32768)||Convert.ToBase64String(bytes)!=data)return Fail("invalid_listbox_chunk","The ListBox edit chunk length or encoding is invalid.",out message,out error);message=new WebListBoxEditChunk(activation,controlId,requestId,part,parts,byteLength,bytes);return true;
    }

    /// <summary>
    /// Decodes a request for a window of ListBox rows and columns plus optional viewport geometry.
    /// Unlike TryReadGuidProperty, the ids here are parsed with Guid.TryParseExact in "D" form, so
    /// only the hyphenated 36-character spelling is accepted.
    /// </summary>
    private static bool ParseListBoxWindow(JsonElement root,out WebClientMessage? message,out WebProtocolError? error)
    {
        message=null;error=null;if(!HasOnlyProperties(root,new[]{"message","activationId","controlId","requestId","revision","firstRow","rowCount","firstColumn","columnCount","viewportWidth","horizontalOffset","focusColumn","focusDirection","viewportHeight","topVisibleRow","controlWidth","controlHeight","viewportLeft","viewportTop","focusVisible"}))return Fail("unknown_fields","The ListBox window contains unknown fields.",out message,out error);
        // Window size is bounded to at most 256 rows and 64 columns; firstRow is a canonical
        // decimal string of 0 or more and revision one of 1 or more.
        if(!TryReadInt64Property(root,"activationId",out var activation,out error)||activation<=0||!TryReadStringProperty(root,"controlId",out var controlText,out error)||!Guid.TryParseExact(controlText,"D",out var controlId)||!TryReadStringProperty(root,"requestId",out var requestText,out error)||!Guid.TryParseExact(requestText,"D",out var requestId)||requestId==Guid.Empty||!TryExactInteger(root,"revision",1,out var revision)||!TryExactInteger(root,"firstRow",0,out var firstRow)||!TryReadIntProperty(root,"rowCount",out var rowCount,out error)||rowCount<0||rowCount>256||!TryReadIntProperty(root,"firstColumn",out var firstColumn,out error)||firstColumn<0||!TryReadIntProperty(root,"columnCount",out var columnCount,out error)||columnCount<0||columnCount>64)return Fail("invalid_listbox_window","The ListBox window address or size is invalid.",out message,out error);
        // Defaults for the optional geometry fields; they stand when a field is absent, and the
        // zero or negative values let the completeness rule below tell "not sent" from "sent".
        var viewportWidth=0d;var horizontalOffset=0d;var focusColumn=-1;var focusDirection=1;var viewportHeight=0d;var topVisibleRow=-1L;var controlWidth=0d;var controlHeight=0d;var viewportLeft=0d;var viewportTop=0d;var focusVisible=false;
        // Each geometry field is checked only when present: sizes must be positive and at most 1
        // 000 000, offsets non-negative, horizontalOffset at most 2^53−1, focusColumn at least -1,
        // focusDirection exactly -1 or 1, and topVisibleRow a canonical decimal string of 0 or
        // more.
        if((root.TryGetProperty("viewportWidth",out _)&&(!TryReadDoubleProperty(root,"viewportWidth",out viewportWidth,out error)||viewportWidth<=0||viewportWidth>1_000_000))||(root.TryGetProperty("horizontalOffset",out _)&&(!TryReadDoubleProperty(root,"horizontalOffset",out horizontalOffset,out error)||horizontalOffset<0||horizontalOffset>9_007_199_254_740_991d))||(root.TryGetProperty("focusColumn",out _)&&(!TryReadIntProperty(root,"focusColumn",out focusColumn,out error)||focusColumn<-1))||(root.TryGetProperty("focusDirection",out _)&&(!TryReadIntProperty(root,"focusDirection",out focusDirection,out error)||focusDirection is not (-1 or 1)))||(root.TryGetProperty("viewportHeight",out _)&&(!TryReadDoubleProperty(root,"viewportHeight",out viewportHeight,out error)||viewportHeight<=0||viewportHeight>1_000_000))||(root.TryGetProperty("topVisibleRow",out _)&&!TryExactInteger(root,"topVisibleRow",0,out topVisibleRow))||(root.TryGetProperty("controlWidth",out _)&&(!TryReadDoubleProperty(root,"controlWidth",out controlWidth,out error)||controlWidth<=0||controlWidth>1_000_000))||(root.TryGetProperty("controlHeight",out _)&&(!TryReadDoubleProperty(root,"controlHeight",out controlHeight,out error)||controlHeight<=0||controlHeight>1_000_000))||(root.TryGetProperty("viewportLeft",out _)&&(!TryReadDoubleProperty(root,"viewportLeft",out viewportLeft,out error)||viewportLeft<0||viewportLeft>1_000_000))||(root.TryGetProperty("viewportTop",out _)&&(!TryReadDoubleProperty(root,"viewportTop",out viewportTop,out error)||viewportTop<0||viewportTop>1_000_000))||(root.TryGetProperty("focusVisible",out _)&&!TryReadBooleanProperty(root,"focusVisible",out focusVisible,out error)))return Fail("invalid_listbox_viewport","The ListBox viewport geometry is invalid.",out message,out error);
        // Geometry is all or nothing: once any size, offset or topVisibleRow shows it was sent,
        // the widths, heights and topVisibleRow are all required and the viewport must fit inside
        // the control with one unit of slack. Example: controlWidth 300, viewportLeft 10,
        // viewportWidth 291 gives 301 ≤ 301 and passes; viewportWidth 292 fails.
        if((viewportWidth>0||viewportHeight>0||topVisibleRow>=0||controlWidth>0||controlHeight>0||viewportLeft>0||viewportTop>0)&&(viewportWidth<=0||viewportHeight<=0||topVisibleRow<0||controlWidth<=0||controlHeight<=0||viewportLeft+viewportWidth>controlWidth+1||viewportTop+viewportHeight>controlHeight+1))return Fail("invalid_listbox_viewport","The ListBox viewport geometry is incomplete or outside the control.",out message,out error);
        message=new WebListBoxWindowRequest(activation,controlId,requestId,revision,firstRow,rowCount,firstColumn,columnCount,viewportWidth,horizontalOffset,focusColumn,focusDirection,viewportHeight,topVisibleRow,controlWidth,controlHeight,viewportLeft,viewportTop,focusVisible);return true;}

    /// <summary>
    /// Reads an integer sent as a JSON string, requiring it to be at least minimum and to
    /// round-trip to the same text. "7" passes, while "07", "+7" and "-0" parse but fail the round
    /// trip; a JSON number, even 7, fails because the element must be a string. No WebProtocolError
    /// is produced, so callers supply their own through Fail.
    /// </summary>
    internal static bool TryExactInteger(JsonElement root,string name,long minimum,out long value)
    { value=0;return root.TryGetProperty(name,out var element)&&element.ValueKind==JsonValueKind.String&&(element.GetString() is var raw)&&long.TryParse(raw,System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out value)&&value>=minimum&&value.ToString(System.Globalization.CultureInfo.InvariantCulture)==raw; }

    /// <summary>
    /// Writes the ListBox view object shared by window chunks, command results and rendered
    /// controls; 64-bit counters, indices and scroll positions go out as decimal strings, while
    /// column counts, heights and the sorted column stay JSON numbers.
    /// </summary>
    internal static void WriteListBoxView(Utf8JsonWriter writer,WebListBoxView view)
    {
        writer.WriteStartObject();
        writer.WriteString("revision",Decimal(view.Revision));
        writer.WriteString("rowCount",Decimal(view.RowCount));
        writer.WriteNumber("columnCount",view.ColumnCount);
        writer.WriteString("selectedRowCount",Decimal(view.SelectedRowCount));
        writer.WriteString("selectedRowIndex",Decimal(view.SelectedRowIndex));
        writer.WriteString("topVisibleRowIndex",Decimal(view.TopVisibleRowIndex));
        writer.WriteString("scrollRequestId",Decimal(view.ScrollRequestId));
        writer.WriteNumber("sortedColumnIndex",view.SortedColumnIndex);
        writer.WriteBoolean("sortAscending",view.SortAscending);
        writer.WriteBoolean("isVirtual",view.IsVirtual);
        writer.WriteBoolean("isLoading",view.IsLoading);
        writer.WriteString("loadError",view.LoadError);
        writer.WriteNumber("rowHeight",view.RowHeight);
        writer.WriteNumber("headerHeight",view.HeaderHeight);
        writer.WriteNumber("frozenColumnCount",view.FrozenColumnCount);
        writer.WriteString("scrollX",Decimal(view.ScrollX));
        writer.WriteString("scrollY",Decimal(view.ScrollY));
        writer.WriteBoolean("multiple",view.Multiple);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Camel-case naming for the viewport, column and row objects that SerializeListBoxWindowChunks
    /// hands to JsonSerializer.
    /// </summary>
    private static readonly JsonSerializerOptions ListBoxJson=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
    /// <summary>
    /// Edit operations ParseTagFieldEdit accepts, matched by ordinal comparison; adding a name here
    /// makes the parser accept it.
    /// </summary>
    public static readonly string[] TagFieldEditOperations=["commit","comma","paste","remove","press","backspace"];
    /// <summary>
    /// Sends a ListBox window as a JSON document split into base64 chunk messages. Because this is
    /// an iterator, nothing runs and nothing throws until the result is enumerated, and enumerating
    /// twice encodes the window twice.
    /// </summary>
    public static IEnumerable<string> SerializeListBoxWindowChunks(WebListBoxWindow window)
    {
        // The inner document has no "message" tag of its own; the browser must reassemble all
        // parts and then parse the joined bytes as JSON.
        var encoded=Serialize(writer=>{writer.WriteStartObject();writer.WritePropertyName("view");WriteListBoxView(writer,window.View);writer.WriteString("firstRow",Decimal(window.FirstRow));writer.WriteNumber("firstColumn",window.FirstColumn);writer.WriteString("error",window.Error);writer.WritePropertyName("viewport");JsonSerializer.Serialize(writer,window.Viewport,ListBoxJson);writer.WritePropertyName("columns");JsonSerializer.Serialize(writer,window.Columns,ListBoxJson);writer.WritePropertyName("rows");JsonSerializer.Serialize(writer,window.Rows,ListBoxJson);writer.WriteEndObject();});
        // The limit is on UTF-8 bytes, not characters: 2 097 152 bytes, which at 32 768 bytes per
        // part is at most 64 chunk messages.
        var bytes=Encoding.UTF8.GetBytes(encoded);if(bytes.Length>2_097_152)throw new ArgumentOutOfRangeException(nameof(window),"The encoded ListBox window exceeds 2 MiB.");
        // Ceiling division; with bytes.Length 70 000 this gives 3 parts of 32 768, 32 768 and 4
        // 464 bytes.
        var parts=(bytes.Length+32768-1)/32768;
        for(var part=0;part<parts;part++)
        {
            // Every chunk repeats the identity fields plus part, parts and the total byteLength,
            // so the receiver can size its buffer from any one part and detect a missing one.
            var data=Convert.ToBase64String(bytes,part*32768,Math.Min(32768,bytes.Length-part*32768));yield return Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message","listBoxWindowChunk");writer.WriteNumber("activationId",window.ActivationId);writer.WriteString("controlId",window.ControlId);writer.WriteString("requestId",window.RequestId);writer.WriteNumber("part",part);writer.WriteNumber("parts",parts);writer.WriteNumber("byteLength",bytes.Length);writer.WriteString("data",data);writer.WriteEndObject();});
        }
    }
    /// <summary>
    /// Same invariant decimal text as ComboBoxDecimal, used by the ListBox writers.
    /// </summary>
    private static string Decimal(long value)=>value.ToString(CultureInfo.InvariantCulture);

    private static bool IsNotificationIdentifier(string value) =>
        value.Length == 32 &&
        value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// The three permission states accepted in a permission result; ParseNotificationFailed instead
    /// defers to WebNotificationPermissionStates.IsValid.
    /// </summary>
    private static bool IsPermissionResultValue(string value) =>
        value is "default" or "granted" or "denied";

    /// <summary>
    /// Asks the browser for notification permission; the request id must be 32 lowercase hex
    /// characters so the later result can be matched to it.
    /// </summary>
    public static string SerializeNotificationPermissionRequest(
        WebNotificationPermissionRequestMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsNotificationIdentifier(message.RequestId))
            throw new ArgumentException(
                "The notification permission request identity is invalid.",
                nameof(message));
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageNotificationPermissionRequest);
            writer.WriteString("requestId", message.RequestId);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Writes a system notification. Title is required, 1..256 characters; body, icon asset name
    /// and tag are bounded and omitted from the JSON when empty, and "silent" appears only when
    /// true.
    /// </summary>
    public static string SerializeNotificationShow(
        WebNotificationShowMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsNotificationIdentifier(message.NotificationId) ||
            message.Title.Length is < 1 or >
                256 ||
            message.Body.Length > 2048 ||
            message.IconAssetName.Length >
                512 ||
            message.Tag.Length > 128 ||
            HasDisplayControlCharacters(message.Title) ||
            HasDisplayControlCharacters(message.Body) ||
            HasDisplayControlCharacters(message.Tag) ||
            HasDisplayControlCharacters(message.IconAssetName))
        {
            throw new ArgumentException(
                "The notification show message is invalid.",
                nameof(message));
        }
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageNotificationShow);
            writer.WriteString("notificationId", message.NotificationId);
            writer.WriteString("title", message.Title);
            if (message.Body.Length > 0) writer.WriteString("body", message.Body);
            if (message.IconAssetName.Length > 0)
                writer.WriteString("iconAssetName", message.IconAssetName);
            if (message.Tag.Length > 0) writer.WriteString("tag", message.Tag);
            if (message.Silent) writer.WriteBoolean("silent", true);
            writer.WriteEndObject();
        });
    }

    /// <summary>As below; Markdown text may also hold tabs and line breaks.</summary>
    internal static bool HasDisplayControlCharacters(string value, bool allowMarkdownWhitespace)
        => allowMarkdownWhitespace
            ? value.Any(character => (character < 0x20 && character is not '\t' and not '\n' and not '\r') || character == 0x7F)
            : HasDisplayControlCharacters(value);

    /// <summary>
    /// True when any character is below U+0020 or is U+007F DEL; tabs and line breaks count too,
    /// unlike the Markdown overload above.
    /// </summary>
    internal static bool HasDisplayControlCharacters(string value)
    {
        foreach (var character in value)
        {
            if (character < 0x20 || character == 0x7F) return true;
        }
        return false;
    }

    /// <summary>
    /// Decodes the browser's answer to a permission request; permission must be "default",
    /// "granted" or "denied" and the request id must have the 32-character lowercase hex form.
    /// </summary>
    private static bool ParseNotificationPermissionResult(
        JsonElement root,
        out WebClientMessage? message,
        out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, ["message", "requestId", "permission"]))
            return Fail(
                "unknown_fields",
                "The notification permission result contains unknown fields.",
                out message,
                out error);
        if (!TryReadStringProperty(root, "requestId", out var requestId, out error) ||
            !IsNotificationIdentifier(requestId) ||
            !TryReadStringProperty(root, "permission", out var permission, out error) ||
            !IsPermissionResultValue(permission))
        {
            return Fail(
                "invalid_notification_permission_result",
                "The notification permission result is invalid.",
                out message,
                out error);
        }
        message = new WebNotificationPermissionResultRequest(requestId, permission);
        return true;
    }

    /// <summary>
    /// Decodes a click on a system notification; only the notification id is carried and it must
    /// have the 32-character lowercase hex form.
    /// </summary>
    private static bool ParseNotificationClicked(
        JsonElement root,
        out WebClientMessage? message,
        out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, ["message", "notificationId"]))
            return Fail(
                "unknown_fields",
                "The notification click message contains unknown fields.",
                out message,
                out error);
        if (!TryReadStringProperty(root, "notificationId", out var notificationId, out error) ||
            !IsNotificationIdentifier(notificationId))
        {
            return Fail(
                "invalid_notification_id",
                "The notification identifier is invalid.",
                out message,
                out error);
        }
        message = new WebNotificationClickedRequest(notificationId);
        return true;
    }

    /// <summary>
    /// Same shape and checks as ParseNotificationClicked, producing a close report instead.
    /// </summary>
    private static bool ParseNotificationClosed(
        JsonElement root,
        out WebClientMessage? message,
        out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, ["message", "notificationId"]))
            return Fail(
                "unknown_fields",
                "The notification close message contains unknown fields.",
                out message,
                out error);
        if (!TryReadStringProperty(root, "notificationId", out var notificationId, out error) ||
            !IsNotificationIdentifier(notificationId))
        {
            return Fail(
                "invalid_notification_id",
                "The notification identifier is invalid.",
                out message,
                out error);
        }
        message = new WebNotificationClosedRequest(notificationId);
        return true;
    }

    /// <summary>
    /// Decodes a failure to show a notification. The id is checked before permission, each with its
    /// own error code, so a bad id is reported as invalid_notification_id even when permission is
    /// also wrong.
    /// </summary>
    private static bool ParseNotificationFailed(
        JsonElement root,
        out WebClientMessage? message,
        out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, new[] { "message", "notificationId", "permission" }))
            return Fail(
                "unknown_fields",
                "The notification failure contains unknown fields.",
                out message,
                out error);
        if (!TryReadStringProperty(root, "notificationId", out var notificationId, out error) ||
            !IsNotificationIdentifier(notificationId))
        {
            return Fail(
                "invalid_notification_id",
                "The notification identifier is invalid.",
                out message,
                out error);
        }
        if (!TryReadStringProperty(root, "permission", out var permission, out error) ||
            !WebNotificationPermissionStates.IsValid(permission))
        {
            return Fail(
                "invalid_notification_permission",
                "The notification permission is invalid.",
                out message,
                out error);
        }
        message = new WebNotificationFailedRequest(notificationId, permission);
        return true;
    }

    /// <summary>
    /// Opening document for a new connection. It passes the session identifier and reconnect
    /// ticket, which WriteDocumentMessage writes only when non-empty.
    /// </summary>
    public static string SerializeHello(WebHelloMessage message) =>
        Serialize(writer => WriteDocumentMessage(writer, MessageHello, message.ProtocolVersion,
            message.ActivationId, message.PageSourceId, message.PageName, message.Title,
            message.Theme, message.Controls, message.SessionIdentifier, message.ReconnectTicket,
            message.CanvasClient, message.Images, message.UploadLimits,
            message.NavigationFrame, message.PageWidth, message.ExtraWideThreshold));

    /// <summary>
    /// Same document shape under the "page" tag; the session credentials are left at their empty
    /// defaults, so they never appear in a page message.
    /// </summary>
    public static string SerializePage(WebPageMessage message) =>
        Serialize(writer => WriteDocumentMessage(writer, MessagePage, message.ProtocolVersion,
            message.ActivationId, message.PageSourceId, message.PageName, message.Title,
            message.Theme, message.Controls, canvasClient: message.CanvasClient,
            images: message.Images, uploadLimits: message.UploadLimits,
            navigationFrame: message.NavigationFrame, pageWidth: message.PageWidth,
            extraWideThreshold: message.ExtraWideThreshold));

    /// <summary>
    /// Answers an upload request; the outcome string must be accepted by
    /// WebUploadRejection.IsValid, and the optional error code and message are written only when
    /// non-null.
    /// </summary>
    public static string SerializeUploadAdmission(WebUploadAdmissionMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsUploadIdentifier(message.UploadId) || !WebUploadRejection.IsValid(message.Outcome))
            throw new ArgumentException("The upload admission is invalid.", nameof(message));
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageUploadAdmission);
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("uploadId", message.UploadId);
            writer.WriteString("outcome", message.Outcome);
            if (message.ErrorCode is not null) writer.WriteString("errorCode", message.ErrorCode);
            if (message.ErrorMessage is not null) writer.WriteString("errorMessage", message.ErrorMessage);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Flow-control reply during an upload: how many bytes the host has and whether the browser
    /// should keep sending; a negative byte count throws.
    /// </summary>
    public static string SerializeUploadAck(WebUploadAckMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsUploadIdentifier(message.UploadId) || message.BytesReceived < 0)
            throw new ArgumentException("The upload acknowledgement is invalid.", nameof(message));
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageUploadAck);
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("uploadId", message.UploadId);
            writer.WriteNumber("bytesReceived", message.BytesReceived);
            writer.WriteBoolean("continue", message.Continue);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Tells the browser that uploads for one control were cancelled; written without any checks.
    /// </summary>
    public static string SerializeUploadControlCancelled(
        WebUploadControlCancelledMessage message) =>
        Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", "uploadControlCancelled");
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("controlId", message.ControlId.ToString("D"));
            writer.WriteEndObject();
        });

    /// <summary>
    /// Final upload outcome; State and ErrorCode must each parse as a member of their upload enums
    /// through Enum.TryParse, otherwise the call throws.
    /// </summary>
    public static string SerializeUploadFinished(WebUploadFinishedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsUploadIdentifier(message.UploadId) ||
            !Enum.TryParse<Telsaren.StdLib.Web.Uploads.WebFileUploadStateValue>(message.State, out _) ||
            !Enum.TryParse<Telsaren.StdLib.Web.Uploads.WebFileUploadErrorValue>(message.ErrorCode, out _))
            throw new ArgumentException("The upload completion is invalid.", nameof(message));
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageUploadFinished);
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("uploadId", message.UploadId);
            writer.WriteString("state", message.State);
            writer.WriteString("errorCode", message.ErrorCode);
            writer.WriteString("errorMessage", message.ErrorMessage);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Upload and selection ids share the dialog and notification id shape: exactly 32 lowercase
    /// hex characters.
    /// </summary>
    internal static bool IsUploadIdentifier(string value) =>
        value.Length == 32 && value.All(char.IsAsciiHexDigitLower);

    /// <summary>An audio clip id: 32 lowercase hex characters, like upload ids.</summary>
    public static bool IsAudioClipId(string? value) => value is not null && IsUploadIdentifier(value);

    /// <summary>An audio clip capability: 43 URL-safe base64 characters (32 random bytes, unpadded).</summary>
    public static bool IsAudioCapability(string? value) =>
        value is { Length: 43 } && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Confirms that the host registered a Canvas client generation; written without checks.
    /// </summary>
    public static string SerializeCanvasReadyAcknowledgement(WebCanvasReadyAcknowledgementMessage message) =>
        Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageCanvasReadyAcknowledgement);
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("controlId", message.ControlId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteString("clientGeneration", CanvasDecimal(message.ClientGeneration));
            writer.WriteEndObject();
        });

    /// <summary>
    /// Sends a whole Canvas frame in one message. The checks run inside the writer callback, so a
    /// failure throws out of Serialize before any text is returned; they match ValidateCanvasFrame:
    /// positive identity values, a frame of at most 8 388 608 bytes, and a Sha256 equal to the
    /// lowercase hex SHA-256 of the frame.
    /// </summary>
    public static string SerializeCanvasFrame(WebCanvasFrameMessage message) =>
        Serialize(writer =>
        {
            ArgumentNullException.ThrowIfNull(message);
            if (message.ActivationId < 1 || message.ControlId == Guid.Empty ||
                message.ClientGeneration < 1 || message.MetricsRevision < 1 ||
                message.FrameRevision < 1 || message.Frame is null ||
                message.Frame.Length > 8388608 || !IsLowerSha256(message.Sha256) ||
                !message.Sha256.Equals(Convert.ToHexStringLower(
                    SHA256.HashData(message.Frame)), StringComparison.Ordinal))
                throw new ArgumentException("The Canvas frame identity or body is invalid.", nameof(message));
            // The frame bytes pass WebCanvasGraphicsFrameBuilder.Verify and the resource list is
            // checked before the first property is written.
            Telsaren.WebCanvas.Client.WebCanvasGraphicsFrameBuilder.Verify(message.Frame);
            ValidateCanvasFrameResources(message.Resources);
            writer.WriteStartObject();
            writer.WriteString("message", MessageCanvasFrame);
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("controlId", message.ControlId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteString("clientGeneration", CanvasDecimal(message.ClientGeneration));
            writer.WriteString("metricsRevision", CanvasDecimal(message.MetricsRevision));
            writer.WriteString("frameRevision", CanvasDecimal(message.FrameRevision));
            writer.WriteString("sha256", message.Sha256);
            WriteCanvasFrameResources(writer, message.Resources);
            writer.WriteNumber("byteLength", message.Frame.Length);
            writer.WriteString("data", Convert.ToBase64String(message.Frame));
            writer.WriteEndObject();
        });

    /// <summary>
    /// Sends a Canvas frame as 1 MiB chunk messages, either as the full frame or as a difference
    /// against a frame the browser has acknowledged. As an iterator it validates only when
    /// enumeration starts.
    /// </summary>
    public static IEnumerable<string> SerializeCanvasFrameChunks(
        WebCanvasFrameMessage message,
        WebCanvasFrameMessage? acknowledgedBasis = null,
        bool forceFull = false)
    {
        ValidateCanvasFrame(message);
        // A difference is attempted only when the caller did not force a full frame and the
        // acknowledged basis has the same activation, control, client generation and metrics
        // revision; a basis from any other client generation or metrics revision is ignored and
        // the full frame is sent.
        var basis = !forceFull &&
            acknowledgedBasis is not null &&
            acknowledgedBasis.ActivationId == message.ActivationId &&
            acknowledgedBasis.ControlId == message.ControlId &&
            acknowledgedBasis.ClientGeneration == message.ClientGeneration &&
            acknowledgedBasis.MetricsRevision == message.MetricsRevision
            ? acknowledgedBasis : null;
        // Create receives the basis frame and the new frame; when it returns null the code falls
        // back to sending the full frame below.
        var difference = basis is null ? null : WebCanvasFrameDifference.Create(
            basis.Frame, message.Frame);
        // Body is whatever is actually transmitted: the difference bytes or the full frame.
        var body = difference ?? message.Frame;
        // bodySha256 covers the transmitted body, while the "sha256" field keeps the hash of the
        // full frame the browser must end up with, so the receiver can check both the received
        // bytes and the frame it rebuilds.
        var bodyHash = Convert.ToHexStringLower(SHA256.HashData(body));
        foreach (var chunk in Chunk(body)) yield return Serialize(writer =>{writer.WriteStartObject();
            writer.WriteString("message", MessageCanvasFrameChunk);
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("controlId", message.ControlId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteString("clientGeneration", CanvasDecimal(message.ClientGeneration));
            writer.WriteString("metricsRevision", CanvasDecimal(message.MetricsRevision));
            writer.WriteString("frameRevision", CanvasDecimal(message.FrameRevision));
            writer.WriteString("sha256", message.Sha256);
            WriteCanvasFrameResources(writer, message.Resources);
            // "difference" messages also name the base revision and hash, so the browser can
            // confirm it holds the same base frame before applying the difference.
            writer.WriteString("encoding",difference is null?"full":"difference");
            if(difference is not null){writer.WriteString("baseFrameRevision",CanvasDecimal(basis!.FrameRevision));writer.WriteString("baseSha256",basis.Sha256);}
            writer.WriteString("bodySha256",bodyHash);
            writer.WriteNumber("part", chunk.Part);writer.WriteNumber("parts", chunk.Parts);
            writer.WriteNumber("byteLength", body.Length);
            // byteLength is the size of the transmitted body, fullByteLength the size of the
            // complete frame; the two differ only for a difference body.
            writer.WriteNumber("fullByteLength",message.Frame.Length);
            writer.WriteString("data", Convert.ToBase64String(body, chunk.Offset, chunk.Count));
            writer.WriteEndObject();});
    }

    /// <summary>
    /// Sends a Picture resource for a Canvas as chunk messages, either as a full image or as a
    /// patch over an existing handle. Validation runs when enumeration starts.
    /// </summary>
    public static IEnumerable<string> SerializeCanvasPictureResourceChunks(WebCanvasPictureResourceMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Hash of the bytes actually sent; it is compared with BodySha256, or with Sha256 when no
        // separate body hash is given.
        var actualHash = message.Data is null ? "" : Convert.ToHexStringLower(SHA256.HashData(message.Data));
        var effectiveBodyHash = message.BodySha256 ?? message.Sha256;
        // A resource is a patch exactly when BaseHandle has a value.
        var isPatch = message.BaseHandle.HasValue;
        // A patch needs a different base handle in 1..65535, a lowercase base hash, non-negative
        // offsets, and a Sha256 equal to PatchIdentity over base handle, base hash, offsets and
        // body hash. A full resource must have no base hash and zero offsets; when BodySha256 is
        // absent its Sha256 must be the hash of Data itself.
        if (message.ActivationId < 1 || message.ControlId == Guid.Empty || message.ClientGeneration < 1 ||
            message.FrameRevision < 1 || message.Handle is < 1 or > 65535 ||
            !double.IsFinite(message.Width) || !double.IsFinite(message.Height) || !double.IsFinite(message.ScaleFactor) ||
            message.Width <= 0 || message.Height <= 0 || message.ScaleFactor <= 0 || message.ScaleFactor > 8 ||
            message.Data is null || message.Data.Length is < 1 or > 8388608 ||
            message.MimeType is not ("image/png" or "image/jpeg" or
                "application/x-telsaren-canvas-rgba+deflate") ||
            !IsLowerSha256(message.Sha256) ||
            !IsLowerSha256(effectiveBodyHash) ||
            !effectiveBodyHash.Equals(actualHash, StringComparison.Ordinal) ||
            isPatch && (message.BaseHandle is not ( >= 1 and <= 65535) ||
                message.BaseHandle == message.Handle || !IsLowerSha256(message.BaseSha256) ||
                message.PatchX < 0 || message.PatchY < 0 ||
                !message.Sha256.Equals(PatchIdentity(message.BaseHandle.Value,message.BaseSha256!,
                    message.PatchX,message.PatchY,effectiveBodyHash),StringComparison.Ordinal)) ||
            (!isPatch && (message.BaseSha256 is not null || message.PatchX != 0 || message.PatchY != 0 ||
                (message.BodySha256 is null && !message.Sha256.Equals(actualHash, StringComparison.Ordinal)))))
            throw new ArgumentException("The Canvas Picture resource is invalid.", nameof(message));
        // Each chunk repeats the full description, including the patch fields when they apply, so
        // any one part identifies the resource it belongs to.
        foreach (var chunk in Chunk(message.Data)) yield return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageCanvasPictureResourceChunk);
            writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
            writer.WriteString("controlId", message.ControlId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteString("clientGeneration", CanvasDecimal(message.ClientGeneration));
            writer.WriteString("frameRevision", CanvasDecimal(message.FrameRevision));
            writer.WriteNumber("handle", message.Handle);
            writer.WriteNumber("width", message.Width);
            writer.WriteNumber("height", message.Height);
            writer.WriteNumber("scaleFactor", message.ScaleFactor);
            writer.WriteString("mimeType", message.MimeType);
            writer.WriteString("sha256", message.Sha256);
            writer.WriteString("bodySha256", effectiveBodyHash);
            // The encoding value for a patch is the string "patch", taken from the patch message
            // constant.
            writer.WriteString("encoding", isPatch ? MessagePatch : "full");
            if(isPatch){writer.WriteNumber("baseHandle",message.BaseHandle!.Value);writer.WriteString("baseSha256",message.BaseSha256);writer.WriteNumber("patchX",message.PatchX);writer.WriteNumber("patchY",message.PatchY);}
            writer.WriteNumber("part", chunk.Part);
            writer.WriteNumber("parts", chunk.Parts);
            writer.WriteNumber("byteLength", message.Data.Length);
            writer.WriteString("data", Convert.ToBase64String(message.Data, chunk.Offset, chunk.Count));
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Sends a file for the browser to save, split into 1 MiB chunk messages. Validation runs when
    /// enumeration starts.
    /// </summary>
    public static IEnumerable<string> SerializePictureDownloadChunks(WebPictureDownloadMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // DownloadId must be a GUID in 32-hex-digit "N" form. The file name must be a bare name of
        // at most 128 characters, equal to its own Path.GetFileName so no directory part is
        // allowed, with an extension that matches the MIME type; the data must be 1..8 388 608
        // bytes and match Sha256.
        if (message.ActivationId < 1 || !Guid.TryParseExact(message.DownloadId, "N", out _) ||
            string.IsNullOrWhiteSpace(message.FileName) || message.FileName.Length > 128 ||
            message.FileName != Path.GetFileName(message.FileName) ||
            !IsDownloadFormatSupported(message.FileName, message.MimeType) ||
            message.Data is null || message.Data.Length is < 1 or > 8_388_608 ||
            !IsLowerSha256(message.Sha256) || !message.Sha256.Equals(Convert.ToHexStringLower(
                SHA256.HashData(message.Data)), StringComparison.Ordinal))
            throw new ArgumentException("The file download is invalid.", nameof(message));
        foreach (var chunk in Chunk(message.Data))
            yield return Serialize(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("message", MessagePictureDownloadChunk);
                writer.WriteString("activationId", CanvasDecimal(message.ActivationId));
                writer.WriteString("downloadId", message.DownloadId);
                writer.WriteString("fileName", message.FileName);
                writer.WriteString("mimeType", message.MimeType);
                writer.WriteString("sha256", message.Sha256);
                writer.WriteNumber("part", chunk.Part);
                writer.WriteNumber("parts", chunk.Parts);
                writer.WriteNumber("byteLength", message.Data.Length);
                writer.WriteString("data", Convert.ToBase64String(message.Data, chunk.Offset, chunk.Count));
                writer.WriteEndObject();
            });
    }

    /// <summary>
    /// Yields (part, parts, offset, count) for slices of CanvasChunkBytes. parts is at least 1, so
    /// an empty array still gives one part of count 0; 2 621 440 bytes give 3 parts, the last with
    /// 524 288 bytes.
    /// </summary>
    private static IEnumerable<(int Part, int Parts, int Offset, int Count)> Chunk(byte[] data)
    {
        var parts=Math.Max(1,(data.Length+CanvasChunkBytes-1)/CanvasChunkBytes);for(var part=0;part<parts;part++){var offset=part*CanvasChunkBytes;yield return(part,parts,offset,Math.Min(CanvasChunkBytes,data.Length-offset));}
    }

    /// <summary>
    /// Invariant decimal text for the Canvas, audio and upload writers; same output as the other
    /// decimal helpers.
    /// </summary>
    private static string CanvasDecimal(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Patch identity: lowercase hex SHA-256 of the UTF-8 string "WCP1:" + baseHandle + ":" +
    /// baseSha256 + ":" + x + ":" + y + ":" + bodySha256. Any change to this layout makes every
    /// patch fail the equality check in SerializeCanvasPictureResourceChunks.
    /// </summary>
    private static string PatchIdentity(int baseHandle,string baseSha256,int x,int y,string bodySha256)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"WCP1:{baseHandle}:{baseSha256}:{x}:{y}:{bodySha256}")));

    /// <summary>
    /// Frame checks used by SerializeCanvasFrameChunks; they are the same checks
    /// SerializeCanvasFrame performs inside its writer callback.
    /// </summary>
    private static void ValidateCanvasFrame(WebCanvasFrameMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (message.ActivationId < 1 || message.ControlId == Guid.Empty ||
            message.ClientGeneration < 1 || message.MetricsRevision < 1 ||
            message.FrameRevision < 1 || message.Frame is null ||
            message.Frame.Length > 8388608 || !IsLowerSha256(message.Sha256) ||
            !message.Sha256.Equals(Convert.ToHexStringLower(
                SHA256.HashData(message.Frame)), StringComparison.Ordinal))
            throw new ArgumentException("The Canvas frame identity or body is invalid.", nameof(message));
        // Structural verification comes after the hash check, so the bytes handed to Verify are
        // known to match Sha256.
        Telsaren.WebCanvas.Client.WebCanvasGraphicsFrameBuilder.Verify(message.Frame);
        ValidateCanvasFrameResources(message.Resources);
    }

    /// <summary>
    /// A null list is allowed and later written as an empty array. Otherwise at most 4096 entries,
    /// each with a handle in 1..65535 and a lowercase SHA-256, and no handle twice.
    /// </summary>
    private static void ValidateCanvasFrameResources(IReadOnlyList<WebCanvasFrameResource>? resources)
    {
        if (resources is null) return;
        if (resources.Count > 4096)
            throw new ArgumentException("The Canvas frame requires too many Picture resources.", nameof(resources));
        // HashSet.Add returns false for a handle already seen, which turns a duplicate into the
        // same exception as a bad handle or hash.
        var seen = new HashSet<int>();
        foreach (var resource in resources)
            if (resource.Handle is < 1 or > 65535 || !IsLowerSha256(resource.Sha256) ||
                !seen.Add(resource.Handle))
                throw new ArgumentException("The Canvas frame Picture resource list is invalid.", nameof(resources));
    }

    private static void WriteCanvasFrameResources(
        Utf8JsonWriter writer, IReadOnlyList<WebCanvasFrameResource>? resources)
    {
        // The "resources" array is always written, empty for null, so the browser can rely on the
        // property being there.
        writer.WriteStartArray("resources");
        if (resources is not null)
            foreach (var resource in resources)
            {
                writer.WriteStartObject();
                writer.WriteNumber("handle", resource.Handle);
                writer.WriteString("sha256", resource.Sha256);
                writer.WriteEndObject();
            }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Sends a Chart snapshot as 48 KiB chunks of its JSON payload. DataVersion must be 1 and
    /// Revision at least 0; the payload may be up to 8 388 608 bytes, which is at most 171 parts.
    /// Validation runs when enumeration starts.
    /// </summary>
    public static IEnumerable<string> SerializeChartSnapshotChunks(long activationId,
        WebChartSnapshot snapshot)
    {
        if (activationId < 1 || snapshot.ControlId == Guid.Empty ||
            snapshot.Payload.DataVersion!=1 || snapshot.Payload.Revision<0)
            throw new ArgumentException("The Chart snapshot identity is invalid.",nameof(snapshot));
        var payload=JsonSerializer.SerializeToUtf8Bytes(snapshot.Payload,WebChartProtocol.JsonOptions);
        if(payload.Length>8_388_608)throw new ArgumentOutOfRangeException(nameof(snapshot),"The encoded Chart snapshot exceeds its Web limit.");
        // One hash over the whole payload goes in every chunk, so the receiver checks the joined
        // bytes rather than each part.
        var sha256=Convert.ToHexStringLower(SHA256.HashData(payload));const int chunkBytes=48*1024;
        // Each part is sliced from the encoded payload and base64-encoded on its own; a 100
        // 000-byte payload gives 3 parts of 49 152, 49 152 and 1 696 bytes.
        var parts=Math.Max(1,(payload.Length+chunkBytes-1)/chunkBytes);for(var part=0;part<parts;part++){var offset=part*chunkBytes;var count=Math.Min(chunkBytes,payload.Length-offset);var data=Convert.ToBase64String(payload,offset,count);yield return Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message",MessageChartSnapshotChunk);writer.WriteNumber("activationId",activationId);writer.WriteString("controlId",snapshot.ControlId.ToString("D",CultureInfo.InvariantCulture));
            writer.WriteNumber("dataVersion",snapshot.Payload.DataVersion);writer.WriteNumber("revision",snapshot.Payload.Revision);
            writer.WriteNumber("part",part);writer.WriteNumber("parts",parts);writer.WriteNumber("byteLength",payload.Length);writer.WriteString("sha256",sha256);writer.WriteString("data",data);writer.WriteEndObject();});}
    }

    /// <summary>
    /// TreeView counterpart of the Chart chunker: same identity rules, 32 KiB parts and a 2 097
    /// 152-byte payload limit, so at most 64 parts.
    /// </summary>
    public static IEnumerable<string> SerializeTreeViewSnapshotChunks(long activationId,WebTreeViewSnapshot snapshot)
    {
        if(activationId<1||snapshot.ControlId==Guid.Empty||snapshot.Payload.DataVersion!=1||snapshot.Payload.Revision<0)throw new ArgumentException("The TreeView snapshot identity is invalid.",nameof(snapshot));
        // The limit applies to the encoded UTF-8 bytes produced with
        // WebTreeViewProtocol.JsonOptions.
        var payload=JsonSerializer.SerializeToUtf8Bytes(snapshot.Payload,WebTreeViewProtocol.JsonOptions);if(payload.Length>2_097_152)throw new ArgumentOutOfRangeException(nameof(snapshot),"The encoded TreeView snapshot exceeds its Web limit.");
        var sha256=Convert.ToHexStringLower(SHA256.HashData(payload));const int chunkBytes=32*1024;var parts=Math.Max(1,(payload.Length+chunkBytes-1)/chunkBytes);
        for(var part=0;part<parts;part++){var offset=part*chunkBytes;var count=Math.Min(chunkBytes,payload.Length-offset);var data=Convert.ToBase64String(payload,offset,count);yield return Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message",MessageTreeViewSnapshotChunk);writer.WriteNumber("activationId",activationId);writer.WriteString("controlId",snapshot.ControlId.ToString("D",CultureInfo.InvariantCulture));writer.WriteNumber("dataVersion",snapshot.Payload.DataVersion);writer.WriteNumber("revision",snapshot.Payload.Revision);writer.WriteNumber("part",part);writer.WriteNumber("parts",parts);writer.WriteNumber("byteLength",payload.Length);writer.WriteString("sha256",sha256);writer.WriteString("data",data);writer.WriteEndObject();});}
    }

    /// <summary>
    /// Reply to a TreeView event. The identity check runs inside the writer callback, so a bad
    /// result throws from Serialize; selected ids are written as JSON numbers.
    /// </summary>
    public static string SerializeTreeViewEventResult(WebTreeViewEventResult result)=>Serialize(writer=>{if(result.ActivationId<1||result.ControlId==Guid.Empty||result.RequestId==Guid.Empty||result.Revision<0)throw new ArgumentException("The TreeView event result identity is invalid.",nameof(result));writer.WriteStartObject();writer.WriteString("message",MessageTreeViewEventResult);writer.WriteNumber("activationId",result.ActivationId);writer.WriteString("controlId",result.ControlId.ToString("D",CultureInfo.InvariantCulture));writer.WriteString("requestId",result.RequestId.ToString("D",CultureInfo.InvariantCulture));writer.WriteBoolean("accepted",result.Accepted);writer.WriteString("error",result.Error);writer.WriteNumber("revision",result.Revision);writer.WriteStartArray("selectedIds");foreach(var id in result.SelectedIds)writer.WriteNumberValue(id);writer.WriteEndArray();writer.WriteEndObject();});

    /// <summary>
    /// Sends a Markdown document payload in 32 KiB chunks with one hash over the whole payload;
    /// dataVersion is always written as 1. No size limit is checked here, only a non-empty payload
    /// and valid identity.
    /// </summary>
    public static IEnumerable<string> SerializeMarkdownDocumentChunks(long activationId,WebMarkdownDocument document)
    {
        // Checked eagerly on enumeration: activation and revision must be at least 1, the control
        // id set, and the payload non-null with at least one byte.
        if(activationId<1||document.ControlId==Guid.Empty||document.Revision<1||document.Payload==null||document.Payload.Length==0)throw new ArgumentException("The Markdown document identity or body is invalid.",nameof(document));
        var sha256=Convert.ToHexStringLower(SHA256.HashData(document.Payload));
        const int chunkBytes=32*1024;
        // Ceiling division; a 70 000-byte payload gives 3 parts, the last holding 4 464 bytes.
        var parts=Math.Max(1,(document.Payload.Length+chunkBytes-1)/chunkBytes);
        for(var part=0;part<parts;part++){var offset=part*chunkBytes;var count=Math.Min(chunkBytes,document.Payload.Length-offset);var data=Convert.ToBase64String(document.Payload,offset,count);yield return Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message",MessageMarkdownDocumentChunk);writer.WriteNumber("activationId",activationId);writer.WriteString("controlId",document.ControlId.ToString("D",CultureInfo.InvariantCulture));writer.WriteNumber("dataVersion",1);writer.WriteNumber("revision",document.Revision);writer.WriteNumber("styleRevision",document.StyleRevision);writer.WriteNumber("part",part);writer.WriteNumber("parts",parts);writer.WriteNumber("byteLength",document.Payload.Length);writer.WriteString("sha256",sha256);writer.WriteString("data",data);writer.WriteEndObject();});}
    }

    /// <summary>
    /// Sends one pending MarkdownViewer command; the operation name must be accepted by
    /// WebMarkdownCommands.IsValid and commandId must be at least 1, checked inside the writer
    /// callback.
    /// </summary>
    public static string SerializeMarkdownViewerCommand(
        long activationId,Guid controlId,WebMarkdownPendingCommand command)=>Serialize(writer=>
    {if(activationId<1||controlId==Guid.Empty||command.CommandId<1||!WebMarkdownCommands.IsValid(command.Operation))
        throw new ArgumentException("The MarkdownViewer command identity is invalid.",nameof(command));
        writer.WriteStartObject();writer.WriteString("message",MessageMarkdownViewerCommand);
        writer.WriteNumber("activationId",activationId);writer.WriteString("controlId",controlId.ToString("D",CultureInfo.InvariantCulture));
        writer.WriteNumber("commandId",command.CommandId);writer.WriteNumber("revision",command.TargetRevision);
        writer.WriteString("operation",command.Operation);
        // Coordinates are written only for the scroll operations; every other operation sends no x
        // or y.
        if(command.Operation is "scroll" or "scrollToTop"){writer.WriteNumber("x",command.X);writer.WriteNumber("y",command.Y);}
        writer.WriteEndObject();});

    /// <summary>
    /// Sends incremental property changes for controls; written without validation. Operation goes
    /// out as its enum member name, index only when it has a value, and value only when non-null,
    /// in the {kind, value} shape of WriteTypedValue.
    /// </summary>
    public static string SerializePatch(WebPatchMessage message) =>
        Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessagePatch);
            writer.WriteNumber("activationId", message.ActivationId);
            writer.WriteStartArray("operations");
            foreach (var operation in message.Operations)
            {
                writer.WriteStartObject();
                writer.WriteNumber("sequence", operation.Sequence);
                writer.WriteString("controlId", operation.ControlId.ToString("D", CultureInfo.InvariantCulture));
                writer.WriteString("operation", operation.Operation.ToString());
                writer.WriteString("property", operation.Property);
                if (operation.Index is { } index) writer.WriteNumber("index", index);
                if (operation.Value is not null)
                {
                    writer.WritePropertyName("value");
                    WriteTypedValue(writer, operation.Value);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });

    /// <summary>
    /// Tells the browser whether an event it sent was handled; clientSequence echoes the browser's
    /// own counter, which ParseEvent requires to be at least 1, so the reply rejects values below 1
    /// as well.
    /// </summary>
    public static string SerializeEventResult(WebEventResultMessage message) =>
        Serialize(writer =>
        {
            if (message.ActivationId < 1 || message.ControlId == Guid.Empty ||
                message.ClientSequence < 1)
            {
                throw new ArgumentException("The Web event result identity is invalid.", nameof(message));
            }
            writer.WriteStartObject();
            writer.WriteNumber("activationId", message.ActivationId);
            writer.WriteString("message", MessageEventResult);
            writer.WriteString("controlId", message.ControlId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteNumber("clientSequence", message.ClientSequence);
            writer.WriteBoolean("handled", message.Handled);
            writer.WriteEndObject();
        });

    /// <summary>
    /// Reports a runtime error using the message's SafeMessage and Category as given; no bounds are
    /// checked.
    /// </summary>
    public static string SerializeRuntimeError(WebRuntimeErrorMessage message) =>
        Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageRuntimeError);
            writer.WriteString("safeMessage", message.SafeMessage);
            writer.WriteString("category", message.Category);
            writer.WriteEndObject();
        });

    /// <summary>
    /// Sends session credentials as given; they are the values the browser later offers back in the
    /// connect message.
    /// </summary>
    public static string SerializeSessionCredentials(WebSessionCredentialsMessage message) =>
        Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageSessionCredentials);
            writer.WriteString("sessionIdentifier", message.SessionIdentifier);
            writer.WriteString("reconnectTicket", message.ReconnectTicket);
            writer.WriteEndObject();
        });

    /// <summary>
    /// Sends the PDF capability string, which must be exactly 64 characters and not all whitespace.
    /// </summary>
    public static string SerializePdfCapability(string capability)
    {
        if (string.IsNullOrWhiteSpace(capability) || capability.Length != 64)
            throw new ArgumentException("The PDF capability is invalid.", nameof(capability));
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessagePdfCapability);
            writer.WriteString("capability", capability);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Sends PDF viewer states for one activation; the activation check runs inside the writer
    /// callback, and each state is written by WritePdfState.
    /// </summary>
    public static string SerializePdfState(Telsaren.StdLib.Web.PDFViewer.WebPdfViewerStateBatch batch) =>
        Serialize(writer =>
        {
            if (batch.ActivationId < 1)
                throw new ArgumentException("The PDF state batch activation is invalid.", nameof(batch));
            writer.WriteStartObject();
            writer.WriteNumber("activationId", batch.ActivationId);
            writer.WriteString("message", MessagePdfState);
            writer.WriteStartArray("states");
            foreach (var state in batch.States)
                WritePdfState(writer, state);
            writer.WriteEndArray();
            writer.WriteEndObject();
        });

    /// <summary>
    /// Writes one PDF viewer state, also used for a control's "pdfView"; every field is always
    /// present.
    /// </summary>
    private static void WritePdfState(
        Utf8JsonWriter writer, Telsaren.StdLib.Web.PDFViewer.WebPdfViewerStateSnapshot state)
    {
        writer.WriteStartObject();
        writer.WriteString("id", state.Id.ToString("D", CultureInfo.InvariantCulture));
        writer.WriteNumber("generation", state.Generation);
        // A viewer with no document gets an explicit JSON null rather than a missing property.
        if (state.Document is null)
            writer.WriteNull("document");
        else
        {
            writer.WriteStartObject("document");
            writer.WriteString("documentId", state.Document.DocumentId);
            writer.WriteString("fileName", state.Document.FileName);
            writer.WriteNumber("byteLength", state.Document.ByteLength);
            writer.WriteString("sha256", state.Document.Sha256);
            writer.WriteEndObject();
        }
        writer.WriteBoolean("isLoading", state.IsLoading);
        writer.WriteBoolean("isLoaded", state.IsLoaded);
        writer.WriteNumber("pageCount", state.PageCount);
        writer.WriteNumber("pageIndex", state.PageIndex);
        writer.WriteNumber("effectiveZoom", state.EffectiveZoom);
        writer.WriteNumber("errorCode", state.ErrorCode);
        writer.WriteString("errorMessage", state.ErrorMessage);
        writer.WriteString("resourceName", state.ResourceName);
        writer.WriteBoolean("showToolbar", state.ShowToolbar);
        writer.WriteBoolean("showDownloadButton", state.ShowDownloadButton);
        writer.WriteNumber("zoom", state.Zoom);
        writer.WriteNumber("zoomMode", state.ZoomMode);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Tells a new client the host is busy and when to retry; 0 or a negative delay throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string SerializeSessionBusy(int retryAfterMilliseconds)
    {
        if (retryAfterMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(retryAfterMilliseconds));
        }

        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageSessionBusy);
            writer.WriteNumber("retryAfterMilliseconds", retryAfterMilliseconds);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Refuses a session with a known reason and an optional message for display.
    /// </summary>
    public static string SerializeSessionRejected(string reason, string? safeMessage = null)
    {
        if (!WebSessionRejectionReasons.IsValid(reason))
        {
            throw new ArgumentException("Unknown Web session rejection reason.", nameof(reason));
        }

        // Null means no message; empty or whitespace-only text throws rather than being sent as
        // blank.
        if (safeMessage is not null && string.IsNullOrWhiteSpace(safeMessage))
        {
            throw new ArgumentException("The safe session rejection message must be non-whitespace text.", nameof(safeMessage));
        }

        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageSessionRejected);
            writer.WriteString("reason", reason);
            if (safeMessage is not null)
            {
                // The message is cut by WebErrorSanitiser.Truncate with a bound of 240 before
                // writing.
                writer.WriteString("safeMessage", WebErrorSanitiser.Truncate(safeMessage, 240));
            }
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Announces that the session ended; the text must be non-blank and at most 512 characters.
    /// </summary>
    public static string SerializeShutdown(string messageText)
    {
        if (string.IsNullOrWhiteSpace(messageText) || messageText.Length > 512)
            throw new ArgumentException("The session-ended message is empty or exceeds its protocol length bound.", nameof(messageText));

        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", MessageShutdown);
            writer.WriteString("text", messageText);
            writer.WriteEndObject();
        });
    }

    public static string SerializeDisconnected()
    {
        return SimpleMessage(MessageDisconnected);
    }

    /// <summary>
    /// Writes an object whose only property is the message tag.
    /// </summary>
    private static string SimpleMessage(string messageName)
    {
        return Serialize(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("message", messageName);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Every outgoing message passes through here: the callback writes into an ArrayBufferWriter
    /// and the result is decoded as UTF-8 text.
    /// </summary>
    private static string Serialize(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer at the end of the using block flushes its pending bytes into the
        // buffer; WrittenSpan is read only after that, so moving the read inside the block could
        // lose output. If the callback throws, the exception leaves here and no partial text is
        // returned.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions()))
        {
            write(writer);
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Writes the full page document used by both hello and page. Extra-wide placements and the
    /// navigation frame are validated before any output; the page width and threshold checks happen
    /// during writing, and a throw there still discards everything because Serialize never reaches
    /// the decoding step.
    /// </summary>
    private static void WriteDocumentMessage(
        Utf8JsonWriter writer,
        string messageName,
        int protocolVersion,
        long activationId,
        Guid pageSourceId,
        string pageName,
        string title,
        WebThemePayload theme,
        IReadOnlyList<WebRenderControl> controls,
        string sessionIdentifier = "",
        string reconnectTicket = "",
        WebCanvasClientDeployment? canvasClient = null,
        IReadOnlyList<WebImageAssetDeployment>? images = null,
        WebUploadLimitsPayload? uploadLimits = null,
        NavigationBar.WebNavigationFrame? navigationFrame = null,
        Telsaren.StdLib.Web.Controls.WebPageWidth pageWidth = Telsaren.StdLib.Web.Controls.WebPageWidth.Contained,
        int? extraWideThreshold = null)
    {
        ValidateExtraWideControls(controls);

        // Walks the control tree through child slots. With a threshold set, every control at every
        // depth must have exactly four placements whose breakpoints are Compact, Medium, Wide and
        // ExtraWide; without one, no control may have an ExtraWide placement.
        void ValidateExtraWideControls(IReadOnlyList<WebRenderControl> nodes)
        {
            foreach (var control in nodes)
            {
                if (extraWideThreshold is not null)
                {
                    // Comparing the set and checking the count together rule out repeats: four
                    // placements naming Compact, Medium, Wide, Wide give a three-name set and
                    // fail.
                    var breakpoints=control.Placements.Select(placement=>placement.Breakpoint).ToHashSet(StringComparer.Ordinal);
                    if(control.Placements.Count!=4||!breakpoints.SetEquals(["Compact","Medium","Wide","ExtraWide"]))
                        throw new ArgumentException("Enabled Extra wide pages require four complete resolved placements.");
                }
                else if(control.Placements.Any(placement=>placement.Breakpoint=="ExtraWide"))
                {throw new ArgumentException("ExtraWide placements require an enabled page threshold.");}
                foreach(var slot in control.ChildSlots)ValidateExtraWideControls(slot.Controls);
            }
        }
        // The navigation frame checks itself against every control's id and type and whether it
        // sits at the top level, collected by the local Collect function.
        if (navigationFrame is not null)
        {
            var identities = new List<(Guid Id,string Type,bool TopLevel)>();
            Collect(controls,true,identities);
            navigationFrame.Validate(identities);
        }
        writer.WriteStartObject();
        writer.WriteString("message", messageName);
        writer.WriteNumber("protocolVersion", protocolVersion);
        writer.WriteNumber("activationId", activationId);
        writer.WriteString("pageSourceId", pageSourceId.ToString("D", CultureInfo.InvariantCulture));
        writer.WriteString("pageName", pageName);
        // Rejects an enum value with no declared member, such as one cast from an arbitrary
        // integer, before writing its name.
        if (!Enum.IsDefined(pageWidth)) throw new ArgumentException("Invalid pageWidth.");
        writer.WriteString("pageWidth", pageWidth.ToString());
        if(extraWideThreshold is {} threshold)
        {
            // The threshold is written only when set and only if
            // WebResponsiveGrid.IsValidExtraWideThreshold accepts it.
            if(!WebResponsiveGrid.IsValidExtraWideThreshold(threshold))throw new ArgumentException("Invalid extraWideThreshold.");
            writer.WriteNumber("extraWideThreshold",threshold);
        }
        writer.WriteString("title", title);
        if (navigationFrame is not null)
        {
            writer.WriteStartObject("navigationFrame");
            writer.WriteString("controlId", navigationFrame.ControlId.ToString("D"));
            writer.WriteString("placement", navigationFrame.Placement);
            writer.WriteNumber("sidebarWidth", navigationFrame.SidebarWidth);
            writer.WriteEndObject();
        }
        // Empty credentials are omitted, which is how SerializePage leaves them out.
        if (sessionIdentifier.Length > 0)
        {
            writer.WriteString("sessionIdentifier", sessionIdentifier);
        }
        if (reconnectTicket.Length > 0)
        {
            writer.WriteString("reconnectTicket", reconnectTicket);
        }
        if (uploadLimits is not null)
        {
            writer.WriteStartObject("uploadLimits");
            writer.WriteNumber("maxFileBytes", uploadLimits.MaximumFileSizeBytes);
            writer.WriteNumber("maxSelectionBytes", uploadLimits.MaximumSelectionBytes);
            writer.WriteNumber("maxFileCount", uploadLimits.MaximumFileCount);
            writer.WriteNumber("maxConcurrentUploads", uploadLimits.MaximumConcurrentUploads);
            writer.WriteEndObject();
        }
        if (canvasClient is not null)
        {
            writer.WriteStartObject("canvasClient");
            writer.WriteString("path", canvasClient.Path);
            writer.WriteString("sha256", canvasClient.Sha256);
            writer.WriteNumber("byteLength", canvasClient.ByteLength);
            writer.WriteNumber("catalogueVersion", canvasClient.CatalogueVersion);
            writer.WriteNumber("commandSetVersion", canvasClient.CommandSetVersion);
            writer.WriteBoolean("includesDebugInfo", canvasClient.IncludesDebugInfo);
            writer.WriteStartArray("pages");
            foreach (var page in canvasClient.Pages)
            {
                writer.WriteStartObject();
                writer.WriteString("sourceId", page.SourceId.ToString("D", CultureInfo.InvariantCulture));
                writer.WriteString("entryPoint", page.EntryPoint);
                writer.WriteStartArray("canvases");
                foreach (var control in page.Canvases)
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", control.Id.ToString("D", CultureInfo.InvariantCulture));
                    writer.WriteString("name", control.Name);
                    writer.WriteString("type", control.Type);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // "images" is always written; a null list gives an empty array.
        writer.WriteStartArray("images");
        foreach (var image in images ?? [])
        {
            writer.WriteStartObject();
            writer.WriteString("logicalName", image.LogicalName);
            writer.WriteStartArray("variants");
            foreach (var variant in image.Variants)
            {
                writer.WriteStartObject();
                writer.WriteString("path", variant.Path);
                writer.WriteNumber("scale", variant.Scale);
                writer.WriteString("mimeType", variant.MimeType);
                writer.WriteNumber("byteLength", variant.ByteLength);
                writer.WriteString("sha256", variant.Sha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartObject("theme");
        writer.WriteString("mode", theme.Mode);
        writer.WriteString("accent", theme.Accent);
        WriteTokenSet(writer, "light", theme.Light);
        WriteTokenSet(writer, "dark", theme.Dark);
        writer.WriteEndObject();
        // Breakpoints and navigation layout values are fixed numbers sent with every document, not
        // taken from the message.
        writer.WriteStartObject("viewportBreakpoints");
        writer.WriteNumber("medium", 600);
        writer.WriteNumber("wide", 1024);
        writer.WriteEndObject();
        writer.WriteStartObject("navigationLayout");
        writer.WriteNumber("minimumWidth", 160);
        writer.WriteNumber("maximumWidth", 480);
        writer.WriteNumber("contentBudget", 320);
        writer.WriteNumber("gap", 16);
        writer.WriteEndObject();
        // The Lexer's reserved words and all system symbol names from SystemSymbolRegistry.All are
        // sent with each document.
        writer.WriteStartArray("navigationReservedNames");
        foreach (var keyword in Compiler.Lexer.ReservedWords)
            writer.WriteStringValue(keyword);
        writer.WriteEndArray();
        writer.WriteStartArray("systemSymbolNames");
        foreach (var symbol in Compiler.SystemSymbolRegistry.All)
            writer.WriteStringValue(symbol.Name);
        writer.WriteEndArray();
        writer.WriteStartArray("controls");
        foreach (var control in controls)
        {
            WriteRenderControl(writer, control);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();

        // Records (id, type, isTopLevel) for every control in depth-first order; only the first
        // level is marked top-level.
        static void Collect(IReadOnlyList<WebRenderControl> nodes,bool root,
            List<(Guid,string,bool)> identities)
        {
            foreach(var control in nodes)
            {
                identities.Add((control.Id,control.Type,root));
                foreach(var slot in control.ChildSlots)Collect(slot.Controls,false,identities);
            }
        }
    }

    /// <summary>
    /// Writes one control and, recursively, the controls in its child slots. A TabPanel, matched
    /// ignoring case, is validated first so the browser never receives tab state that disagrees
    /// with its slots.
    /// </summary>
    private static void WriteRenderControl(Utf8JsonWriter writer, WebRenderControl control)
    {
        if(control.Type.Equals("TabPanel",StringComparison.OrdinalIgnoreCase))
        {
            var count=control.ChildSlots.Count;
            var hidden=control.Property("HiddenTabMask");
            var selected=control.Property("SelectedTabIndex");
            var nonClosable=control.Property("NonClosableTabMask");
            // With count slots: the three tab properties must be integers, the non-closable mask
            // must lie in 0..2^count−1, there must be one caption per slot, TabOrder must be a
            // permutation of 0..count−1, and TabRevision must be a decimal string without leading
            // zeros. For count 3, mask 5 and order [2,0,1] pass; mask 8 or order [0,0,2] fail.
            if(hidden.Kind!=WebControlValueKind.Integer||
                selected.Kind!=WebControlValueKind.Integer||
                nonClosable.Kind!=WebControlValueKind.Integer||
                nonClosable.IntegerValue<0||nonClosable.IntegerValue>=(1L<<count)||
                !WebTabPanelPresentation.IsValid(count,hidden.IntegerValue,selected.IntegerValue)||
                control.Property("TabCaptions").StringListValue.Count!=count||
                control.Property("AllowTabReordering").Kind!=WebControlValueKind.Boolean||
                control.Property("TabOrder").Kind!=WebControlValueKind.IntegerList||
                control.Property("TabOrder").IntegerListValue.Count!=count||
                !control.Property("TabOrder").IntegerListValue.Order().SequenceEqual(Enumerable.Range(0,count).Select(static i=>(long)i))||
                control.Property("TabRevision").Kind!=WebControlValueKind.String||
                !Regex.IsMatch(control.Property("TabRevision").StringValue,@"\A(?:0|[1-9][0-9]*)\z"))
                throw new ArgumentException("Invalid TabPanel presentation.",nameof(control));
        }
        writer.WriteStartObject();
        writer.WriteString("id", control.Id.ToString("D", CultureInfo.InvariantCulture));
        writer.WriteString("type", control.Type);
        writer.WriteString("name", control.Name);
        if (control.NavigationBar is not null)
        {
            // Navigation content is accepted only on a control whose type is exactly
            // "NavigationBar", compared case-sensitively, and it is validated before
            // serialization.
            if (control.Type!="NavigationBar") throw new ArgumentException("Navigation content requires NavigationBar.");
            WebNavigationBarValidation.Validate(control.NavigationBar,true,false);
            writer.WritePropertyName("navigationBar");
            JsonSerializer.Serialize(writer,control.NavigationBar,WebNavigationBarValidation.JsonOptions);
        }
        if (control.ListBoxView is not null)
        {
            writer.WritePropertyName("listBox");
            WriteListBoxView(writer,control.ListBoxView);
        }
        if (control.ComboBoxView is not null)
        {
            writer.WritePropertyName("comboBox");
            WriteComboBoxView(writer,control.ComboBoxView);
        }
        if (control.ChartView is not null)
        {
            writer.WriteStartObject("chart");
            writer.WriteNumber("dataVersion",control.ChartView.Payload.DataVersion);
            writer.WriteNumber("revision",control.ChartView.Payload.Revision);
            writer.WriteEndObject();
        }
        if (control.TreeViewView is not null)
        {
            writer.WriteStartObject("treeView");
            writer.WriteNumber("dataVersion",control.TreeViewView.Payload.DataVersion);
            writer.WriteNumber("revision",control.TreeViewView.Payload.Revision);
            writer.WriteEndObject();
        }
        if(control.MarkdownView is not null)
        {
            writer.WriteStartObject("markdown");
            writer.WriteNumber("dataVersion",1);
            writer.WriteNumber("revision",control.MarkdownView.Revision);
            writer.WriteNumber("styleRevision",control.MarkdownView.StyleRevision);
            writer.WriteEndObject();
        }
        if(control.PdfView is not null)
        {
            writer.WritePropertyName("pdfView");
            WritePdfState(writer,control.PdfView);
        }
        // Properties become an object keyed by property name, each value in the {kind, value} form
        // of WriteTypedValue.
        writer.WriteStartObject("properties");
        foreach (var property in control.Properties)
        {
            writer.WritePropertyName(property.Name);
            WriteTypedValue(writer, property.Value);
        }
        writer.WriteEndObject();
        writer.WriteStartArray("placements");
        foreach (var placement in control.Placements)
        {
            writer.WriteStartObject();
            writer.WriteString("breakpoint", placement.Breakpoint);
            writer.WriteNumber("row", placement.Row);
            writer.WriteNumber("column", placement.Column);
            writer.WriteNumber("columnSpan", placement.ColumnSpan);
            writer.WriteNumber("rowSpan", placement.RowSpan);
            // An undefined HeightMode value throws before its name is written.
            if (!Enum.IsDefined(placement.HeightMode)) throw new ArgumentException("Invalid heightMode.");
            writer.WriteString("heightMode", placement.HeightMode.ToString());
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Child controls are written in place inside their slot, so the whole tree goes out as one
        // nested document.
        writer.WriteStartArray("slots");
        foreach (var slot in control.ChildSlots)
        {
            writer.WriteStartObject();
            writer.WriteString("id", slot.Id.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteString("name", slot.Name);
            writer.WriteString("caption", slot.Caption);
            writer.WriteStartArray("controls");
            foreach (var nested in slot.Controls)
            {
                WriteRenderControl(writer, nested);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes one named set of thirteen theme colour tokens; the document writes it twice, for
    /// "light" and "dark".
    /// </summary>
    private static void WriteTokenSet(Utf8JsonWriter writer, string name, WebTokenSet tokens)
    {
        writer.WriteStartObject(name);
        writer.WriteString("pageBackground", tokens.PageBackground);
        writer.WriteString("foreground", tokens.Foreground);
        writer.WriteString("surface", tokens.Surface);
        writer.WriteString("border", tokens.Border);
        writer.WriteString("fieldBackground", tokens.FieldBackground);
        writer.WriteString("accent", tokens.Accent);
        writer.WriteString("accentForeground", tokens.AccentForeground);
        writer.WriteString("accentStrong", tokens.AccentStrong);
        writer.WriteString("accentStrongForeground", tokens.AccentStrongForeground);
        writer.WriteString("linkForeground", tokens.LinkForeground);
        writer.WriteString("focusRing", tokens.FocusRing);
        writer.WriteString("destructive", tokens.Destructive);
        writer.WriteString("destructiveForeground", tokens.DestructiveForeground);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes a value as {"kind": name, "value": ...}; the kind name is the enum member name, which
    /// TryParseTypedValue requires back in exactly that spelling.
    /// </summary>
    private static void WriteTypedValue(Utf8JsonWriter writer, WebPropertyValue value)
    {
        writer.WriteStartObject();
        writer.WriteString("kind", value.Kind.ToString());
        writer.WritePropertyName("value");
        switch (value.Kind)
        {
            case WebControlValueKind.String:
            case WebControlValueKind.Colour:
            case WebControlValueKind.Date:
            case WebControlValueKind.Time:
            case WebControlValueKind.Enum:
                writer.WriteStringValue(value.StringValue);
                break;
            case WebControlValueKind.Boolean:
                writer.WriteBooleanValue(value.BooleanValue);
                break;
            case WebControlValueKind.Integer:
                writer.WriteNumberValue(value.IntegerValue);
                break;
            case WebControlValueKind.Double:
                writer.WriteNumberValue(value.DoubleValue);
                break;
            case WebControlValueKind.ControlReference:
                // An empty control reference is written as "" rather than as the all-zero GUID
                // text.
                writer.WriteStringValue(value.ControlReferenceValue == Guid.Empty
                    ? "" : value.ControlReferenceValue.ToString("D", CultureInfo.InvariantCulture));
                break;
            case WebControlValueKind.StringList:
                writer.WriteStartArray();
                foreach (var item in value.StringListValue)
                {
                    writer.WriteStringValue(item);
                }
                writer.WriteEndArray();
                break;
            case WebControlValueKind.IntegerList:
                writer.WriteStartArray();
                foreach (var item in value.IntegerListValue)
                {
                    writer.WriteNumberValue(item);
                }
                writer.WriteEndArray();
                break;
            case WebControlValueKind.BooleanList:
                writer.WriteStartArray();
                foreach (var item in value.BooleanListValue)
                {
                    writer.WriteBooleanValue(item);
                }
                writer.WriteEndArray();
                break;
            // A kind without a case here throws, so adding a WebControlValueKind member needs a
            // matching case.
            default:
                throw new InvalidOperationException($"Unknown Web value kind '{value.Kind}'.");
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Entry point for browser text. Returns true with a message, or false with an error and a null
    /// message; ordinary malformed JSON is reported as invalid_json instead of propagating.
    /// </summary>
    public static bool TryParseClientMessage(string json, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null;
        error = null;
        // Null, empty and whitespace-only input are rejected before the JSON parser runs.
        if (string.IsNullOrWhiteSpace(json))
        {
            error = new WebProtocolError("empty_message", "The browser message is empty.");
            return false;
        }

        try
        {
            // Trailing commas are refused and nesting beyond 12 levels fails parsing. The document
            // is disposed when this method returns, so parsers copy out plain values and must not
            // keep JsonElement references in the messages they build.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                MaxDepth = 12,
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = new WebProtocolError("invalid_message", "The browser message must be a JSON object.");
                return false;
            }
            // A missing or non-string "message" property fails with the helper's invalid_fields
            // error naming that field.
            if (!TryReadStringProperty(root, "message", out var messageName, out error)) return false;
            // Tags are matched by exact ordinal string; the three ListBox tags are written as
            // literals rather than constants.
            switch (messageName)
            {
                case MessageConnect:
                    return ParseConnect(root, out message, out error);
                case MessageReady:
                    return ParseReady(root, out message, out error);
                case MessageEvent:
                    return ParseEvent(root, out message, out error);
                case MessageNavigationBarPressed:
                    return ParseNavigationBarPressed(root,out message,out error);
                case MessageComboBoxChange:
                    return ParseComboBoxChange(root, out message, out error);
                case MessageComboBoxSuggestions:
                    return ParseComboBoxSuggestions(root, out message, out error);
                case MessageTagFieldEdit:
                    return ParseTagFieldEdit(root, out message, out error);
                case MessageTagFieldSuggestions:
                    return ParseTagFieldSuggestions(root, out message, out error);
                case "listBoxCommand":
                    return ParseListBoxCommand(root,out message,out error);
                case "listBoxEditChunk":
                    return ParseListBoxEditChunk(root,out message,out error);
                case "listBoxWindow":
                    return ParseListBoxWindow(root,out message,out error);
                case MessageTreeViewEvent:
                    return ParseTreeViewEvent(root,out message,out error);
                case MessageMarkdownViewerState:
                    return ParseMarkdownViewerState(root,out message,out error);
                case MessageMarkdownRenderAcknowledgement:
                    return ParseMarkdownRenderAcknowledgement(root,out message,out error);
                case MessageMarkdownViewerCommandResult:
                    return ParseMarkdownViewerCommandResult(root,out message,out error);
                case MessageCanvasReady:
                    return ParseCanvasReady(root, out message, out error);
                case MessageCanvasMetrics:
                    return ParseCanvasMetrics(root, out message, out error);
                case MessageCanvasFrameAcknowledgement:
                    return ParseCanvasFrameAcknowledgement(root, out message, out error);
                case MessageCanvasFrameResynchronise:
                    return ParseCanvasFrameResynchronise(root, out message, out error);
                case MessageImageLoadError:
                    return ParseImageLoadError(root, out message, out error);
                case MessagePdfReport:
                    return ParsePdfReport(root, out message, out error);
                case MessageUploadBegin:
                    return ParseUploadBegin(root, out message, out error);
                case MessageUploadComplete:
                    return ParseUploadComplete(root, out message, out error);
                case MessageUploadCancel:
                    return ParseUploadCancel(root, out message, out error);
                case MessageNotificationPermissionResult:
                    return ParseNotificationPermissionResult(
                        root,
                        out message,
                        out error);
                case MessageNotificationClicked:
                    return ParseNotificationClicked(root, out message, out error);
                case MessageNotificationFailed:
                    return ParseNotificationFailed(root, out message, out error);
                case MessageNotificationClosed:
                    return ParseNotificationClosed(root, out message, out error);
                case MessageInAppNotificationDismissed:
                    return ParseInAppNotificationDismissed(root, out message, out error);
                case MessageDialogResult:
                    return ParseDialogResult(root, out message, out error);
                case MessageBarcodeScanResult:
                    return ParseBarcodeScanResult(root, out message, out error);
                case MessageAudioReport:
                    return ParseAudioReport(root,out message,out error);
                case MessageDisconnected:
                    return ParseDisconnected(root, out message, out error);
                default:
                    return Fail("unknown_message_type", $"Unknown browser message type '{messageName}'.", out message, out error);
            }
        }
        catch (JsonException caught)
        {
            // The parser's own description of the problem is appended to the error text.
            error = new WebProtocolError("invalid_json", "The browser message is not valid JSON: " + caught.Message);
            return false;
        }
    }

    /// <summary>
    /// Decodes the opening connect message. The protocol version must be exactly 43; queryString
    /// must pass WebInitialQuery.TryParse, though only the raw string is kept; and the two
    /// credentials must both be present or both absent.
    /// </summary>
    private static bool ParseConnect(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null;
        error = null;
        if (!HasOnlyProperties(root, ["message", "protocolVersion", "sessionIdentifier", "reconnectTicket", "queryString"]))
        {
            return Fail("unknown_fields", "The connect message contains unknown fields.", out message, out error);
        }

        if (!TryReadIntProperty(root, "protocolVersion", out var protocolVersion, out error))
        {
            return false;
        }
        // A version other than 43 yields protocol_mismatch naming both values, rather than the
        // generic invalid_fields error.
        if (protocolVersion != 43)
        {
            return Fail("protocol_mismatch", $"The browser protocol version '{protocolVersion}' does not match the host version '{43}'.", out message, out error);
        }
        if(!TryReadStringProperty(root,"queryString",out var queryString,out error))return false;
        if(!WebInitialQuery.TryParse(queryString,out var queryPairs)){
            return Fail("invalid_query_string","The connect query string is malformed or outside its permitted bounds.",out message,out error);
        }
        // Each result is true, false or null; null means present but not a non-blank string of at
        // most 1024 characters.
        var hasSession = TryReadOptionalCredential(root, "sessionIdentifier", out var sessionIdentifier);
        var hasTicket = TryReadOptionalCredential(root, "reconnectTicket", out var reconnectTicket);
        // Rejects malformed credentials and lone credentials: a ticket without a session
        // identifier gives true versus false and fails here.
        if (hasSession is null || hasTicket is null || hasSession != hasTicket)
        {
            return Fail("invalid_session_credentials", "Reconnect admission requires both a session identifier and reconnect ticket, or neither.", out message, out error);
        }

        message = new WebConnectMessage(protocolVersion, sessionIdentifier, reconnectTicket, queryString);
        return true;
    }

    /// <summary>
    /// Decodes the ready message; the version must again be 43 and the browser's notification
    /// permission must be accepted by WebNotificationPermissionStates.IsValid.
    /// </summary>
    private static bool ParseReady(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null;
        error = null;
        if (!HasOnlyProperties(root, ["message", "protocolVersion", "notificationPermission"]))
        {
            return Fail("unknown_fields", "The ready message contains unknown fields.", out message, out error);
        }

        if (!TryReadIntProperty(root, "protocolVersion", out var protocolVersion, out error))
        {
            return false;
        }

        if (protocolVersion != 43)
        {
            return Fail("protocol_mismatch", $"The browser protocol version '{protocolVersion}' does not match the host version '{43}'.", out message, out error);
        }
        if (!TryReadStringProperty(root, "notificationPermission", out var notificationPermission, out error)
            || !WebNotificationPermissionStates.IsValid(notificationPermission))
        {
            return Fail("invalid_notification_permission", "The ready notification permission state is invalid.", out message, out error);
        }

        message = new WebReadyMessage(protocolVersion, notificationPermission);
        return true;
    }

    /// <summary>
    /// The disconnected message may carry nothing but its tag.
    /// </summary>
    private static bool ParseDisconnected(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        if (!HasOnlyProperties(root, ["message"]))
        {
            return Fail("unknown_fields", "The disconnected message contains unknown fields.", out message, out error);
        }

        message = new WebClientDisconnectedMessage();
        error = null;
        return true;
    }

    /// <summary>
    /// Decodes a PDF viewer report; all twelve whitelisted fields are required. A failed read
    /// returns false with that field's invalid_fields error, while range failures use
    /// invalid_pdf_report.
    /// </summary>
    private static bool ParsePdfReport(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, new[] {
                "message", "activationId", "controlId", "generation", "kind", "pageCount",
                "pageIndex", "effectiveZoom", "zoom", "zoomMode", "errorCode", "errorMessage" }))
            return Fail("unknown_fields", "The PDF report message contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadInt64Property(root, "generation", out var generation, out error) ||
            !TryReadStringProperty(root, "kind", out var kind, out error) ||
            !TryReadIntProperty(root, "pageCount", out var pageCount, out error) ||
            !TryReadIntProperty(root, "pageIndex", out var pageIndex, out error) ||
            !TryReadDoubleProperty(root, "effectiveZoom", out var effectiveZoom, out error) ||
            !TryReadDoubleProperty(root, "zoom", out var requestedZoom, out error) ||
            !TryReadStringProperty(root, "zoomMode", out var zoomModeName, out error) ||
            !TryReadStringProperty(root, "errorCode", out var errorCode, out error) ||
            !TryReadStringProperty(root, "errorMessage", out var errorMessage, out error))
            return false;
        // General bounds: page count 0..1000, page index -1..999, error strings at most 512
        // characters, a known report kind and a zoom mode name that
        // WebPdfViewerProtocol.TryZoomModeValue accepts.
        if (activation < 1 || generation < 1 ||
            !Telsaren.StdLib.Web.PDFViewer.WebPdfReportKinds.IsValid(kind) ||
            pageCount is < 0 or > 1000 || pageIndex is < -1 or > 999 ||
            errorMessage.Length > 512 || errorCode.Length > 512 ||
            !Telsaren.StdLib.Web.PDFViewer.WebPdfViewerProtocol.TryZoomModeValue(zoomModeName, out _))
            return Fail("invalid_pdf_report", "The PDF report is outside its permitted bounds.", out message, out error);
        // A "failed" report must carry an error code that WebPdfViewerProtocol.TryErrorValue
        // accepts, which also rules out an empty code.
        if (kind == "failed" && !Telsaren.StdLib.Web.PDFViewer.WebPdfViewerProtocol.TryErrorValue(errorCode, out _))
            return Fail("invalid_pdf_report", "A failed PDF report must carry a known error code.", out message, out error);
        // Every other kind must carry an empty error code.
        if (kind != "failed" && errorCode.Length > 0)
            return Fail("invalid_pdf_report", "Only a failed PDF report carries an error code.", out message, out error);
        // A "zoomApplied" report must also carry a requested zoom in 0.1..8.
        if (kind == "zoomApplied" &&
            (!Telsaren.StdLib.Web.PDFViewer.WebPdfViewerProtocol.TryZoomModeValue(zoomModeName, out _) ||
             requestedZoom is < 0.1 or > 8))
            return Fail("invalid_pdf_report", "The PDF zoom report is outside its permitted bounds.", out message, out error);
        message = new Telsaren.StdLib.Web.PDFViewer.WebPdfReportRequest(
            activation, controlId, generation, kind, pageCount, pageIndex, effectiveZoom,
            requestedZoom, zoomModeName, errorCode, errorMessage);
        return true;
    }

    /// <summary>
    /// Reads a required string and checks it against IsUploadIdentifier, reporting
    /// invalid_upload_id on a mismatch.
    /// </summary>
    private static bool TryReadUploadIdentifier(JsonElement root, string name, out string value, out WebProtocolError? error)
    {
        value = ""; if (!TryReadStringProperty(root, name, out var text, out error)) return false;
        if (!IsUploadIdentifier(text)) {
            error = new WebProtocolError("invalid_upload_id", $"The {name} must be 16-64 lowercase hexadecimal characters."); return false;
        }
        value = text; return true;
    }

    /// <summary>
    /// Decodes the start of one file upload; all twelve whitelisted fields are required.
    /// </summary>
    private static bool ParseUploadBegin(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, new[] { "message", "activationId", "controlId", "uploadId",
            "selectionId", "selectionFileCount", "selectionTotalBytes", "fileName", "contentType", "totalBytes", "sha256", "chunkSize" }))
            return Fail("unknown_fields", "The upload begin message contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadUploadIdentifier(root, "uploadId", out var uploadId, out error) ||
            !TryReadUploadIdentifier(root, "selectionId", out var selectionId, out error) ||
            !TryReadIntProperty(root, "selectionFileCount", out var selectionCount, out error) ||
            !TryReadInt64Property(root, "selectionTotalBytes", out var selectionBytes, out error) ||
            !TryReadStringProperty(root, "fileName", out var fileName, out error) ||
            !TryReadStringProperty(root, "contentType", out var contentType, out error) ||
            !TryReadInt64Property(root, "totalBytes", out var totalBytes, out error) ||
            !TryReadStringProperty(root, "sha256", out var sha256, out error) ||
            !TryReadIntProperty(root, "chunkSize", out var chunkSize, out error))
            return false;
        // The selection holds at least one file, byte counts are non-negative, the chunk size is
        // 4096..49 152, the file name has 1..128 characters, the content type at most 128, and the
        // hash is 64 lowercase hex characters.
        if (selectionCount < 1 || selectionBytes < 0 || totalBytes < 0 ||
            chunkSize is < 4096 or > 49152 || fileName.Length == 0 ||
            fileName.Length > 128 || contentType.Length > 128 || !IsLowerSha256(sha256))
            return Fail("invalid_upload_metadata", "The upload metadata is outside its permitted bounds.", out message, out error);
        message = new WebUploadBeginRequest(activation, controlId, uploadId, selectionId,
            selectionCount, selectionBytes, fileName, contentType, totalBytes, sha256, chunkSize);
        return true;
    }

    /// <summary>
    /// Marks an upload as fully sent; only identity is carried and checked.
    /// </summary>
    private static bool ParseUploadComplete(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, new[] { "message", "activationId", "controlId", "uploadId" }))
            return Fail("unknown_fields", "The upload complete message contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadUploadIdentifier(root, "uploadId", out var uploadId, out error))
            return false;
        message = new WebUploadCompleteRequest(activation, controlId, uploadId);
        return true;
    }

    /// <summary>
    /// Same shape and checks as ParseUploadComplete, producing a cancel request.
    /// </summary>
    private static bool ParseUploadCancel(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, new[] { "message", "activationId", "controlId", "uploadId" }))
            return Fail("unknown_fields", "The upload cancel message contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadUploadIdentifier(root, "uploadId", out var uploadId, out error))
            return false;
        message = new WebUploadCancelRequest(activation, controlId, uploadId);
        return true;
    }

    /// <summary>
    /// Decodes a control event: identity, an event name of at most 128 non-blank characters, a
    /// client sequence of at least 1, and a payload object of typed values.
    /// </summary>
    private static bool ParseEvent(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null;
        error = null;
        if (!HasOnlyProperties(root, ["message", "activationId", "controlId", "eventName", "clientSequence", "payload"]))
        {
            return Fail("unknown_fields", "The event message contains unknown fields.", out message, out error);
        }

        if (!TryReadInt64Property(root, "activationId", out var activationId, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadStringProperty(root, "eventName", out var eventName, out error) ||
            !TryReadInt64Property(root, "clientSequence", out var clientSequence, out error))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(eventName) || eventName.Length > 128)
        {
            return Fail("invalid_event_name", "The event name is missing or too long.", out message, out error);
        }

        if (clientSequence < 1)
        {
            return Fail("invalid_client_sequence", "The client sequence must be a positive integer.", out message, out error);
        }

        // The payload must be present and a JSON object; an empty object is allowed and yields no
        // values.
        if (!root.TryGetProperty("payload", out var payloadElement) || payloadElement.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_payload", "The event payload must be an object.", out message, out error);
        }

        var payload = new List<WebBrowserEventValue>();
        foreach (var property in payloadElement.EnumerateObject())
        {
            // The count check runs before each value is added, so the 17th entry fails and at most
            // 16 values are kept.
            if (payload.Count >= 16 || string.IsNullOrWhiteSpace(property.Name) || property.Name.Length > 128)
            {
                return Fail("invalid_payload", "The event payload has too many values or an invalid name.", out message, out error);
            }

            // A bad value returns the error produced by TryParseTypedValue, which names the
            // offending entry.
            if (!TryParseTypedValue(property.Name, property.Value, out var value, out error))
            {
                return false;
            }
            payload.Add(value);
        }

        message = new WebEventRequest(new WebBrowserEvent(
            activationId, controlId, eventName, clientSequence, payload));
        return true;
    }

    /// <summary>
    /// Canvas ready and Canvas metrics share ParseCanvasMetricsCore; the flag only chooses which
    /// request type is built.
    /// </summary>
    private static bool ParseCanvasReady(JsonElement root, out WebClientMessage? message, out WebProtocolError? error) =>
        ParseCanvasMetricsCore(root, true, out message, out error);

    /// <summary>
    /// Decodes the browser's acknowledgement of a Canvas frame, with the hash of the frame it holds
    /// and its delivery window.
    /// </summary>
    private static bool ParseCanvasFrameAcknowledgement(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null;
        error = null;
        if (!HasOnlyProperties(root, ["message", "activationId", "controlId", "clientGeneration", "metricsRevision", "frameRevision", "sha256", "presented", "deliveryWindow"]))
            return Fail("unknown_fields", "The Canvas frame acknowledgement contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadInt64Property(root, "clientGeneration", out var generation, out error) ||
            !TryReadInt64Property(root, "metricsRevision", out var metricsRevision, out error) ||
            !TryReadInt64Property(root, "frameRevision", out var frameRevision, out error) ||
            !TryReadStringProperty(root, "sha256", out var sha256, out error) ||
            !TryReadBooleanProperty(root, "presented", out var presented, out error) ||
            !TryReadInt64Property(root, "deliveryWindow", out var deliveryWindow, out error))
            return false;
        // Generation and revisions must be at least 1 and the window 2..16; the window is read as
        // 64-bit and narrowed to int only after that check.
        if (generation < 1 || metricsRevision < 1 || frameRevision < 1 ||
            deliveryWindow is < 2 or > 16 || !IsLowerSha256(sha256))
            return Fail("invalid_canvas_frame_acknowledgement", "The Canvas frame acknowledgement is invalid.", out message, out error);
        message = new WebCanvasFrameAcknowledgementRequest(activation, controlId, generation, metricsRevision, frameRevision, sha256, presented, (int)deliveryWindow);
        return true;
    }

    /// <summary>
    /// Decodes a browser request to resend Canvas frames for a client generation of at least 1.
    /// </summary>
    private static bool ParseCanvasFrameResynchronise(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null;
        error = null;
        if (!HasOnlyProperties(root, ["message", "activationId", "controlId", "clientGeneration"]))
            return Fail("unknown_fields", "The Canvas resynchronisation request contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadInt64Property(root, "clientGeneration", out var generation, out error))
            return false;
        if (generation < 1)
            return Fail("invalid_canvas_resynchronisation", "The Canvas resynchronisation generation is invalid.", out message, out error);
        message = new WebCanvasFrameResynchroniseRequest(activation, controlId, generation);
        return true;
    }

    /// <summary>
    /// Pairs each allowed MIME type with its file extensions, ignoring case: PNG with .png, JPEG
    /// with .jpg or .jpeg, and the Word document type with .docx. Any other MIME type is refused.
    /// </summary>
    internal static bool IsDownloadFormatSupported(string fileName, string mimeType)=>mimeType switch{
        "image/png"=>Path.GetExtension(fileName).Equals(".png",StringComparison.OrdinalIgnoreCase),
        "image/jpeg"=>Path.GetExtension(fileName).Equals(".jpg",StringComparison.OrdinalIgnoreCase)||Path.GetExtension(fileName).Equals(".jpeg",StringComparison.OrdinalIgnoreCase),
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document"=>Path.GetExtension(fileName).Equals(".docx",StringComparison.OrdinalIgnoreCase),
        _=>false};

    /// <summary>
    /// Exactly 64 characters from 0-9 and a-f; null or uppercase hex fails.
    /// </summary>
    private static bool IsLowerSha256(string? value) =>
        value is not null && value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Decodes a report that an image failed to load; the logical name must be accepted by
    /// WebDeploymentInputSerializer.IsValidLogicalImageName.
    /// </summary>
    private static bool ParseImageLoadError(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, ["message", "activationId", "controlId", "logicalName"]))
            return Fail("unknown_fields", "The image-load error contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadStringProperty(root, "logicalName", out var logicalName, out error)) return false;
        if (!WebDeploymentInputSerializer.IsValidLogicalImageName(logicalName))
            return Fail("invalid_image_name", "The image logical name is invalid.", out message, out error);
        message = new WebImageLoadErrorRequest(activation, controlId, logicalName);
        return true;
    }

    private static bool ParseCanvasMetrics(JsonElement root, out WebClientMessage? message, out WebProtocolError? error) =>
        ParseCanvasMetricsCore(root, false, out message, out error);

    /// <summary>
    /// Decodes Canvas size and scale. Both width and height must be in (0, 8192], scale in 0.25..8,
    /// and the scaled sizes at most 8192: 4096 × 2 passes while 4096 × 2.5 = 10 240 fails.
    /// </summary>
    private static bool ParseCanvasMetricsCore(JsonElement root, bool ready, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, ["message", "activationId", "controlId", "clientGeneration", "metricsRevision", "width", "height", "scaleFactor"]))
            return Fail("unknown_fields", "The Canvas metrics message contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activation, out error) ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadInt64Property(root, "clientGeneration", out var generation, out error) ||
            !TryReadInt64Property(root, "metricsRevision", out var metricsRevision, out error) ||
            !TryReadDoubleProperty(root, "width", out var width, out error) ||
            !TryReadDoubleProperty(root, "height", out var height, out error) ||
            !TryReadDoubleProperty(root, "scaleFactor", out var scale, out error))
            return false;
        if (generation < 1 || metricsRevision < 1 || width <= 0 || height <= 0 || width > 8192 || height > 8192 ||
            scale < 0.25 || scale > 8 || width * scale > 8192 || height * scale > 8192)
            return Fail("invalid_canvas_metrics", "The Canvas generation or metrics are outside their bounds.", out message, out error);
        // The ready flag picks WebCanvasReadyRequest or WebCanvasMetricsRequest from the same
        // checked values.
        message = ready
            ? new WebCanvasReadyRequest(activation, controlId, generation, width, height, scale, metricsRevision)
            : new WebCanvasMetricsRequest(activation, controlId, generation, width, height, scale, metricsRevision);
        return true;
    }

    /// <summary>
    /// Decodes one event value from {"kind": name, "value": ...}. Kind names must match a member
    /// name exactly, so "string" or "0" fail; each kind then demands its own JSON shape.
    /// </summary>
    private static bool TryParseTypedValue(string name, JsonElement element, out WebBrowserEventValue? value, out WebProtocolError? error)
    {
        value = null;
        error = null;
        // Parsing the name and comparing it with the member's ToString rejects other casings and
        // numeric text that Enum.TryParse would otherwise accept.
        if (element.ValueKind != JsonValueKind.Object ||
            !HasOnlyProperties(element, ["kind", "value"]) ||
            !TryReadStringProperty(element, "kind", out var kindName, out error) ||
            !element.TryGetProperty("value", out var typedValue) ||
            !Enum.TryParse<WebControlValueKind>(kindName, false, out var kind) ||
            !string.Equals(kindName, kind.ToString(), StringComparison.Ordinal))
        {
            error = new WebProtocolError("invalid_typed_value", $"Event value '{name}' has an invalid typed-value shape.");
            return false;
        }

        try
        {
            // A kind whose JSON shape does not match falls to `_ => null`, as do BooleanList and
            // any kind without a case here. Strings may be 65 536 characters and Enum values 128;
            // Integer must fit in a long; Double must be finite; ControlReference must parse as a
            // non-empty GUID.
            value = kind switch
            {
                WebControlValueKind.String => ParseString(name, kind, typedValue, 65536),
                WebControlValueKind.Boolean when typedValue.ValueKind is JsonValueKind.True or JsonValueKind.False =>
                    new WebBrowserEventValue(name, kind, "", typedValue.GetBoolean(), 0, 0, Guid.Empty, null, null),
                WebControlValueKind.Integer when typedValue.ValueKind == JsonValueKind.Number &&
                    typedValue.TryGetInt64(out var integer) =>
                    new WebBrowserEventValue(name, kind, "", false, integer, 0, Guid.Empty, null, null),
                WebControlValueKind.Double when typedValue.ValueKind == JsonValueKind.Number &&
                    typedValue.TryGetDouble(out var floating) && double.IsFinite(floating) =>
                    new WebBrowserEventValue(name, kind, "", false, 0, floating, Guid.Empty, null, null),
                WebControlValueKind.Colour => ParseCanonicalString(name, kind, typedValue, WebPropertyValue.Colour),
                WebControlValueKind.Date => ParseCanonicalString(name, kind, typedValue, WebPropertyValue.Date),
                WebControlValueKind.Time => ParseCanonicalString(name, kind, typedValue, WebPropertyValue.Time),
                WebControlValueKind.Enum => ParseString(name, kind, typedValue, 128),
                WebControlValueKind.ControlReference when typedValue.ValueKind == JsonValueKind.String &&
                    Guid.TryParse(typedValue.GetString(), out var reference) && reference != Guid.Empty =>
                    new WebBrowserEventValue(name, kind, "", false, 0, 0, reference, null, null),
                WebControlValueKind.StringList => ParseStringList(name, typedValue),
                WebControlValueKind.IntegerList => ParseIntegerList(name, typedValue),
                _ => null,
            };
        }
        catch (ArgumentException)
        {
            value = null;
        }

        // Null here covers a shape mismatch, a rejected kind and a caught ArgumentException, all
        // reported as invalid_typed_value naming the entry and its kind.
        if (value is null)
        {
            error = new WebProtocolError("invalid_typed_value", $"Event value '{name}' does not match kind '{kindName}'.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts only a JSON string no longer than maximumLength and builds a value with the text;
    /// any other JSON kind returns null.
    /// </summary>
    private static WebBrowserEventValue? ParseString(string name, WebControlValueKind kind, JsonElement value, int maximumLength)
    {
        if (value.ValueKind != JsonValueKind.String) return null;
        var text = value.GetString() ?? "";
        return text.Length <= maximumLength
            ? new WebBrowserEventValue(name, kind, text, false, 0, 0, Guid.Empty, null, null)
            : null;
    }

    /// <summary>
    /// After the length check, the text is passed to a WebPropertyValue factory whose result is
    /// discarded; the call serves only as a check, and an ArgumentException it raises is caught in
    /// TryParseTypedValue and turns into a rejection.
    /// </summary>
    private static WebBrowserEventValue? ParseCanonicalString(
        string name, WebControlValueKind kind, JsonElement value,
        Func<string, WebPropertyValue> validate)
    {
        var parsed = ParseString(name, kind, value, 65536);
        if (parsed is not null) validate(parsed.StringValue);
        return parsed;
    }

    /// <summary>
    /// Accepts an array whose items are all strings; a single non-string item rejects the whole
    /// list.
    /// </summary>
    private static WebBrowserEventValue? ParseStringList(string name, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return null;
        var values = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) return null;
            values.Add(item.GetString() ?? "");
        }

        // The result is discarded; the call is made only for the check WebPropertyValue.StringList
        // applies to the list, and an ArgumentException from it is turned into a rejection by the
        // caller.
        WebPropertyValue.StringList(values);
        return new WebBrowserEventValue(
            name, WebControlValueKind.StringList, "", false, 0, 0, Guid.Empty, values, null);
    }

    /// <summary>
    /// Accepts an array whose items are all JSON integers that fit in a long; then it runs the same
    /// discarded factory check through WebPropertyValue.IntegerList.
    /// </summary>
    private static WebBrowserEventValue? ParseIntegerList(string name, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return null;
        var values = new List<long>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt64(out var integer)) return null;
            values.Add(integer);
        }

        WebPropertyValue.IntegerList(values);
        return new WebBrowserEventValue(
            name, WebControlValueKind.IntegerList, "", false, 0, 0, Guid.Empty, null, values);
    }

    /// <summary>
    /// Refuses any property not in allowed and any name that appears twice; it does not require the
    /// allowed names to be present, so an empty object passes.
    /// </summary>
    private static bool HasOnlyProperties(JsonElement element, IReadOnlyCollection<string> allowed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // seen.Add returns false on the second occurrence, so
        // {"message":"ready","message":"ready"} fails even though both names are allowed.
        return element.EnumerateObject().All(property =>
            allowed.Contains(property.Name, StringComparer.Ordinal) && seen.Add(property.Name));
    }

    /// <summary>
    /// Three-way result: false when the property is absent, null when it is present but not a
    /// non-blank string of at most 1024 characters, and true with the value otherwise.
    /// </summary>
    private static bool? TryReadOptionalCredential(
        JsonElement root, string name, out string? value)
    {
        value = null;
        if (!root.TryGetProperty(name, out var element)) return false;
        if (element.ValueKind != JsonValueKind.String) return null;
        value = element.GetString();
        if (string.IsNullOrWhiteSpace(value) || value.Length > WebProtocolSerializer.MaximumCameraIdLength)
        {
            value = null;
            return null;
        }
        return true;
    }

    /// <summary>
    /// Accepts only a JSON number that fits in a 32-bit int; strings, fractions and larger values
    /// fail with invalid_fields naming the field.
    /// </summary>
    private static bool TryReadIntProperty(JsonElement root, string name, out int value, out WebProtocolError? error)
    {
        value = 0;
        error = null;
        if (!root.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out value))
        {
            error = new WebProtocolError("invalid_fields", $"The '{name}' field is missing or invalid.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts a 64-bit integer either as a JSON number or as a string of 1..19 ASCII digits.
    /// </summary>
    private static bool TryReadInt64Property(JsonElement root, string name, out long value, out WebProtocolError? error)
    {
        value = 0;
        error = null;
        if(!root.TryGetProperty(name,out var element))
        {
            error=new WebProtocolError("invalid_fields",$"The '{name}' field is missing or invalid.");
            return false;
        }
        if(element.ValueKind==JsonValueKind.Number&&element.TryGetInt64(out value))return true;
        // The string form has no sign and no other characters, so it can only be non-negative;
        // "9999999999999999999" has 19 digits but overflows long and fails.
        if(element.ValueKind==JsonValueKind.String&&element.GetString() is {Length:>0 and <=19}digits&&digits.All(static character=>character is>='0'and<='9')&&long.TryParse(digits,System.Globalization.NumberStyles.None,CultureInfo.InvariantCulture,out value))return true;
        error=new WebProtocolError("invalid_fields",$"The '{name}' field is missing or invalid.");
        return false;
    }

    /// <summary>
    /// A missing property or any non-string kind, JSON null included, fails; a present string is
    /// returned as is, even when empty.
    /// </summary>
    private static bool TryReadStringProperty(JsonElement root, string name, out string value, out WebProtocolError? error)
    {
        value = "";
        error = null;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            error = new WebProtocolError("invalid_fields", $"The '{name}' field is missing or invalid.");
            return false;
        }

        value = element.GetString() ?? "";
        return true;
    }

    /// <summary>
    /// Only JSON true or false is accepted; strings such as "true" and numbers such as 1 fail.
    /// </summary>
    private static bool TryReadBooleanProperty(
        JsonElement root,
        string name,
        out bool value,
        out WebProtocolError? error)
    {
        value = false;
        error = null;
        if (!root.TryGetProperty(name, out var element)
            || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            error = new WebProtocolError(
                "invalid_fields",
                $"The '{name}' field is missing or invalid.");
            return false;
        }

        value = element.GetBoolean();
        return true;
    }

    /// <summary>
    /// Accepts only a finite JSON number.
    /// </summary>
    private static bool TryReadDoubleProperty(JsonElement root, string name, out double value, out WebProtocolError? error)
    {
        value = 0;
        error = null;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out value) || !double.IsFinite(value))
        {
            error = new WebProtocolError("invalid_fields", $"The '{name}' field is missing or invalid.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts any GUID text Guid.TryParse understands but rejects the all-zero GUID; callers that
    /// need one spelling compare the text again, as ParseNavigationBarPressed does.
    /// </summary>
    private static bool TryReadGuidProperty(JsonElement root, string name, out Guid value, out WebProtocolError? error)
    {
        value = Guid.Empty;
        error = null;
        if (!root.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.String ||
            !Guid.TryParse(element.GetString(), out value) ||
            value == Guid.Empty)
        {
            error = new WebProtocolError("invalid_fields", $"The '{name}' field is missing or invalid.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clears message, sets a new error and returns false, so a parser can end with `return
    /// Fail(...)`; it replaces any error a TryRead helper set earlier.
    /// </summary>
    private static bool Fail(string code, string errorMessage, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null;
        error = new WebProtocolError(code, errorMessage);
        return false;
    }

    /// <summary>
    /// Validates the NavigationBar snapshot through WebNavigationBarValidation.Validate before
    /// writing it, then serializes it with that class's JSON options.
    /// </summary>
    public static string SerializeNavigationBarSnapshot(long activationId,Guid controlId,WebNavigationBarSnapshot snapshot){WebNavigationBarValidation.Validate(snapshot,true,false);return Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message",MessageNavigationBarSnapshot);writer.WriteNumber("activationId",activationId);writer.WriteString("controlId",controlId.ToString("D"));writer.WritePropertyName("snapshot");JsonSerializer.Serialize(writer,snapshot,WebNavigationBarValidation.JsonOptions);writer.WriteEndObject();});}

    /// <summary>
    /// Turns a NavigationBar press into an ordinary "Pressed" event that carries the item id and
    /// revision. The error starts as a generic value kept when the whitelist fails; a failing read
    /// replaces it with that helper's error; if every read succeeds but a range or id-spelling test
    /// fails, error is null and ??= installs the canonical-id message. Numbers must be 1..2^53−1
    /// and both ids must be sent in lowercase hyphenated "D" form.
    /// </summary>
    private static bool ParseNavigationBarPressed(JsonElement root,out WebClientMessage? message,out WebProtocolError? error)
    {message=null;error=new WebProtocolError("invalid_navigation","Invalid NavigationBar activation intent.");if(!HasOnlyProperties(root,["message","activationId","controlId","itemId","revision","clientSequence"])||!TryReadInt64Property(root,"activationId",out var activationId,out error)||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadGuidProperty(root,"itemId",out var itemId,out error)||!TryReadInt64Property(root,"clientSequence",out var clientSequence,out error)||!TryReadInt64Property(root,"revision",out var revision,out error)||activationId<1||revision<1||clientSequence<1||activationId>9_007_199_254_740_991||revision>9_007_199_254_740_991||clientSequence>9_007_199_254_740_991||controlId==Guid.Empty||itemId==Guid.Empty||(root.GetProperty("controlId").GetString()!=controlId.ToString("D")||root.GetProperty("itemId").GetString()!=itemId.ToString("D"))){error??=new WebProtocolError("invalid_navigation","NavigationBar activation requires canonical IDs and positive JSON-safe numbers.");return false;}message=new WebEventRequest(new WebBrowserEvent(activationId,controlId,"Pressed",clientSequence,Array.Empty<WebBrowserEventValue>(),itemId,revision));error=null;return true;}

    /// <summary>
    /// Decodes a ComboBox edit or selection. operation is "input" or "select"; the revisions are
    /// canonical decimal strings of 1 or more, selectedIndex one of -1 or more, and text at most 65
    /// 536 characters.
    /// </summary>
    private static bool ParseComboBoxChange(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, new[] { "message", "activationId", "controlId", "clientSequence",
            "inputRevision", "itemGeneration", "operation", "text", "selectedIndex" }))
            return Fail("unknown_fields", "The ComboBox change contains unknown fields.", out message, out error);
        // Any failure, whether a read or a range test, ends in the single invalid_combobox_change
        // error.
        if (!TryReadInt64Property(root, "activationId", out var activationId, out error) || activationId < 1 ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadInt64Property(root, "clientSequence", out var clientSequence, out error) || clientSequence < 1 ||
            !TryExactInteger(root, "inputRevision", 1, out var inputRevision) ||
            !TryExactInteger(root, "itemGeneration", 1, out var itemGeneration) ||
            !TryReadStringProperty(root, "operation", out var operation, out error) || operation is not ("input" or "select") ||
            !TryReadStringProperty(root, "text", out var text, out error) || text.Length > 65_536 ||
            !TryExactInteger(root, "selectedIndex", -1, out var selectedIndex))
            return Fail("invalid_combobox_change", "The ComboBox change is invalid.", out message, out error);
        message = new WebComboBoxChangeRequest(activationId, controlId, clientSequence,
            inputRevision, itemGeneration, operation, text, selectedIndex);
        return true;
    }

    /// <summary>
    /// Decodes a request for ComboBox suggestions, carrying the current text, whether the caret is
    /// at its end and whether the field has focus.
    /// </summary>
    private static bool ParseComboBoxSuggestions(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if (!HasOnlyProperties(root, new[] { "message", "activationId", "controlId", "requestId",
            "inputRevision", "itemGeneration", "text", "caretAtEnd", "hasFocus" }))
            return Fail("unknown_fields", "The ComboBox suggestion request contains unknown fields.", out message, out error);
        if (!TryReadInt64Property(root, "activationId", out var activationId, out error) || activationId < 1 ||
            !TryReadGuidProperty(root, "controlId", out var controlId, out error) ||
            !TryReadGuidProperty(root, "requestId", out var requestId, out error) || requestId == Guid.Empty ||
            !TryExactInteger(root, "inputRevision", 1, out var inputRevision) ||
            !TryExactInteger(root, "itemGeneration", 1, out var itemGeneration) ||
            !TryReadStringProperty(root, "text", out var text, out error) || text.Length > 65_536 ||
            !TryReadBooleanProperty(root, "caretAtEnd", out var caretAtEnd, out error) ||
            !TryReadBooleanProperty(root, "hasFocus", out var hasFocus, out error))
            return Fail("invalid_combobox_suggestions", "The ComboBox suggestion request is invalid.", out message, out error);
        message = new WebComboBoxSuggestionRequest(activationId, controlId, requestId,
            inputRevision, itemGeneration, text, caretAtEnd, hasFocus);
        return true;
    }

    /// <summary>
    /// Decodes a TagField edit; the operation must be one of TagFieldEditOperations.
    /// </summary>
    private static bool ParseTagFieldEdit(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if(!HasOnlyProperties(root,new[]{"message","activationId","controlId","clientSequence","operation","text","index"}))return Fail("unknown_fields","The TagField edit contains unknown fields.",out message,out error);
        // index is a canonical decimal string within -1..1000, and text is at most 65 536
        // characters.
        if(!TryReadInt64Property(root,"activationId",out var activationId,out error)||activationId<1||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadInt64Property(root,"clientSequence",out var clientSequence,out error)||clientSequence<1||!TryReadStringProperty(root,"operation",out var operation,out error)||!TagFieldEditOperations.Contains(operation,StringComparer.Ordinal)||!TryReadStringProperty(root,"text",out var text,out error)||text.Length>65_536||!TryExactInteger(root,"index",-1,out var index)||index>1_000)return Fail("invalid_tagfield_edit","The TagField edit is invalid.",out message,out error);
        message=new WebTagFieldEditRequest(activationId,controlId,clientSequence,operation,text,index);return true;
    }

    /// <summary>
    /// Decodes a request for TagField suggestions; inputRevision is a canonical decimal string of 1
    /// or more.
    /// </summary>
    private static bool ParseTagFieldSuggestions(JsonElement root, out WebClientMessage? message, out WebProtocolError? error)
    {
        message = null; error = null;
        if(!HasOnlyProperties(root,new[]{"message","activationId","controlId","requestId","inputRevision","text"}))return Fail("unknown_fields","The TagField suggestion request contains unknown fields.",out message,out error);
        if(!TryReadInt64Property(root,"activationId",out var activationId,out error)||activationId<1||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadGuidProperty(root,"requestId",out var requestId,out error)||requestId==Guid.Empty||!TryExactInteger(root,"inputRevision",1,out var inputRevision)||!TryReadStringProperty(root,"text",out var text,out error)||text.Length>65_536)return Fail("invalid_tagfield_suggestions","The TagField suggestion request is invalid.",out message,out error);
        message=new WebTagFieldSuggestionRequest(activationId,controlId,requestId,inputRevision,text);return true;
    }

    /// <summary>
    /// Writes at most 64 TagField suggestions, each at most 1024 characters; inputRevision goes out
    /// as a decimal string.
    /// </summary>
    public static string SerializeTagFieldSuggestionWindow(WebTagFieldSuggestionWindow window)
    {
        if(window.ActivationId<1||window.ControlId==Guid.Empty||window.RequestId==Guid.Empty||window.InputRevision<1||window.Suggestions.Count>64||window.Suggestions.Any(suggestion=>suggestion.Length>MaximumCameraIdLength))throw new ArgumentException("The TagField suggestion window is invalid.",nameof(window));
        return Serialize(writer=>{writer.WriteStartObject();writer.WriteString("message",MessageTagFieldSuggestionWindow);writer.WriteNumber("activationId",window.ActivationId);writer.WriteString("controlId",window.ControlId.ToString("D",CultureInfo.InvariantCulture));writer.WriteString("requestId",window.RequestId.ToString("D",CultureInfo.InvariantCulture));writer.WriteString("inputRevision",TagFieldDecimal(window.InputRevision));writer.WriteStartArray("suggestions");foreach(var suggestion in window.Suggestions)writer.WriteStringValue(suggestion);writer.WriteEndArray();writer.WriteEndObject();});
    }
    /// <summary>
    /// Same invariant decimal text as the other decimal helpers.
    /// </summary>
    private static string TagFieldDecimal(long value)=>value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Decodes a TreeView event. Field shapes are checked first; then rules per operation decide
    /// which of nodeId, targetId and position must be set.
    /// </summary>
    private static bool ParseTreeViewEvent(JsonElement root,out WebClientMessage? message,out WebProtocolError? error)
    {message=null;error=null;if(!HasOnlyProperties(root,new[]{"message","activationId","controlId","requestId","revision","operation","nodeId","targetId","position","text","additive","anchorId"}))return Fail("unknown_fields","The TreeView event contains unknown fields.",out message,out error);
        // nodeId, targetId and anchorId are canonical decimal strings of -1 or more, with -1
        // meaning no node; the operation and position must be accepted by WebTreeViewOperations,
        // and text is capped at 65 536 UTF-8 bytes.
        if(!TryReadInt64Property(root,"activationId",out var activationId,out error)||activationId<=0||!TryReadGuidProperty(root,"controlId",out var controlId,out error)||!TryReadGuidProperty(root,"requestId",out var requestId,out error)||requestId==Guid.Empty||!TryExactInteger(root,"revision",1,out var revision)||!TryReadStringProperty(root,"operation",out var operation,out error)||!WebTreeViewOperations.IsValid(operation)||!TryExactInteger(root,"nodeId",-1,out var nodeId)||!TryExactInteger(root,"targetId",-1,out var targetId)||!TryReadStringProperty(root,"position",out var position,out error)||!WebTreeViewOperations.IsValidPosition(position)||!TryReadStringProperty(root,"text",out var text,out error)||Encoding.UTF8.GetByteCount(text)>65_536||!TryReadBooleanProperty(root,"additive",out var additive,out error)||!TryExactInteger(root,"anchorId",-1,out var anchorId))return Fail("invalid_treeview_event","The TreeView event is invalid.",out message,out error);
        // Single-node operations need a node, no target and an empty position: select of node 5
        // with target -1 and position "" passes, but the same with target 7 fails.
        if((operation is "select" or "toggle" or "expand" or "collapse" or "doublePress" or "edit")&&(nodeId<0||targetId>=0||position.Length>0))return Fail("invalid_treeview_event","The TreeView event addresses are invalid.",out message,out error);
        // A reorder needs a node, a target and a non-empty position.
        if(operation=="reorder"&&(nodeId<0||targetId<0||position.Length==0))return Fail("invalid_treeview_event","The TreeView reorder addresses are invalid.",out message,out error);
        // selectAll and clearSelection address no node at all; any node, target or position
        // rejects them. Operations not named in these three rules pass with whatever addresses
        // were sent.
        if((operation is "selectAll" or "clearSelection")&&(nodeId>=0||targetId>=0||position.Length>0))return Fail("invalid_treeview_event","The TreeView event addresses are invalid.",out message,out error);
        // anchorId and additive are passed through without further rules at this stage.
        message=new WebTreeViewEventRequest(activationId,controlId,requestId,revision,operation,nodeId,targetId,position,text,additive,anchorId);return true;}
}
