using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Abstract interface for file dialog operations
    /// Abstracts Avalonia dependencies from the ViewModels layer
    /// Provides descriptive methods that abstract away file type filtering details
    /// </summary>
    public interface IFileDialogService : IService
    {
        /// <summary>
        /// Shows a file open dialog
        /// </summary>
        /// <param name="title">Dialog title</param>
        /// <param name="fileTypeFilters">List of file type filters</param>
        /// <param name="allowMultiple">Whether multiple files can be selected</param>
        /// <returns>List of selected file paths</returns>
        Task<IReadOnlyList<string>> OpenFileDialogAsync(string title, IReadOnlyList<FileTypeFilter> fileTypeFilters, bool allowMultiple = false);

        /// <summary>
        /// Shows a file save dialog
        /// </summary>
        /// <param name="title">Dialog title</param>
        /// <param name="suggestedFileName">Suggested file name</param>
        /// <param name="fileTypeFilters">List of file type filters</param>
        /// <returns>Selected file path or null if cancelled</returns>
        Task<string?> SaveFileDialogAsync(string title, string? suggestedFileName = null, IReadOnlyList<FileTypeFilter>? fileTypeFilters = null);

        /// <summary>
        /// Shows a folder selection dialog
        /// </summary>
        /// <param name="title">Dialog title</param>
        /// <param name="initialDirectory">Initial directory to show (optional)</param>
        /// <returns>Selected folder path or null if cancelled</returns>
        Task<string?> OpenFolderDialogAsync(string title, string? initialDirectory = null);
    }

    /// <summary>
    /// File type filter for file dialogs
    /// </summary>
    public class FileTypeFilter
    {
        /// <summary>
        /// Display name for the file type
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// File patterns (e.g., "*.bin", "*.txt")
        /// </summary>
        public IReadOnlyList<string> Patterns { get; set; } = new List<string>();

        /// <summary>
        /// Creates a new FileTypeFilter
        /// </summary>
        /// <param name="name">Display name</param>
        /// <param name="patterns">File patterns</param>
        public FileTypeFilter(string name, params string[] patterns)
        {
            // Name is not checked, so null or empty values are stored as given. This text becomes
            // the file type label shown in the picker.
            Name = name;
            // The params array is kept as-is, without a copy. A caller that passes its own array
            // and later changes it changes these patterns too. With no patterns given, this is an
            // empty array rather than the default list. Example: new FileTypeFilter("Binary",
            // "*.bin") gives Patterns ["*.bin"].
            Patterns = patterns;
        }
    }
}
