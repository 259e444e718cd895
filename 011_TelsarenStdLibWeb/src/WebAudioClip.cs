using System;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Represents an audio clip with its id, capability, MIME type and bytes.
/// </summary>
public sealed record WebAudioClip(string Id, string Capability, string MimeType, ReadOnlyMemory<byte> Bytes);
