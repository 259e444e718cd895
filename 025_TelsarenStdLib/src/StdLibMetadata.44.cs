using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Shared metadata for standard library types so the type checker and code
/// generator can enforce receiver methods, properties, and overloads.
/// </summary>
public static partial class StdLibMetadata
{
	/// <summary>
	/// Registers DuplexAudio together with AudioCaptureFrame, the type its ReceiveAsync returns.
	/// </summary>
	private static void RegisterDuplexAudioMembers(BuiltInTypeRegistry r)
	{
		r.SetTypeBaseName("DuplexAudio", "Object");
		r.SetTypeCapabilities("DuplexAudio", true, false);
		r.RegisterMethod("DuplexAudio", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.DuplexAudio, false, "Creates a foreground duplex PCM audio session.");
		r.RegisterProperty("DuplexAudio", "Available", TypeSymbol.Boolean, true, false, "Whether this host supports duplex audio and has a microphone purpose string.");
		r.RegisterProperty("DuplexAudio", "BargeInEnabled", TypeSymbol.Boolean, false, false, "Enables experimental on-device speech detection and immediate playback flush. Off by default.");
		r.RegisterProperty("DuplexAudio", "Running", TypeSymbol.Boolean, true, false, "Whether the device is capturing and can play queued audio.");
		r.RegisterProperty("DuplexAudio", "Muted", TypeSymbol.Boolean, false, false, "Suppresses microphone frames without stopping playback.");
		r.RegisterProperty("DuplexAudio", "PlaybackGeneration", TypeSymbol.Integer, true, false, "Identifier that must accompany audio for this playback generation.");
		// Counted at the 24 kHz source rate, so 24,000 frames are one second of rendered audio.
		// The count restarts with each new generation.
		r.RegisterProperty("DuplexAudio", "RenderedFrames", TypeSymbol.Integer, true, false, "Number of 24 kHz source frames rendered in the current generation.");
		r.RegisterMethod("DuplexAudio", "StartAsync", new List<ParameterDescriptor>(), TypeSymbol.TaskOf(TypeSymbol.Boolean), false, "Starts foreground capture and playback. Returns False if it could not start.");
		r.RegisterMethod("DuplexAudio", "StopAsync", new List<ParameterDescriptor>(), TypeSymbol.Task, false, "Stops capture, clears playback and releases the audio session.");
		// Each frame covers 40 ms of mono PCM16 at 24 kHz, which is 960 samples in 1,920 bytes.
		r.RegisterMethod("DuplexAudio", "ReceiveAsync", new List<ParameterDescriptor>(), TypeSymbol.TaskOf(TypeSymbol.AudioCaptureFrame), false, "Receives the next 40 ms capture frame, or Nothing when capture stops.");
		// The generation argument has to match the current PlaybackGeneration. A False result
		// means the block was not queued, either because the generation is stale or because the
		// queue is full.
		r.RegisterMethod("DuplexAudio", "TryQueuePlayback", new List<ParameterDescriptor> { Param("pcm", TypeSymbol.MemoryBlock), Param("generation", TypeSymbol.Integer) }, TypeSymbol.Boolean, false, "Queues mono PCM16 LE at 24 kHz if the generation and queue capacity allow it.");
		// Flushing advances the generation, so audio still tagged with the old value no longer
		// passes TryQueuePlayback. Read PlaybackGeneration again after a flush or a BargeIn before
		// queuing more.
		r.RegisterMethod("DuplexAudio", "FlushPlayback", new List<ParameterDescriptor>(), TypeSymbol.Integer, false, "Immediately discards scheduled playback, advances the generation, and returns the prior rendered frame count.");
		r.RegisterEvent("DuplexAudio", "StateChanged", new List<ParameterDescriptor> { Param("state", TypeSymbol.String) }, null, "Reports audio start, stop, permission, interruption and route changes.");
		r.RegisterEvent("DuplexAudio", "BargeIn", new List<ParameterDescriptor> { Param("generation", TypeSymbol.Integer), Param("renderedFrames", TypeSymbol.Integer) }, null, "Reports the generation and rendered frames after local speech has flushed playback.");
		// No constructor is registered for this type. Of the members registered here, only
		// ReceiveAsync produces frames.
		r.SetTypeBaseName("AudioCaptureFrame", "Object");
		r.SetTypeCapabilities("AudioCaptureFrame", false, false);
		// A jump from 5 to 7 means one 40 ms frame was lost between reads.
		r.RegisterProperty("AudioCaptureFrame", "Sequence", TypeSymbol.Integer, true, false, "The capture sequence. Gaps indicate dropped frames.");
		r.RegisterProperty("AudioCaptureFrame", "PCM", TypeSymbol.MemoryBlock, true, false, "An owned 40 ms block of mono PCM16 LE at 24 kHz.");
	}

	private static void RegisterMobileDocumentPickerMembers(BuiltInTypeRegistry r)
	{
		// The registry key comes from the symbol's own name, so these registrations stay keyed to
		// the name that symbol reports.
		var typeName = TypeSymbol.MobileDocumentPicker.Name;
		var token = Param("token", TypeSymbol.CancellationToken);
		var extensions = Param("extensions", TypeSymbol.ArrayOf(TypeSymbol.String));
		var singleItem = TypeSymbol.TaskOf(TypeSymbol.FileSystemItem);
		var items = TypeSymbol.TaskOf(TypeSymbol.ArrayOf(TypeSymbol.FileSystemItem));
		r.SetTypeCapabilities(typeName, false, false);
		r.RegisterMethod(typeName, "ImportFile", new(), singleItem, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
		r.RegisterMethod(typeName, "ImportFile", new() { extensions }, singleItem, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
		// A token can only be passed after an extensions array, so a file import that needs
		// cancellation must also pass extensions.
		r.RegisterMethod(typeName, "ImportFile", new() { extensions, token }, singleItem, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
		r.RegisterMethod(typeName, "ImportFiles", new(), items, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
		r.RegisterMethod(typeName, "ImportFiles", new() { extensions }, items, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
		r.RegisterMethod(typeName, "ImportFiles", new() { extensions, token }, items, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
		r.RegisterMethod(typeName, "ImportFolder", new(), singleItem, true, "Picks and recursively imports one folder. Returns Nothing if the picker is dismissed.");
		// ImportFolder has no extensions filter. Its only overload beyond the plain call takes
		// just the token.
		r.RegisterMethod(typeName, "ImportFolder", new() { token }, singleItem, true, "Picks and recursively imports one folder. Returns Nothing if the picker is dismissed.");
		// Resets when each import starts, so it only ever reflects a single import, never a
		// running total.
		r.RegisterProperty(typeName, "ImportBytesCopied", TypeSymbol.Integer, true, true, "Bytes copied into staging by the current or last import. Resets when a new import starts.");
	}

	/// <summary>
	/// Speak and SaveToWavFile report their outcome through events. Their Async variants report
	/// through the returned Task instead.
	/// </summary>
	private static void RegisterDesktopSpeechSynthesiserMembers(BuiltInTypeRegistry r)
	{
		r.SetTypeBaseName("SpeechSynthesiser", TypeSymbol.Object.Name);
		r.RegisterMethod("SpeechSynthesiser", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.SpeechSynthesiser, false, "Creates a desktop speech synthesizer that uses the platform speech engine.");
		r.RegisterProperty("SpeechSynthesiser", "Voices", TypeSymbol.ArrayOf(TypeSymbol.String), true, false, "Selectable voice names. macOS distinguishes same-name variants by language and quality. Empty when no speech engine is available.");
		r.RegisterProperty("SpeechSynthesiser", "Voice", TypeSymbol.String, false, false, "An entry from Voices selects that exact voice variant. Legacy names are also accepted. Empty selects the platform's default voice.");
		// Finite values outside the range are clamped rather than rejected, so 3.0 becomes 2.0 and
		// 0.25 becomes 0.5.
		r.RegisterProperty("SpeechSynthesiser", "SpeakingRate", TypeSymbol.Double, false, false, "Speaking speed as a multiplier from 0.5 to 2.0; finite values are clamped. Defaults to 1.0.");
		r.RegisterProperty("SpeechSynthesiser", "Volume", TypeSymbol.Double, false, false, "Speaking volume from zero to one; finite values are clamped. Defaults to one.");
		r.RegisterProperty("SpeechSynthesiser", "IsSpeaking", TypeSymbol.Boolean, true, false, "True while an utterance is being spoken, saved, or queued behind other speech work.");
		r.RegisterProperty("SpeechSynthesiser", "IsEngineAvailable", TypeSymbol.Boolean, true, false, "True when a speech engine is present on this platform. macOS and Windows always provide one; Linux requires the bundled speech runtime.");
		r.RegisterMethod("SpeechSynthesiser", "Speak", new List<ParameterDescriptor> { Param("text", TypeSymbol.String) }, TypeSymbol.Void, false, "Speaks text aloud asynchronously. Utterances queue in order; completion and failure arrive through SpeakStarted, SpeakCompleted and SpeakError.");
		// Task variants raise no speech events, so a script awaiting the Task should not also wait
		// for SpeakCompleted or SpeakError.
		r.RegisterMethod("SpeechSynthesiser", "SpeakAsync", new List<ParameterDescriptor> { Param("text", TypeSymbol.String) }, TypeSymbol.Task, false, "Speaks text aloud asynchronously and returns a Task that completes when the utterance finishes. Task variants do not raise speech events.");
		r.RegisterMethod("SpeechSynthesiser", "SaveToWavFile", new List<ParameterDescriptor> { Param("text", TypeSymbol.String), Param("path", TypeSymbol.String) }, TypeSymbol.Void, false, "Synthesises text to a 16-bit mono PCM WAV file asynchronously without playing it aloud. Completion and failure arrive through SaveCompleted and SaveError.");
		r.RegisterMethod("SpeechSynthesiser", "SaveToWavFileAsync", new List<ParameterDescriptor> { Param("text", TypeSymbol.String), Param("path", TypeSymbol.String) }, TypeSymbol.Task, false, "Synthesises text to a 16-bit mono PCM WAV file without playing it aloud and returns a Task that completes when the file is written.");
		// Cancelled work fires no completion event, so a script waiting for SpeakCompleted or
		// SaveCompleted after Stop receives none.
		r.RegisterMethod("SpeechSynthesiser", "Stop", new List<ParameterDescriptor>(), TypeSymbol.Void, false, "Cancels the current utterance or export, clears queued speech work and releases speech resources promptly. No completion events fire for cancelled work.");
		r.RegisterEvent("SpeechSynthesiser", "SpeakStarted", new List<ParameterDescriptor>(), null, "An utterance queued by Speak began playing aloud.");
		r.RegisterEvent("SpeechSynthesiser", "SpeakCompleted", new List<ParameterDescriptor>(), null, "The current utterance finished playing. Not raised for Stop or cancelled work.");
		r.RegisterEvent("SpeechSynthesiser", "SpeakError", new List<ParameterDescriptor> { Param("message", TypeSymbol.String) }, null, "Speaking failed; the parameter describes the reason.");
		r.RegisterEvent("SpeechSynthesiser", "SaveCompleted", new List<ParameterDescriptor>(), null, "The WAV export requested by SaveToWavFile finished writing successfully.");
		r.RegisterEvent("SpeechSynthesiser", "SaveError", new List<ParameterDescriptor> { Param("message", TypeSymbol.String) }, null, "The WAV export failed; the parameter describes the reason.");
	}
}
