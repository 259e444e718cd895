/*
 * Lists script files from a personal folder as sorted menu entries, maps up to ten
 * Ctrl+Shift+digit shortcut slots to script paths, and builds the scripting API catalog. Discovery
 * yields the entries, and FindAssignedScript matches a slot's stored path against that list.
 * Stored slot assignments are passed in from outside and re-normalized on every lookup, so callers
 * can hand over raw settings data. The catalog is independent of the other two. It is built once
 * from StudioScriptApiDefinition: all types are resolved to symbols first, then properties and
 * methods are registered against them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Input;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.Studio.Automation.Scripting;

namespace Telsaren.Studio.Services.IdeScripts;

/// <summary>
/// DisplayName is the file name without extension, and FilePath is the absolute path used to
/// identify the script.
/// </summary>
internal sealed record IdeScriptMenuEntry(string DisplayName, string FilePath);

internal sealed record IdeScriptDiscoveryResult(
    IReadOnlyList<IdeScriptMenuEntry> Scripts,
    string? ErrorMessage = null);

internal sealed class IdeScriptPersonalFolderService : IIdeScriptPersonalFolderService
{
    /// <summary>
    /// A null argument falls back to the default IDE Scripts folder. The path is made absolute once
    /// here, so a relative argument resolves against the current directory at construction time.
    /// </summary>
    public IdeScriptPersonalFolderService(string? directoryPath = null)
    {
        DirectoryPath = Path.GetFullPath(directoryPath ?? StudioPaths.IdeScriptsDirectory);
    }

    public string DirectoryPath { get; }

    /// <summary>
    /// Creating a folder that already exists does nothing, so this can be called repeatedly before
    /// opening the folder.
    /// </summary>
    public string EnsureDirectory()
    {
        Directory.CreateDirectory(DirectoryPath);
        return DirectoryPath;
    }

    public IdeScriptDiscoveryResult Discover()
    {
        // A missing folder is treated as having no scripts, not as an error, so no message is
        // returned.
        if (!Directory.Exists(DirectoryPath))
            return new IdeScriptDiscoveryResult(Array.Empty<IdeScriptMenuEntry>());

        try
        {
            // Only files directly in the folder are listed, and the extension match ignores case.
            var scripts = Directory
                .EnumerateFiles(DirectoryPath, "*", SearchOption.TopDirectoryOnly)
                .Where(path => Path.GetExtension(path).Equals(".objoscript", StringComparison.OrdinalIgnoreCase))
                .Select(path =>
                {
                    var fullPath = Path.GetFullPath(path);
                    return new IdeScriptMenuEntry(Path.GetFileNameWithoutExtension(fullPath), fullPath);
                })
                .OrderBy(script => script.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(script => script.FilePath, StringComparer.Ordinal)
                .ToArray();

            return new IdeScriptDiscoveryResult(scripts);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new IdeScriptDiscoveryResult(
                Array.Empty<IdeScriptMenuEntry>(),
                $"Could not read the personal IDE Scripts folder: {ex.Message}");
        }
    }
}

internal static class IdeScriptShortcutService
{
    public const int FirstSlot = 1;
    public const int LastSlot = 10;
    /// <summary>
    /// Ten slots: 1 through 9, plus 10, which uses the 0 key.
    /// </summary>
    public const int SlotCount = LastSlot - FirstSlot + 1;

    public static bool IsValidSlot(int slot) => slot is >= FirstSlot and <= LastSlot;

    public static KeyGesture CreateGesture(int slot)
    {
        return new KeyGesture(GetKey(slot), KeyModifiers.Control | KeyModifiers.Shift);
    }

    public static string GetDisplayText(int slot, bool isMacOS)
    {
        ValidateSlot(slot);
        var prefix = isMacOS ? "⌃⇧" : "Ctrl+Shift+";
        // Slot 10 displays as 0, for example "Ctrl+Shift+0" or "⌃⇧0".
        return $"{prefix}{GetDigit(slot)}";
    }

    public static bool TryGetSlot(Key key, KeyModifiers modifiers, out int slot)
    {
        slot = 0;
        // Modifiers must match exactly, so adding Alt or Meta to Ctrl+Shift is not a shortcut.
        if (modifiers != (KeyModifiers.Control | KeyModifiers.Shift))
            return false;

        // Mirrors GetKey: D0 maps back to slot 10, and any non-digit key yields 0.
        slot = key switch
        {
            Key.D1 => 1,
            Key.D2 => 2,
            Key.D3 => 3,
            Key.D4 => 4,
            Key.D5 => 5,
            Key.D6 => 6,
            Key.D7 => 7,
            Key.D8 => 8,
            Key.D9 => 9,
            Key.D0 => 10,
            _ => 0
        };
        // On false, slot is left at 0.
        return slot != 0;
    }

    /// <summary>
    /// Returns a new dictionary with invalid slots, unnormalizable paths and duplicate paths
    /// dropped; null input gives an empty one. Slots are visited in ascending order, so when two
    /// slots share a path the lower one wins, e.g. {3: "a", 1: "a"} becomes {1: "a"}.
    /// </summary>
    public static Dictionary<int, string> NormalizeAssignments(
        IReadOnlyDictionary<int, string>? assignments)
    {
        var normalized = new Dictionary<int, string>();
        if (assignments == null)
            return normalized;

        foreach (var (slot, path) in assignments.OrderBy(item => item.Key))
        {
            if (!IsValidSlot(slot)
                || !FilePathIdentity.TryNormalize(path, out var normalizedPath)
                || normalized.Values.Any(existing =>
                    string.Equals(existing, normalizedPath, FilePathIdentity.Comparison)))
            {
                continue;
            }

            normalized[slot] = normalizedPath;
        }

        return normalized;
    }

    /// <summary>
    /// Returns null if the query path cannot be normalized or is not assigned. After normalization
    /// each path appears at most once, so at most one slot can match.
    /// </summary>
    public static int? FindSlot(IReadOnlyDictionary<int, string>? assignments, string scriptPath)
    {
        if (!FilePathIdentity.TryNormalize(scriptPath, out var normalizedPath))
            return null;

        foreach (var (slot, assignedPath) in NormalizeAssignments(assignments))
        {
            if (string.Equals(assignedPath, normalizedPath, FilePathIdentity.Comparison))
                return slot;
        }

        return null;
    }

    public static IdeScriptMenuEntry? FindAssignedScript(
        int slot,
        IReadOnlyDictionary<int, string>? assignments,
        IReadOnlyList<IdeScriptMenuEntry> scripts)
    {
        // An out-of-range slot throws rather than returning null.
        ValidateSlot(slot);
        if (!NormalizeAssignments(assignments).TryGetValue(slot, out var assignedPath))
            return null;

        // Yields null when the assigned file is no longer among the discovered scripts, for
        // example after it was deleted or renamed.
        return scripts.FirstOrDefault(script =>
            FilePathIdentity.AreEqual(script.FilePath, assignedPath));
    }

    private static Key GetKey(int slot)
    {
        ValidateSlot(slot);
        return slot switch
        {
            1 => Key.D1,
            2 => Key.D2,
            3 => Key.D3,
            4 => Key.D4,
            5 => Key.D5,
            6 => Key.D6,
            7 => Key.D7,
            8 => Key.D8,
            9 => Key.D9,
            10 => Key.D0,
            _ => throw new ArgumentOutOfRangeException(nameof(slot))
        };
    }

    private static int GetDigit(int slot)
    {
        ValidateSlot(slot);
        return slot == 10 ? 0 : slot;
    }

    private static void ValidateSlot(int slot)
    {
        if (!IsValidSlot(slot))
        {
            throw new ArgumentOutOfRangeException(
                nameof(slot),
                slot,
                $"IDE Script shortcut slots run from {FirstSlot} to {LastSlot}.");
        }
    }
}

internal static class StudioScriptCatalogFactory
{
    /// <summary>
    /// Built once on first access, even under concurrent access. With this mode, a failure in
    /// CreateCore is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<BuiltInApiCatalog> CatalogValue =
        new(CreateCore, LazyThreadSafetyMode.ExecutionAndPublication);

    public static BuiltInApiCatalog Catalog => CatalogValue.Value;

    private static BuiltInApiCatalog CreateCore()
    {
        return StdLibMetadata.CreateStudioScriptCatalog(RegisterStudioApi);
    }

    private static void RegisterStudioApi(BuiltInTypeRegistry registry)
    {
        // Any definition issue fails the whole catalog, with all issues joined into one message.
        var issues = StudioScriptApiDefinition.Validate();
        if (!issues.IsEmpty)
        {
            throw new InvalidOperationException(
                "Studio Scripting API definition is invalid: " + string.Join("; ", issues));
        }

        var typeDefinitions = StudioScriptApiDefinition.Types
            .ToDictionary(type => type.Name, StringComparer.OrdinalIgnoreCase);
        var typeSymbols = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);

        // A trailing "()" marks an array and is resolved recursively, so "Item()" is an array of
        // Item. Void and built-in names come before defined types. A defined type's base is
        // resolved, and therefore created, before the type itself.
        TypeSymbol ResolveType(string typeName)
        {
            if (typeName.EndsWith("()", StringComparison.Ordinal))
            {
                return TypeSymbol.ArrayOf(
                    ResolveType(typeName[..^2]));
            }

            if (typeName.Equals("Void", StringComparison.OrdinalIgnoreCase))
                return TypeSymbol.Void;

            var builtIn = TypeSymbol.FromBuiltInName(typeName);
            if (builtIn != null)
                return builtIn;

            if (typeSymbols.TryGetValue(typeName, out var existing))
                return existing;

            if (!typeDefinitions.TryGetValue(typeName, out var definition))
                throw new InvalidOperationException($"Unknown Studio Scripting API type '{typeName}'.");

            var baseType = string.IsNullOrEmpty(definition.BaseTypeName)
                ? TypeSymbol.Object
                : ResolveType(definition.BaseTypeName);
            var created = new TypeSymbol(typeName, baseType, false);
            // Caching makes every later reference to this name return the same symbol instance.
            typeSymbols.Add(typeName, created);
            return created;
        }

        // All types are resolved before any member is registered, so member signatures can refer
        // to types declared later in the list.
        foreach (var type in StudioScriptApiDefinition.Types)
        {
            ResolveType(type.Name);
            registry.EnsureType(type.Name);
            registry.SetTypeBaseName(type.Name, type.BaseTypeName);
        }

        foreach (var member in StudioScriptApiDefinition.Members)
        {
            var returnType = ResolveType(member.ReturnTypeName);
            if (member.Kind is StudioScriptApiMemberKind.Property
                or StudioScriptApiMemberKind.SharedProperty)
            {
                registry.RegisterProperty(
                    member.OwnerType,
                    member.Name,
                    returnType,
                    member.IsReadOnly,
                    member.IsShared,
                    member.Description);
            }
            else
            {
                registry.RegisterMethod(
                    member.OwnerType,
                    member.Name,
                    member.Parameters
                        .Select(parameter => new ParameterDescriptor
                        {
                            Name = parameter.Name,
                            Type = ResolveType(parameter.TypeName),
                            DeclaredTypeName = parameter.TypeName.EndsWith("()", StringComparison.Ordinal)
                                ? parameter.TypeName[..^2]
                                : parameter.TypeName,
                            IsArray = parameter.TypeName.EndsWith("()", StringComparison.Ordinal),
                            IsOptional = parameter.IsOptional,
                            DefaultValue = parameter.DefaultValue
                        })
                        .ToList(),
                    returnType,
                    member.IsShared,
                    member.Description,
                    member.ReturnTypeName);
            }
        }
    }
}
