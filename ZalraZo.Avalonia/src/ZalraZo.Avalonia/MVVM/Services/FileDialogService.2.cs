using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for handling file dialog operations.
/// </summary>
public interface IFileDialogService : IService
{
    /// <summary>
    /// Returns a list, not a single path, whatever allowMultiple is set to.
    /// </summary>
    Task<IReadOnlyList<string>> OpenFileDialogAsync(
        string title,
        IReadOnlyList<FileTypeFilter> fileTypeFilters,
        bool allowMultiple = false);

    /// <summary>
    /// The result is nullable, so callers must check it before using the path.
    /// </summary>
    Task<string?> SaveFileDialogAsync(
        string title,
        string? suggestedFileName = null,
        IReadOnlyList<FileTypeFilter>? fileTypeFilters = null);

    Task<string?> OpenFolderDialogAsync(string title, string? initialDirectory = null);
}
