/*
 * Loads a deployment's Worker manifest and refuses it when it is absent, over 1 MiB, not valid
 * JSON, not format version 2, or when Workers repeat a project id or identifier. Every path the
 * manifest names is checked, though the files need not exist yet. The other methods resolve one
 * Worker's bytecode, resource root or plug-in runtime on demand, and all paths go through Resolve.
 * Bytecode is also hashed with SHA-256 and compared with the manifest's digest. Each refusal is a
 * WorkerProtocolException with a short code: manifest_ codes while loading, worker_ codes when
 * resolving.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Telsaren.WorkerProtocol;

/// <summary>
/// Reads a deployment's Worker manifest (Workers/manifest.json) and resolves each Worker's files
/// inside the deployment root. Every path the manifest names must stay inside the root.
/// </summary>
public static class WorkerDeployment
{
    public const string ManifestRelativePath = "Workers/manifest.json";

    /// <summary>
    /// One mebibyte, 1,048,576 bytes; the file length is checked before the whole file is read into
    /// memory.
    /// </summary>
    public const int MaximumManifestBytes = 1024 * 1024;

    /// <exception cref="WorkerProtocolException">manifest_missing when the deployment has no
    /// Workers; manifest_invalid or manifest_version when the manifest cannot be used.</exception>
    public static WorkerManifest LoadManifest(string deploymentRoot)
    {
        // The manifest path itself goes through Resolve, so an empty deployment root throws
        // ArgumentException before any file is touched.
        var path = Resolve(deploymentRoot, ManifestRelativePath, "manifest_invalid");
        if (!File.Exists(path))
            throw new WorkerProtocolException("manifest_missing", "The deployment has no Worker manifest.");
        if (new FileInfo(path).Length > MaximumManifestBytes)
            throw new WorkerProtocolException("manifest_invalid", "The Worker manifest exceeds its size limit.");

        WorkerManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize(File.ReadAllBytes(path), WorkerProtocolJsonContext.Default.WorkerManifest);
        }
        catch (JsonException exception)
        {
            throw new WorkerProtocolException("manifest_invalid", "The Worker manifest is not valid JSON.", exception);
        }

        // A manifest that deserialises to null, as the JSON literal null does, or one without a
        // Workers list is refused.
        if (manifest?.Workers is null)
            throw new WorkerProtocolException("manifest_invalid", "The Worker manifest is empty.");
        if (manifest.FormatVersion != 2)
            throw new WorkerProtocolException("manifest_version", $"Worker manifest format {manifest.FormatVersion} is not supported.");

        // Both sets ignore case, so the project ids App and app count as duplicates.
        var projectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var worker in manifest.Workers)
        {
            if (worker is null || string.IsNullOrEmpty(worker.ProjectId) || string.IsNullOrEmpty(worker.Identifier) ||
                !projectIds.Add(worker.ProjectId) || !identifiers.Add(worker.Identifier))
            {
                throw new WorkerProtocolException("manifest_invalid", "The Worker manifest names a Worker without a unique project id and identifier.");
            }

            // Paths are only checked to stay inside the root here; whether the files exist is
            // checked when each one is resolved later.
            Resolve(deploymentRoot, worker.BytecodePath, "manifest_invalid");
            Resolve(deploymentRoot, worker.ResourceRoot, "manifest_invalid");
            if (worker.PluginRuntimePath is not null)
                Resolve(deploymentRoot, worker.PluginRuntimePath, "manifest_invalid");
        }

        return manifest;
    }

    /// <summary>The Worker's bytecode file, once its SHA-256 matches the manifest's.</summary>
    public static string ResolveAndVerifyBytecode(string deploymentRoot, WorkerDescriptor worker)
    {
        ArgumentNullException.ThrowIfNull(worker);
        var path = Resolve(deploymentRoot, worker.BytecodePath, "worker_path_invalid");
        if (!File.Exists(path))
            throw new WorkerProtocolException("worker_bytecode_missing", $"The bytecode of Worker '{worker.Name}' is missing.");

        string actual;
        using (var stream = File.OpenRead(path))
            actual = Convert.ToHexStringLower(SHA256.HashData(stream));
        // The hex digest is compared ignoring case, so an upper-case digest in the manifest also
        // matches.
        if (!string.Equals(actual, worker.BytecodeSha256, StringComparison.OrdinalIgnoreCase))
            throw new WorkerProtocolException("worker_bytecode_mismatch", $"The bytecode of Worker '{worker.Name}' does not match its manifest.");

        return path;
    }

    public static string ResolveResourceRoot(string deploymentRoot, WorkerDescriptor worker)
    {
        ArgumentNullException.ThrowIfNull(worker);
        return Resolve(deploymentRoot, worker.ResourceRoot, "worker_path_invalid");
    }

    /// <summary>The Worker's plug-in runtime manifest (app.runtime.json).</summary>
    public static string ResolvePluginRuntime(string deploymentRoot, WorkerDescriptor worker)
    {
        ArgumentNullException.ThrowIfNull(worker);
        var path = worker.PluginRuntimePath is null
            ? null
            : Resolve(deploymentRoot, worker.PluginRuntimePath, "worker_path_invalid");
        // A Worker without a plug-in runtime path and one whose file is absent raise the same
        // error.
        if (path is null || !File.Exists(path))
            throw new WorkerProtocolException("worker_plugin_runtime_missing", $"The plug-in runtime of Worker '{worker.Name}' is missing.");
        return path;
    }

    /// <summary>Resolves a deployment-relative path; a rooted path or one leaving the root is refused.</summary>
    private static string Resolve(string deploymentRoot, string relativePath, string code)
    {
        ArgumentException.ThrowIfNullOrEmpty(deploymentRoot);
        // Making the root absolute and trimming its trailing separator lets the prefix test below
        // append exactly one separator.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(deploymentRoot));
        if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
            throw new WorkerProtocolException(code, $"The Worker path '{relativePath}' is not relative to the deployment.");

        var path = Path.GetFullPath(Path.Combine(root, relativePath));
        // Requiring the root plus a separator refuses siblings that share a prefix: with root
        // /srv/app, /srv/app2/x fails, ../other resolves to /srv/other and fails, and . resolves
        // to the root itself and passes. The comparison is ordinal and case-sensitive.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && path != root)
            throw new WorkerProtocolException(code, $"The Worker path '{relativePath}' leaves the deployment.");
        return path;
    }
}
