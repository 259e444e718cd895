/*
 * Turns application identifiers and run folders into notification identities: a stable GUID hashed
 * from the identifier, and development IDs under a fixed prefix whose per-user registry keys can
 * be deleted again.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Telsaren.DesktopHosting;

// Deterministic activator CLSIDs and development identities for Windows notifications.
internal static class WindowsNotificationIdentity
{
    internal const string ActivationArgument = "--telsaren-notification-activated";
    private const string DevelopmentPrefix = "Telsaren.Studio.Notification.";

    internal static Guid ActivatorId(string applicationIdentifier)
    {
        // Uppercasing first makes identifiers that differ only in case yield the same GUID, taken
        // from the first 16 SHA-256 bytes.
        byte[] identity = System.Text.Encoding.UTF8.GetBytes("Telsaren.DesktopNotification:" + applicationIdentifier.ToUpperInvariant());
        byte[] hash = System.Security.Cryptography.SHA256.HashData(identity);
        return new Guid(hash.AsSpan(0, 16));
    }

    internal static string? DevelopmentId(string? deploymentDirectory)
    {
        string? name = deploymentDirectory is null ? null : Path.GetFileName(deploymentDirectory);
        // Only a folder named "telsaren_run_" plus 32 hex digits ("N" format) yields an ID; any
        // other name, or null, gives null.
        if (name is null || !name.StartsWith("telsaren_run_", StringComparison.Ordinal) ||
            !Guid.TryParseExact(name["telsaren_run_".Length..], "N", out Guid deploymentId))
        {
            return null;
        }
        return DevelopmentPrefix + deploymentId.ToString("N");
    }

    internal static string NewDevelopmentId()
    {
        return DevelopmentPrefix + Guid.NewGuid().ToString("N");
    }

    internal static string RegistryPath(string id)
    {
        return @"Software\Classes\AppUserModelId\" + id;
    }

    [SupportedOSPlatform("windows")]
    internal static void RemoveDevelopmentRegistration(string id)
    {
        // Passing false means a key that is already gone raises no error.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath(id), false);
    }

}
