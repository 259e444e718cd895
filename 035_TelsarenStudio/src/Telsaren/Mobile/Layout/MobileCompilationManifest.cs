// What a compiled mobile app carries besides its bytecode (namespace Telsaren.Mobile.Layout): the
// navigation tree with each page's factory, every page's layout, the image assets and the resources.
// Written from the Studio's callers (TelsarenSolution's mobile build, the native deployment phases).
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Studio.Services;

namespace Telsaren.Mobile.Layout;

public sealed record MobileCompilationManifest(
    int RequiredVersion,
    string RootsModuleName,
    MobileNavigationProjection Navigation,
    MobilePageCompilationEntry[] Pages,
    MobileImageReference[] Images,
    MobileResource[] Resources);

/// <summary>One node of the navigation tree as the app builds it; a page node names its factory function.</summary>
public sealed record MobileNavigationProjection(
    Guid Id,
    MobileNavigationNodeKind Kind,
    string Header,
    string? Icon,
    Guid? SourceId,
    string? FactoryName,
    Guid? InitialTabId,
    MobileNavigationProjection[] Children);

/// <summary>One page's class and layout.</summary>
public sealed record MobilePageCompilationEntry(
    string SourceId,
    string Name,
    string ClassName,
    string SourceKey,
    [property: JsonConverter(typeof(MobileLayoutDocumentJsonConverter))] MobileLayoutDocument Layout,
    string RootsModuleName)
{
    [JsonIgnore]
    public MobilePageTitleStyle DefaultTitleStyle => Layout.TitleStyle;

    [JsonIgnore]
    public MobileToolbarPlacement ToolbarPlacement => Layout.ToolbarPlacement;

    /// <summary>The page's toolbar actions; null when it has none.</summary>
    [JsonIgnore]
    public IReadOnlyList<MobileToolbarAction>? ToolbarActions => Layout.ToolbarActions.Count > 0 ? Layout.ToolbarActions : null;
}

/// <summary>An image asset by logical path, with its scale variants.</summary>
public sealed record MobileImageReference(string LogicalPath, MobileImageVariantReference[] Variants);

public sealed record MobileImageVariantReference(string RelativePath, double Scale);

/// <summary>A file the app carries, by its path relative to the app's resources.</summary>
public sealed record MobileResource(string RelativePath, byte[] Data);

/// <summary>The manifest's JSON form (mobile-manifest.json in the app payload).</summary>
public static class MobileManifestJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static byte[] Serialize(MobileCompilationManifest manifest) =>
        JsonSerializer.SerializeToUtf8Bytes(manifest, Options);

    public static MobileCompilationManifest Deserialize(byte[] json) =>
        JsonSerializer.Deserialize<MobileCompilationManifest>(json, Options)
        ?? throw new InvalidDataException("The mobile manifest is empty.");
}

/// <summary>Keeps a page layout in the manifest in its XML form, which the layout serializer checks.</summary>
public sealed class MobileLayoutDocumentJsonConverter : JsonConverter<MobileLayoutDocument>
{
    public override MobileLayoutDocument Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            return MobileLayoutSerializer.Deserialize(reader.GetString() ?? "");
        }
        catch (MobileLayoutFormatException exception)
        {
            throw new InvalidDataException(exception.Message, exception);
        }
    }

    public override void Write(Utf8JsonWriter writer, MobileLayoutDocument value, JsonSerializerOptions options) =>
        writer.WriteStringValue(MobileLayoutSerializer.Serialize(value));
}
