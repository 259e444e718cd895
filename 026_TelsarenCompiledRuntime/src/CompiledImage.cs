using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Telsaren.WorkerProtocol;

namespace Telsaren.CompiledRuntime;

/// <summary>
/// Positional record: equality compares Name, Length and Sha256 by value, so equal hashes alone
/// don't make components equal.
/// </summary>
public sealed record CompiledImageComponent(string Name, int Length, string Sha256);
/// <summary>
/// Value equality covers all five fields, including GeneratedDocument, not just NodeId.
/// </summary>
public sealed record CompiledImageSource(string NodeId, string File, int Line, int Column, string GeneratedDocument);
