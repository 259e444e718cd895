using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Services;

/// <summary>A device the preview offers to switch to.</summary>
internal sealed record MobilePreviewDevice(string PresetId, string DisplayName);

/// <summary>
/// The designer's editing scenario as the running preview receives it: the layout environment
/// (size, safe areas, keyboard, text scale), dark mode and the device choices. Sent as one line
/// of JSON.
/// </summary>
internal sealed record MobilePreviewScenario(
    MobileLayoutEnvironment Environment,
    bool IsDarkMode,
    string ProjectName,
    string DeviceName,
    string PresetId,
    IReadOnlyList<MobilePreviewDevice> Devices,
    MobileNavigationBarPlacement NavigationBarPlacement)
{
    internal string Serialize() => JsonSerializer.Serialize(this, MobilePreviewCommandWire.Options);
}

internal enum MobilePreviewCommandKind
{
    RotateOrientation,
    ToggleKeyboard,
    ApplyPreset,
    ToggleDarkMode
}

/// <summary>A request from the running preview's own controls back to the designer.</summary>
internal sealed record MobilePreviewCommand(MobilePreviewCommandKind Kind, string? PresetId = null);

/// <summary>The JSON lines the preview and the Studio exchange.</summary>
internal static class MobilePreviewCommandWire
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Reads one command line; anything that is no command gives false.</summary>
    internal static bool TryParse(string line, out MobilePreviewCommand command)
    {
        command = null!;
        if (string.IsNullOrWhiteSpace(line)) return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<MobilePreviewCommand>(line, Options);
            if (parsed is null || !Enum.IsDefined(parsed.Kind)) return false;
            command = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
