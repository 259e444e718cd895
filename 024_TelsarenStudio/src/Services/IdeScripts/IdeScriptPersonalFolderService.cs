/*
 * Declares the personal IDE scripts folder service, which exposes a directory path, an
 * EnsureDirectory call that returns a string, and discovery. Also declares a delegate that
 * compiles one named source against a built-in API catalog.
 */
using System.Security.Cryptography;
using Telsaren.Compiler;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.IdeScripts;

/// <summary>
/// Owns the global Personal IDE Scripts directory.
/// </summary>
internal interface IIdeScriptPersonalFolderService
{
    string DirectoryPath { get; }
    string EnsureDirectory();
    IdeScriptDiscoveryResult Discover();
}

internal delegate Task<MultiFileCompiler.CompileResult> IdeScriptCompiler(
    string sourceName,
    string source,
    IBuiltInApiCatalog catalog,
    CancellationToken cancellationToken);
