/*
 * Records the type names a compiled library needs and whether it uses dynamic introspection, and
 * derives a SHA-256 hex identity from that content.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Telsaren.Compiler;

public sealed record CompiledLibraryRequirements(ImmutableArray<string> TypeNames, bool UsesDynamicIntrospection)
{
    public const string AssemblyMetadataKey = "Telsaren.LibraryRequirements";
    public static CompiledLibraryRequirements Empty { get; } = new(ImmutableArray<string>.Empty, false);
    public void Validate()
    {
        // Rejects a default array, more than 10000 names, names that are blank, longer than 4096
        // characters or contain NUL, and names that differ only by case.
        if (TypeNames.IsDefault || TypeNames.Length > 10000 || TypeNames.Any(name => string.IsNullOrWhiteSpace(name) || name.Length > 4096 || name.Contains('\0')) || TypeNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != TypeNames.Length)
            throw new InvalidDataException("Compiled library requirements are invalid.");
    }
    public string ContentIdentity()
    {
        Validate();
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), leaveOpen: true))
        {
            writer.Write("telsaren-library-requirements-1");
            writer.Write(UsesDynamicIntrospection);
            writer.Write(TypeNames.Length);
            foreach (string name in TypeNames) writer.Write(name);
        }
        // GetBuffer exposes the whole backing array, so only the first Length bytes are hashed.
        // Names are written in their stored order, so reordering them changes the identity.
        return Convert.ToHexStringLower(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length))));
    }
}
