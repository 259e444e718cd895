/*
 * Names the reasons for picking files, and abstracts opening a file picker and resolving a path to
 * a storage folder. Resolving a path returns null when no folder is found.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Telsaren.Studio.Services;

public enum FilePickerPurpose
{
    ImageAssets,
    ApplicationIcons
}

public interface IFilePickerDialogs
{
    Task<IReadOnlyList<IStorageFile>> OpenFilePickerAsync(FilePickerOpenOptions options);
    Task<IStorageFolder?> TryGetFolderFromPathAsync(string path);
}
