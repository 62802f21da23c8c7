/*
 * Shows the platform's open-file, save-file and folder pickers through the StorageProvider of the
 * desktop main window's TopLevel, and turns the picked storage items into local file-system paths.
 * Each public method first resolves the TopLevel through GetTopLevel. If there is no classic
 * desktop lifetime or no storage provider, it returns an empty list or null without showing a
 * picker. FileTypeFilter objects are mapped to Avalonia FilePickerFileType lists before they reach
 * the pickers.
 */
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Avalonia implementation of file dialog service using TopLevel and StorageProvider
    /// This service lives in the UI layer and provides descriptive methods that abstract away file type filtering details
    /// </summary>
    public class FileDialogService : IFileDialogService
    {
        /// <inheritdoc />
        public string ServiceName => "File Dialog Service";

        /// <inheritdoc />
        public async Task<IReadOnlyList<string>> OpenFileDialogAsync(
            string title,
            IReadOnlyList<FileTypeFilter> fileTypeFilters,
            bool allowMultiple = false)
        {
            var topLevel = GetTopLevel();
            // With no desktop main window or storage provider, this returns an empty list rather
            // than null, so callers handle it the same way as a pick with nothing chosen.
            if (topLevel?.StorageProvider == null)
            {
                return new List<string>();
            }

            var options = new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = allowMultiple,
                FileTypeFilter = ConvertToAvaloniaFileTypes(fileTypeFilters)
            };

            var result = await topLevel.StorageProvider.OpenFilePickerAsync(options);
            // Each picked item's URI becomes a local path, so an empty pick gives an empty list.
            return result.Select(f => f.Path.LocalPath).ToList();
        }

        /// <inheritdoc />
        public async Task<string?> SaveFileDialogAsync(
            string title,
            string? suggestedFileName = null,
            IReadOnlyList<FileTypeFilter>? fileTypeFilters = null)
        {
            var topLevel = GetTopLevel();
            if (topLevel?.StorageProvider == null)
            {
                return null;
            }

            // A null fileTypeFilters leaves FileTypeChoices null, so no type choices are passed to
            // the picker.
            var options = new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedFileName,
                FileTypeChoices = fileTypeFilters != null ? ConvertToAvaloniaFileTypes(fileTypeFilters) : null
            };

            var result = await topLevel.StorageProvider.SaveFilePickerAsync(options);
            // A null pick result stays null; otherwise its URI is turned into a local path.
            return result?.Path.LocalPath;
        }

        /// <inheritdoc />
        public async Task<string?> OpenFolderDialogAsync(
            string title,
            string? initialDirectory = null)
        {
            var topLevel = GetTopLevel();
            if (topLevel?.StorageProvider == null)
            {
                return null;
            }

            var options = new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false
            };

            // Set initial directory if provided
            if (!string.IsNullOrWhiteSpace(initialDirectory) && System.IO.Directory.Exists(initialDirectory))
            {
                // The Uri constructor or the folder lookup can throw, so failures are swallowed
                // and the picker opens without a suggested start location.
                try
                {
                    // An absolute path such as C:\Data becomes a file URI; a relative path makes
                    // the Uri constructor throw, and the catch below handles it.
                    var folder = await topLevel.StorageProvider.TryGetFolderFromPathAsync(new System.Uri(initialDirectory));
                    if (folder != null)
                    {
                        options.SuggestedStartLocation = folder;
                    }
                }
                catch (System.Exception)
                {
                    // If we can't set initial directory, just continue without it
                }
            }

            var result = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
            // AllowMultiple is false, so only the first folder is used; an empty result gives
            // null.
            return result.FirstOrDefault()?.Path.LocalPath;
        }

        /// <summary>
        /// Gets the TopLevel from the application's main window
        /// </summary>
        private TopLevel? GetTopLevel()
        {
            if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // TopLevel.GetTopLevel returns null when MainWindow is null, and the callers' null
                // checks then skip the picker.
                return TopLevel.GetTopLevel(desktop.MainWindow);
            }
            return null;
        }

        /// <summary>
        /// Converts FileTypeFilter to Avalonia FilePickerFileType
        /// </summary>
        private IReadOnlyList<FilePickerFileType> ConvertToAvaloniaFileTypes(IReadOnlyList<FileTypeFilter> filters)
        {
            // Each filter keeps its display name and pattern list as given, so an empty filter
            // list gives no file types.
            return filters.Select(filter => new FilePickerFileType(filter.Name)
            {
                Patterns = filter.Patterns
            }).ToList();
        }
    }
}
