/*
 * Gives JavaScript a callable surface for hosting canvas pages. Each page is an isolate kept in a
 * static table under an integer handle. JavaScript calls CreatePage first to get a handle, then
 * passes it to every other export. Each export looks up the isolate, turns string GUIDs into Guid
 * values and forwards the call. DestroyPage removes and disposes the page, and later calls with
 * that handle throw.
 */
using System.Runtime.InteropServices.JavaScript;

Console.WriteLine("Telsaren Web Canvas worker runtime loaded.");

public static partial class WebCanvasWorkerExports
{
    /// <summary>
    /// All exports share this table; an entry lives from CreatePage until DestroyPage.
    /// </summary>
    private static readonly Dictionary<int, Telsaren.WebCanvas.Client.WebCanvasClientIsolate> Pages = new();
    private static int _nextId;

    [JSExport]
    public static int CreatePage(byte[] sourceBytes, string sourceId, bool enableTextInputControls, string imageAssetHandles)
    {
        if (!Guid.TryParse(sourceId, out var parsedSourceId) || parsedSourceId == Guid.Empty) throw new InvalidOperationException("The Canvas page source ID is invalid.");
        // The counter is pre-incremented, so the first id is 1 and 0 is never issued; checked
        // makes overflow throw instead of wrapping to reused or negative ids.
        var id = checked(++_nextId);
        // If Create or ParseAssetHandles throws, the counter has already advanced, so that id is
        // skipped rather than reused.
        Pages.Add(id, Telsaren.WebCanvas.Client.WebCanvasClientIsolate.Create(sourceBytes, parsedSourceId, enableTextInputControls, ParseAssetHandles(imageAssetHandles)));
        return id;
    }

    [JSExport]
    public static void SetListBoxSnapshot(int pageId, string controlId, string snapshotJson)
        => Get(pageId).SetListBoxSnapshot(ParseControlId(controlId), snapshotJson);

    [JSExport]
    public static bool InvokeListBoxKey(int pageId, string controlId, string eventName, string key)
        => Get(pageId).InvokeListBoxKey(ParseControlId(controlId), eventName, key);

    [JSExport]
    public static void InvokeListBoxInput(int pageId, string controlId, string eventName, double x, double y, int detail, double wheelDelta, double devicePixelRatio)
        => Get(pageId).InvokeListBoxInput(ParseControlId(controlId), eventName, x, y, detail, wheelDelta, devicePixelRatio);

    [JSExport]
    public static string PaintListBox(int pageId, string controlId)
        => Get(pageId).PaintListBoxJson(ParseControlId(controlId));

    [JSExport]
    public static byte[] Paint(int pageId, string viewportId) => Get(pageId).Paint(ParseControlId(viewportId));

    [JSExport]
    public static void SetMetrics(int pageId, string viewportId, double width, double height, double pixelRatio)
        => Get(pageId).SetMetrics(ParseControlId(viewportId), (float)width, (float)height, (float)pixelRatio);

    [JSExport]
    public static void InvokeSimpleEvent(int pageId, string viewportId, string eventName)
        => Get(pageId).InvokeEvent(ParseControlId(viewportId), eventName, null);

    [JSExport]
    public static void InvokePointerEvent(int pageId, string viewportId, string eventName, double x, double y)
        => Get(pageId).InvokeEvent(ParseControlId(viewportId), eventName, [x, y]);

    [JSExport]
    public static string GetMetrics(int pageId) => Get(pageId).GetMetricsJson();

    [JSExport]
    public static string GetStatus(int pageId, string statusCode)
        => Get(pageId).GetStatusJson(ParseControlId(statusCode));

    [JSExport]
    public static string GetDiagnostic(int pageId) => Get(pageId).GetDiagnosticJson();

    [JSExport]
    public static string DrainOutput(int pageId) => Get(pageId).DrainOutputJson();

    [JSExport]
    public static void DestroyPage(int pageId)
    {
        // Unknown or already destroyed ids are ignored, so calling this twice does nothing the
        // second time.
        if (Pages.Remove(pageId, out var page)) page.Dispose();
    }

    /// <summary>
    /// Serves control, viewport and status ids alike; unparsable text and the all-zero GUID both
    /// throw.
    /// </summary>
    private static Guid ParseControlId(string controlId)
        => Guid.TryParse(controlId, out var parsed) && parsed != Guid.Empty
            ? parsed
            : throw new InvalidOperationException("The Canvas control ID is invalid.");

    private static IReadOnlyDictionary<string, int> ParseAssetHandles(string manifest)
    {
        var handles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The manifest has one "name<TAB>handle" line per asset; a null manifest yields an empty
        // map and blank lines are skipped.
        foreach (var line in (manifest ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the last tab lets names contain tabs, so "a\tb.png\t7" maps "a\tb.png"
            // to 7.
            var separator = line.LastIndexOf('\t');
            // An empty name, non-numeric text, or a handle outside 1 to 65535 throws. A repeated
            // name also throws, compared without case, so "Logo.png" clashes with "logo.png".
            if (separator <= 0 || !int.TryParse(line[(separator + 1)..], out var handle) || handle <= 0 || handle > 0xFFFF
                || !handles.TryAdd(line[..separator], handle))
                throw new InvalidOperationException("The Canvas image-asset handle catalogue is invalid.");
        }

        return handles;
    }

    private static Telsaren.WebCanvas.Client.WebCanvasClientIsolate Get(int pageId)
        => Pages.TryGetValue(pageId, out var page) ? page : throw new InvalidOperationException("The Canvas page is not active.");
}
