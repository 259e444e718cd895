using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Which optional standard-library parts a published app needs, from the built-in types its code
/// names: the bytecode's referenced types (with every nested function's), or a compiled image's
/// library requirements. The host build then carries only those libraries.
/// </summary>
internal static class StdLibFeatureDetector
{
    private static readonly (string Prefix, StdLibFeature Features)[] TypeFeatures =
    [
        ("SQLiteDatabase", StdLibFeature.Database | StdLibFeature.SQLite),
        ("MySQLDatabase", StdLibFeature.Database | StdLibFeature.MySQL),
        ("PostgreSQL", StdLibFeature.Database | StdLibFeature.PostgreSQL),
        ("SQLServerDatabase", StdLibFeature.Database | StdLibFeature.SQLServer),
        ("ODBCDatabase", StdLibFeature.Database | StdLibFeature.ODBC),
        ("Database", StdLibFeature.Database),
        ("RecordSet", StdLibFeature.Database),
        ("PreparedStatement", StdLibFeature.Database),
        ("HTMLViewer", StdLibFeature.HtmlViewer),
        ("HTMLDocument", StdLibFeature.Html),
        ("HTMLElement", StdLibFeature.Html),
        ("Serial", StdLibFeature.Serial),
        ("URL", StdLibFeature.Url | StdLibFeature.Http),
        ("HTTP", StdLibFeature.Http),
        ("MultipartFormData", StdLibFeature.Http),
        ("JSONItem", StdLibFeature.Json),
        ("XMLNode", StdLibFeature.Xml),
        ("RegEx", StdLibFeature.Regex),
        ("Crypto", StdLibFeature.Crypto),
        ("HashAlgorithm", StdLibFeature.Crypto),
        ("Shell", StdLibFeature.Shell),
        ("TCPClient", StdLibFeature.Sockets),
        ("TCPServer", StdLibFeature.Sockets),
        ("UDPSocket", StdLibFeature.Sockets),
        ("Datagram", StdLibFeature.Sockets),
        ("WebSocket", StdLibFeature.Sockets),
        ("SocketError", StdLibFeature.Sockets),
        ("SevenZip", StdLibFeature.SevenZip),
        ("BZip2", StdLibFeature.BZip2),
        ("VideoPlayer", StdLibFeature.Video),
        ("Speech", StdLibFeature.Speech),
        ("Sound", StdLibFeature.Audio),
        ("Audio", StdLibFeature.Audio),
    ];

    /// <summary>The features the named types need.</summary>
    internal static StdLibFeature FromTypeNames(IEnumerable<string> typeNames)
    {
        var features = StdLibFeature.None;
        foreach (var name in typeNames)
            foreach (var (prefix, feature) in TypeFeatures)
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) features |= feature;
        return features;
    }

    /// <summary>The features a bytecode function and every function nested in its constants need.</summary>
    internal static StdLibFeature Detect(TelsarenFunction function)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<TelsarenFunction>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<TelsarenFunction>();
        pending.Push(function);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!seen.Add(current)) continue;
            foreach (var name in current.ReferencedTypeNames ?? []) names.Add(name);
            foreach (var constant in current.Chunk.Constants)
            {
                switch (constant)
                {
                    case TelsarenFunction nested: pending.Push(nested); break;
                    case Value { IsFunction: true } value: pending.Push(value.AsFunction); break;
                }
            }
        }
        return FromTypeNames(names);
    }

    /// <summary>
    /// The features of a compiled app with its worker bytecode; code that inspects types at run time
    /// may reach any library, so it gets them all. ODBC support is forced by the build settings.
    /// </summary>
    internal static StdLibFeature DetectGraph(
        CompiledLibraryRequirements requirements, IEnumerable<TelsarenFunction> workers, bool includeOdbc)
    {
        var features = requirements.UsesDynamicIntrospection
            ? StdLibFeature.AllOptional
            : FromTypeNames(requirements.TypeNames);
        foreach (var worker in workers) features |= Detect(worker);
        if (includeOdbc) features |= StdLibFeature.Database | StdLibFeature.ODBC;
        return features;
    }
}
