/*
 * Wraps an Avalonia storage provider behind the picker-dialog interface, and keeps the folder of
 * the last pick for each picker purpose so a later picker can start there. RememberSelection
 * stores that folder. TryResolveStartLocationAsync reads it back and checks it still exists before
 * turning it into a storage folder; it returns null on any miss or error.
 */
using Avalonia.Platform.Storage;

namespace Telsaren.Studio.Services;

public sealed class StorageProviderFilePickers : IFilePickerDialogs
{
    private readonly IStorageProvider _provider;

    public StorageProviderFilePickers(IStorageProvider provider) => _provider = provider;

    public Task<IReadOnlyList<IStorageFile>> OpenFilePickerAsync(FilePickerOpenOptions options)
        => _provider.OpenFilePickerAsync(options);

    public Task<IStorageFolder?> TryGetFolderFromPathAsync(string path)
        => _provider.TryGetFolderFromPathAsync(path);
}

public sealed class FilePickerFolderHistory
{
    /// <summary>
    /// Holds one folder per purpose; a later selection overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<FilePickerPurpose, string> _folders = new();

    public string? GetLastFolder(FilePickerPurpose purpose)
        => _folders.TryGetValue(purpose, out var folder) ? folder : null;

    public async Task<IStorageFolder?> TryResolveStartLocationAsync(
        IFilePickerDialogs dialogs,
        FilePickerPurpose purpose)
    {
        var lastFolder = GetLastFolder(purpose);
        if (lastFolder is null)
            return null;

        try
        {
            // Checking the disk first skips folders deleted since they were remembered.
            if (!Directory.Exists(lastFolder))
                return null;

            return await dialogs.TryGetFolderFromPathAsync(lastFolder);
        }
        catch
        {
            // Any exception gives the same null as having no remembered folder.
            return null;
        }
    }

    public void RememberSelection(
        FilePickerPurpose purpose,
        IReadOnlyList<IStorageItem>? items)
    {
        if (items is null || items.Count == 0)
            return;

        // Only the first usable item counts; picking C:\a\b.txt then D:\c.txt stores C:\a.
        foreach (var item in items)
        {
            var path = item.TryGetLocalPath();
            // Items with no rooted local path are skipped.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                continue;

            var folder = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(folder))
                continue;

            _folders[purpose] = folder;
            return;
        }
    }
}
