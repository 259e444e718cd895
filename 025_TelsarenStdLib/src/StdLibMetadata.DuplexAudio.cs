/*
 * Describes two audio types to the compiler's built-in registry, DuplexAudio and
 * AudioCaptureFrame, so that type checking and code generation know their base type, capability
 * flags, constructor, properties, methods and events. The registrations only record metadata
 * strings and type symbols; the audio behaviour itself lives elsewhere. The two types are linked:
 * DuplexAudio.ReceiveAsync yields AudioCaptureFrame values.
 */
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
	/// Each entry is keyed by the type-name string, so a misspelled name registers members on a
	/// different type rather than failing here.
	/// </summary>
	private static void RegisterDuplexAudioMembers(BuiltInTypeRegistry r)
	{
		r.SetTypeBaseName("DuplexAudio", "Object");
		// The first capability flag differs between the two types: true here, false for
		// AudioCaptureFrame.
		r.SetTypeCapabilities("DuplexAudio", true, false);
		// The constructor is registered as a method named "Constructor" with no parameters that
		// returns the DuplexAudio symbol itself.
		r.RegisterMethod("DuplexAudio", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.DuplexAudio, false, "Creates a foreground duplex PCM audio session.");
		r.RegisterProperty("DuplexAudio", "Available", TypeSymbol.Boolean, true, false, "Whether this host supports duplex audio and has a microphone purpose string.");
		r.RegisterProperty("DuplexAudio", "BargeInEnabled", TypeSymbol.Boolean, false, false, "Enables experimental on-device speech detection and immediate playback flush. Off by default.");
		r.RegisterProperty("DuplexAudio", "Running", TypeSymbol.Boolean, true, false, "Whether the device is capturing and can play queued audio.");
		r.RegisterProperty("DuplexAudio", "Muted", TypeSymbol.Boolean, false, false, "Suppresses microphone frames without stopping playback.");
		r.RegisterProperty("DuplexAudio", "PlaybackGeneration", TypeSymbol.Integer, true, false, "Identifier that must accompany audio for this playback generation.");
		r.RegisterProperty("DuplexAudio", "RenderedFrames", TypeSymbol.Integer, true, false, "Number of 24 kHz source frames rendered in the current generation.");
		// StartAsync is typed as a task of Boolean so scripts can await a success result, while
		// StopAsync returns a plain Task with no value.
		r.RegisterMethod("DuplexAudio", "StartAsync", new List<ParameterDescriptor>(), TypeSymbol.TaskOf(TypeSymbol.Boolean), false, "Starts foreground capture and playback. Returns False if it could not start.");
		r.RegisterMethod("DuplexAudio", "StopAsync", new List<ParameterDescriptor>(), TypeSymbol.Task, false, "Stops capture, clears playback and releases the audio session.");
		r.RegisterMethod("DuplexAudio", "ReceiveAsync", new List<ParameterDescriptor>(), TypeSymbol.TaskOf(TypeSymbol.AudioCaptureFrame), false, "Receives the next 40 ms capture frame, or Nothing when capture stops.");
		// A 40 ms frame at 24 kHz is 960 samples, which is 1920 bytes as mono PCM16.
		r.RegisterMethod("DuplexAudio", "TryQueuePlayback", new List<ParameterDescriptor> { Param("pcm", TypeSymbol.MemoryBlock), Param("generation", TypeSymbol.Integer) }, TypeSymbol.Boolean, false, "Queues mono PCM16 LE at 24 kHz if the generation and queue capacity allow it.");
		// Returns an Integer, matching the integer type of RenderedFrames, since it hands back the
		// prior rendered frame count.
		r.RegisterMethod("DuplexAudio", "FlushPlayback", new List<ParameterDescriptor>(), TypeSymbol.Integer, false, "Immediately discards scheduled playback, advances the generation, and returns the prior rendered frame count.");
		// Events pass null in the slot where methods pass a return type.
		r.RegisterEvent("DuplexAudio", "StateChanged", new List<ParameterDescriptor> { Param("state", TypeSymbol.String) }, null, "Reports audio start, stop, permission, interruption and route changes.");
		// The two parameters carry the same integer values that the PlaybackGeneration and
		// RenderedFrames properties expose.
		r.RegisterEvent("DuplexAudio", "BargeIn", new List<ParameterDescriptor> { Param("generation", TypeSymbol.Integer), Param("renderedFrames", TypeSymbol.Integer) }, null, "Reports the generation and rendered frames after local speech has flushed playback.");
		r.SetTypeBaseName("AudioCaptureFrame", "Object");
		r.SetTypeCapabilities("AudioCaptureFrame", false, false);
		r.RegisterProperty("AudioCaptureFrame", "Sequence", TypeSymbol.Integer, true, false, "The capture sequence. Gaps indicate dropped frames.");
		r.RegisterProperty("AudioCaptureFrame", "PCM", TypeSymbol.MemoryBlock, true, false, "An owned 40 ms block of mono PCM16 LE at 24 kHz.");
	}
}
