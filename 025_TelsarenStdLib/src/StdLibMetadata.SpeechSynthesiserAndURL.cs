/*
 * Two private routines fill a BuiltInTypeRegistry with the member surface of the SpeechSynthesiser
 * and URL types. Each entry records a name, a parameter list, a type, boolean flags and the
 * description text. Nothing here speaks text or parses URLs. Each routine sets the type's base
 * name before adding any members, and both write to the same registry passed in by the caller.
 * They are private parts of a partial class, so another part of StdLibMetadata has to call them.
 */
namespace Telsaren.StdLib;

using Telsaren.Compiler;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Members come in three kinds: RegisterMethod, RegisterProperty and RegisterEvent. Each takes
    /// the type name "SpeechSynthesiser" as a string, so a typo in that string would attach members
    /// to a different type name rather than fail here.
    /// </summary>
    private static void RegisterDesktopSpeechSynthesiserMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("SpeechSynthesiser", TypeSymbol.Object.Name);
        // The constructor is registered as an ordinary method called "Constructor", with an empty
        // parameter list and TypeSymbol.SpeechSynthesiser as its return type. Like every method in
        // this routine, its flag after the return type is false.
        r.RegisterMethod("SpeechSynthesiser", "Constructor", new(), TypeSymbol.SpeechSynthesiser, false,
            "Creates a desktop speech synthesizer that uses the platform speech engine.");
        // The first boolean is true for Voices, IsSpeaking and IsEngineAvailable but false for
        // Voice, SpeakingRate and Volume, which are the properties whose text describes selecting
        // or clamping a value. The second boolean is false for every property in this file.
        r.RegisterProperty("SpeechSynthesiser", "Voices", TypeSymbol.ArrayOf(TypeSymbol.String), true, false,
            "Selectable voice names. macOS distinguishes same-name variants by language and quality. Empty when no speech engine is available.");
        r.RegisterProperty("SpeechSynthesiser", "Voice", TypeSymbol.String, false, false,
            "An entry from Voices selects that exact voice variant. Legacy names are also accepted. Empty selects the platform's default voice.");
        r.RegisterProperty("SpeechSynthesiser", "SpeakingRate", TypeSymbol.Double, false, false,
            "Speaking speed as a multiplier from 0.5 to 2.0; finite values are clamped. Defaults to 1.0.");
        r.RegisterProperty("SpeechSynthesiser", "Volume", TypeSymbol.Double, false, false,
            "Speaking volume from zero to one; finite values are clamped. Defaults to one.");
        r.RegisterProperty("SpeechSynthesiser", "IsSpeaking", TypeSymbol.Boolean, true, false,
            "True while an utterance is being spoken, saved, or queued behind other speech work.");
        r.RegisterProperty("SpeechSynthesiser", "IsEngineAvailable", TypeSymbol.Boolean, true, false,
            "True when a speech engine is present on this platform. macOS and Windows always provide one; Linux requires the bundled speech runtime.");
        // Speak and SpeakAsync take the same single text parameter but differ in return type, Void
        // against Task. The Void form is the one whose text points to the speak events.
        r.RegisterMethod("SpeechSynthesiser", "Speak", new() { Param("text", TypeSymbol.String) }, TypeSymbol.Void, false,
            "Speaks text aloud asynchronously. Utterances queue in order; completion and failure arrive through SpeakStarted, SpeakCompleted and SpeakError.");
        r.RegisterMethod("SpeechSynthesiser", "SpeakAsync", new() { Param("text", TypeSymbol.String) }, TypeSymbol.Task, false,
            "Speaks text aloud asynchronously and returns a Task that completes when the utterance finishes. Task variants do not raise speech events.");
        // Both export methods take the text first and the path second. As with Speak, the Void
        // form reports through events and the Task form through its returned Task.
        r.RegisterMethod("SpeechSynthesiser", "SaveToWavFile", new() { Param("text", TypeSymbol.String), Param("path", TypeSymbol.String) }, TypeSymbol.Void, false,
            "Synthesises text to a 16-bit mono PCM WAV file asynchronously without playing it aloud. Completion and failure arrive through SaveCompleted and SaveError.");
        r.RegisterMethod("SpeechSynthesiser", "SaveToWavFileAsync", new() { Param("text", TypeSymbol.String), Param("path", TypeSymbol.String) }, TypeSymbol.Task, false,
            "Synthesises text to a 16-bit mono PCM WAV file without playing it aloud and returns a Task that completes when the file is written.");
        r.RegisterMethod("SpeechSynthesiser", "Stop", new(), TypeSymbol.Void, false,
            "Cancels the current utterance or export, clears queued speech work and releases speech resources promptly. No completion events fire for cancelled work.");
        // Each event is registered with a parameter list and null as the fourth argument.
        // SpeakStarted, SpeakCompleted and SaveCompleted have no parameters, while the two error
        // events carry one String parameter named message.
        r.RegisterEvent("SpeechSynthesiser", "SpeakStarted", new(), null,
            "An utterance queued by Speak began playing aloud.");
        r.RegisterEvent("SpeechSynthesiser", "SpeakCompleted", new(), null,
            "The current utterance finished playing. Not raised for Stop or cancelled work.");
        r.RegisterEvent("SpeechSynthesiser", "SpeakError", new() { Param("message", TypeSymbol.String) }, null,
            "Speaking failed; the parameter describes the reason.");
        r.RegisterEvent("SpeechSynthesiser", "SaveCompleted", new(), null,
            "The WAV export requested by SaveToWavFile finished writing successfully.");
        r.RegisterEvent("SpeechSynthesiser", "SaveError", new() { Param("message", TypeSymbol.String) }, null,
            "The WAV export failed; the parameter describes the reason.");
    }

    private static void RegisterURLMembers(BuiltInTypeRegistry r)
    {
        // The base here is given as the literal "Object", while the speech routine passes
        // TypeSymbol.Object.Name.
        r.SetTypeBaseName("URL", "Object");
        // Parse and TryParse are the only methods in this file registered with true after the
        // return type. Every URL instance member, such as Resolve, passes false.
        r.RegisterMethod("URL", "Parse", new() { Param("text", TypeSymbol.String) }, TypeSymbol.URL, true,
            "Parses an absolute URL without accessing the network. Invalid text raises InvalidArgumentException.");
        // The result is declared with ByRefParam rather than Param, so the parsed URL comes back
        // through that argument and the Boolean return reports success. TryResolve below uses the
        // same shape.
        r.RegisterMethod("URL", "TryParse", new() { Param("text", TypeSymbol.String), ByRefParam("result", TypeSymbol.URL) }, TypeSymbol.Boolean, true,
            "Parses an absolute URL. Returns False and writes Nothing when parsing fails.");
        r.RegisterMethod("URL", "Resolve", new() { Param("reference", TypeSymbol.String) }, TypeSymbol.URL, false,
            "Resolves a relative or absolute reference against this URL, returning an immutable URL.");
        r.RegisterMethod("URL", "TryResolve", new() { Param("reference", TypeSymbol.String), ByRefParam("result", TypeSymbol.URL) }, TypeSymbol.Boolean, false,
            "Resolves a reference. Returns False and writes Nothing when resolution fails.");
        // Ten read-only String properties share identical flags, so they come from one loop over
        // name and description pairs. Adding another String property only needs another tuple;
        // properties of other types are registered one by one below.
        foreach (var (name, text) in new[]
        {
            ("Href", "The complete standard-normalised URL, including encoded components."),
            ("Scheme", "The lowercase scheme without its trailing colon."),
            ("Host", "The serialised hostname and any non-default port."),
            ("HostName", "The serialised hostname, including IPv6 brackets, without a port."),
            ("Origin", "The serialised origin, or the text null for an opaque origin."),
            ("UserName", "The encoded username, or an empty String when absent."),
            ("Password", "The encoded password, or an empty String when absent."),
            ("Path", "The encoded URL path. This is not a filesystem path."),
            ("Query", "The encoded query without its leading question mark."),
            ("Fragment", "The encoded fragment without its leading number sign.")
        }) r.RegisterProperty("URL", name, TypeSymbol.String, true, false, text);
        // Port is registered apart from the loop because its type is Integer, and -1 marks an
        // absent port. For example, a URL with an explicit port zero reports 0, not -1.
        r.RegisterProperty("URL", "Port", TypeSymbol.Integer, true, false, "The non-default port, or -1 when absent. Port zero is preserved.");
        r.RegisterProperty("URL", "HasQuery", TypeSymbol.Boolean, true, false, "True when a query is present, including an empty query.");
        r.RegisterProperty("URL", "HasFragment", TypeSymbol.Boolean, true, false, "True when a fragment is present, including an empty fragment.");
        // ToString, Equals and GetHashCode are registered as ordinary instance methods with the
        // flag set to false. Equals takes an Object parameter rather than a URL.
        r.RegisterMethod("URL", "ToString", new(), TypeSymbol.String, false, "Returns Href.");
        r.RegisterMethod("URL", "Equals", new() { Param("other", TypeSymbol.Object) }, TypeSymbol.Boolean, false,
            "Compares complete serialised URLs ordinally, including path case, query order and fragment.");
        r.RegisterMethod("URL", "GetHashCode", new(), TypeSymbol.Integer, false,
            "Returns the hash used by URL equality, dictionaries and hash sets.");
        r.RegisterMethod("URL", "HasQueryParameter", new() { Param("name", TypeSymbol.String) }, TypeSymbol.Boolean, false,
            "Tests for an exactly matching decoded query name. Names are case-sensitive.");
        r.RegisterMethod("URL", "QueryParameter", new() { Param("name", TypeSymbol.String) }, TypeSymbol.String, false,
            "Returns the first decoded value, or an empty String when absent. Plus signs decode as spaces.");
        r.RegisterMethod("URL", "QueryParameters", new() { Param("name", TypeSymbol.String) }, TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "Returns an independent array of all decoded values for the exact name, in query order.");
        r.RegisterMethod("URL", "QueryParameterNames", new(), TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "Returns distinct decoded names in first-appearance order, with case preserved.");
        // Both names get the same (name, value) to URL signature, and the ternary picks the
        // description. Any name other than exactly "WithQueryParameter" falls to the second
        // branch, so a third entry added to this array would silently receive the append text.
        foreach (var name in new[] { "WithQueryParameter", "WithAppendedQueryParameter" })
            r.RegisterMethod("URL", name, new() { Param("name", TypeSymbol.String), Param("value", TypeSymbol.String) }, TypeSymbol.URL, false,
                name == "WithQueryParameter"
                    ? "Returns a URL with the first matching pair replaced and later matches removed. Inputs are decoded text."
                    : "Returns a URL with an additional decoded name/value pair appended, preserving existing pairs.");
        r.RegisterMethod("URL", "WithoutQueryParameter", new() { Param("name", TypeSymbol.String) }, TypeSymbol.URL, false,
            "Returns a URL without any exactly matching query pairs. Query edits use form encoding.");
        // Unlike the decoded name/value methods above, this method takes already-encoded query
        // text as its single parameter.
        r.RegisterMethod("URL", "WithEncodedQuery", new() { Param("query", TypeSymbol.String) }, TypeSymbol.URL, false,
            "Replaces encoded query text without a delimiter. Empty text creates a present-empty query. Number signs and controls are rejected.");
        r.RegisterMethod("URL", "WithoutQuery", new(), TypeSymbol.URL, false,
            "Returns a URL without its query or delimiter.");
        // WithFragment, like the query editors, returns a URL rather than changing this one.
        // WithoutFragment removes both the fragment and its delimiter, while empty text here keeps
        // an empty fragment.
        r.RegisterMethod("URL", "WithFragment", new() { Param("fragment", TypeSymbol.String) }, TypeSymbol.URL, false,
            "Sets a fragment from decoded text. Literal percent signs are data; empty text creates an empty fragment.");
        r.RegisterMethod("URL", "WithoutFragment", new(), TypeSymbol.URL, false,
            "Returns a URL without its fragment or delimiter.");
    }
}
