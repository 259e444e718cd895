/*
 * Builds the web canvas client's built-in API catalog on first use and derives a SHA-256
 * fingerprint from it. It also registers the matching standard library profile and client runtime
 * on a VM. The fingerprint reads the catalog and serializes every type member and global overload
 * in a fixed order, so the same catalog always hashes to the same bytes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.WebCanvas.Client;

public static class WebCanvasClientCatalog
{
    /// <summary>
    /// Part of the fingerprint text, so changing this value changes the fingerprint even when the
    /// catalog itself is unchanged.
    /// </summary>
    public const int Version = 8;

    private static readonly Lazy<BuiltInApiCatalog> CatalogValue = new(
        static () => StdLibMetadata.CreateWebCanvasClientCatalog(),
        LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly Lazy<byte[]> FingerprintValue = new(
        CreateFingerprint,
        LazyThreadSafetyMode.ExecutionAndPublication);

    public static BuiltInApiCatalog Catalog => CatalogValue.Value;

    public static ReadOnlyMemory<byte> Fingerprint => FingerprintValue.Value;

    internal static WebCanvasClientRuntimeRegistration RegisterRuntime(
        Telsaren.VM.VM vm,
        WebCanvasClientRuntimeContext context,
        WebCanvasGraphicsFrameBuilder frameBuilder)
    {
        ArgumentNullException.ThrowIfNull(vm);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(frameBuilder);

        // The standard library profile is registered before the client runtime, which receives the
        // same VM.
        StdLibRegistry.Register(vm, StdLibProfile.WebCanvasClient);
        return WebCanvasClientRuntime.Register(vm, context, frameBuilder);
    }

    private static byte[] CreateFingerprint()
    {
        StringBuilder data = new();
        data.Append("web-canvas-client/").Append(Version).Append('\n');

        // Ordinal sorting keeps the text independent of registration order and culture. Members
        // that tie on name, kind and parameter count keep the catalog's order, because OrderBy is
        // stable.
        foreach (string typeName in Catalog.GetRegisteredTypeNames().OrderBy(static name => name, StringComparer.Ordinal))
        {
            data.Append("type:").Append(typeName).Append('\n');
            foreach (MemberDescriptor member in Catalog.GetMembers(typeName)
                         .OrderBy(static member => member.Name, StringComparer.Ordinal)
                         .ThenBy(static member => member.Kind)
                         .ThenBy(static member => member.Parameters.Count))
            {
                AppendMember(data, member);
            }
        }

        foreach (string functionName in Catalog.GetRegisteredGlobalFunctionNames()
                     .OrderBy(static name => name, StringComparer.Ordinal))
        {
            // Overloads are sorted only by parameter count, so overloads with equal counts stay in
            // catalog order.
            foreach (MemberDescriptor member in Catalog.GetGlobalFunctionOverloads(functionName)
                         .OrderBy(static member => member.Parameters.Count))
            {
                data.Append("global:");
                AppendMember(data, member);
            }
        }

        // The UTF-8 text is hashed to 32 bytes.
        return SHA256.HashData(Encoding.UTF8.GetBytes(data.ToString()));
    }

    private static void AppendMember(StringBuilder builder, MemberDescriptor member)
    {
        // Writes one line per member, for example "draw|Method|void|I|W|x:int:--", with one
        // "|name:type:flags" segment per parameter.
        builder.Append(member.Name)
            .Append('|')
            .Append(member.Kind)
            .Append('|')
            .Append(member.Type.Name)
            .Append('|')
            .Append(member.IsShared ? 'S' : 'I')
            .Append('|')
            .Append(member.IsReadonly ? 'R' : 'W');

        foreach (ParameterDescriptor parameter in member.Parameters)
        {
            builder.Append('|')
                .Append(parameter.Name)
                .Append(':')
                .Append(parameter.Type.Name)
                .Append(':')
                .Append(parameter.IsOptional ? 'O' : '-')
                .Append(parameter.IsParamArray ? 'P' : '-');
        }

        builder.Append('\n');
    }
}
