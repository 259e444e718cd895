/*
 * Builds a throwaway worker deployment in a temporary directory and checks how WorkerDeployment
 * loads its manifest and resolves a worker's files. Deploy writes bytecode and a manifest whose
 * recorded hash and paths can be made to disagree with what is on disk, so that each refusal code
 * can be provoked.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.WorkerProtocol;

namespace Telsaren.WorkerProtocol.Tests;

public sealed class WorkerDeploymentTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, deleted recursively on Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("telsaren-workers-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private WorkerDescriptor Deploy(byte[] bytecode, string bytecodePath = "Workers/k1/app.objoc", byte[]? recordedBytes = null)
    {
        Directory.CreateDirectory(Path.Combine(_root, "Workers", "k1"));
        // The bytes always land at Workers/k1/app.objoc, whatever path the descriptor records.
        File.WriteAllBytes(Path.Combine(_root, "Workers", "k1", "app.objoc"), bytecode);
        // The recorded hash is the lowercase hex SHA-256 of recordedBytes when given and of the
        // written bytes otherwise, so passing different bytes makes verification fail.
        var worker = new WorkerDescriptor("p1", "Indexer", "indexer", bytecodePath, "Workers/k1",
            Convert.ToHexStringLower(SHA256.HashData(recordedBytes ?? bytecode)));
        File.WriteAllBytes(Path.Combine(_root, WorkerDeployment.ManifestRelativePath),
            JsonSerializer.SerializeToUtf8Bytes(new WorkerManifest { Workers = [worker] }, WorkerProtocolJsonContext.Default.WorkerManifest));
        return worker;
    }

    [Fact]
    public void DeployedWorkerIsFoundAndItsBytecodeVerified()
    {
        Deploy([1, 2, 3]);

        var worker = Assert.Single(WorkerDeployment.LoadManifest(_root).Workers);

        Assert.Equal(Path.Combine(_root, "Workers", "k1", "app.objoc"), WorkerDeployment.ResolveAndVerifyBytecode(_root, worker));
        Assert.Equal(Path.Combine(_root, "Workers", "k1"), WorkerDeployment.ResolveResourceRoot(_root, worker));
    }

    [Fact]
    public void MissingManifestAndChangedBytecodeAreRefusedWithTheirCodes()
    {
        // This runs before Deploy, when no manifest exists yet.
        Assert.Equal("manifest_missing", Assert.Throws<WorkerProtocolException>(() => WorkerDeployment.LoadManifest(_root)).Code);

        var worker = Deploy([1, 2, 3], recordedBytes: [1, 2, 4]);

        Assert.Equal("worker_bytecode_mismatch",
            Assert.Throws<WorkerProtocolException>(() => WorkerDeployment.ResolveAndVerifyBytecode(_root, worker)).Code);
        // No plugin runtime is deployed, so resolving one fails.
        Assert.Equal("worker_plugin_runtime_missing",
            Assert.Throws<WorkerProtocolException>(() => WorkerDeployment.ResolvePluginRuntime(_root, worker)).Code);
    }

    [Fact]
    public void ManifestNamingAPathOutsideTheDeploymentIsRefused()
    {
        Deploy([1], bytecodePath: "../elsewhere/app.objoc");

        // The escaping path is refused when the manifest is loaded, before any worker is resolved.
        Assert.Equal("manifest_invalid", Assert.Throws<WorkerProtocolException>(() => WorkerDeployment.LoadManifest(_root)).Code);
    }
}
