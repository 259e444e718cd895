/*
 * Record that the store turns into JSON and encrypts, holding the key, instance, check time and
 * optional fields.
 */
namespace Telsaren.Studio.Services.Licensing;

using System.Text.Json;

internal sealed record KeyTowerLocalActivation(
    string Key,
    string Instance,
    JsonElement? Credential,
    string? Denial,
    DateTimeOffset CheckedAt,
    KeyTowerDeviceUsage? Usage = null,
    string? LicensedTo = null);
