using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// OBP-0006: the payload role decides where a file may live. Managed payload files live only
/// under runtimes/&lt;rid&gt;/managed/, native payload files only under
/// runtimes/&lt;rid&gt;/native/ for a concrete RID.
/// </summary>
internal static class PayloadLayout
{
    /// <summary>
    /// Validates a payload entry's path against its role. Throws OBP6013 when the path is not
    /// under the directory the role demands.
    /// </summary>
    public static void Validate(string path, string role)
    {
        // Roles other than managed and native pass without a placement check here; role validity
        // is checked by the caller.
        switch (role)
        {
            case "managed":
                if (!ContractPaths.IsManagedPayloadPath(path))
                {
                    throw Fail(path, "must live under 'runtimes/<rid>/managed/'");
                }

                break;
            case "native":
                // The native RID must be concrete: "any" is rejected here, and the path must also
                // satisfy the contract's native path rule for that RID.
                if (!TryGetNativeRid(path, out var rid) ||
                    rid == "any" ||
                    !ContractPaths.IsNativePayloadPath(rid, path))
                {
                    throw Fail(path, "must live under a concrete RID's 'runtimes/<rid>/native/' directory");
                }

                break;
        }
    }

    /// <summary>
    /// The RID directory of an 'runtimes/&lt;rid&gt;/native/...' path, or false when the path
    /// has no native directory level.
    /// </summary>
    private static bool TryGetNativeRid(string path, out string rid)
    {
        rid = "";
        var parts = path.Split('/');
        // At least four segments are required, e.g. "runtimes/linux-x64/native/lib.so", so a bare
        // native directory with no file name is rejected.
        if (parts.Length < 4 || parts[0] != "runtimes" || parts[2] != "native")
        {
            return false;
        }

        rid = parts[1];
        return rid.Length > 0;
    }

    private static PluginContractException Fail(string path, string requirement) =>
        new(new[]
        {
            new PluginDiagnostic(
                "OBP6013",
                PluginDiagnosticSeverity.Error,
                $"Payload entry '{path}' {requirement}.")
        });
}
