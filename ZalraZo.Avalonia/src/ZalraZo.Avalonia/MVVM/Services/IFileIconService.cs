using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;
using System.Drawing.Drawing2D;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for retrieving system file icons.
/// </summary>
public interface IFileIconService : IService
{
    /// <summary>
    /// Gets the system icon for a file or folder based on extension.
    /// This includes icons for images, videos, documents, code files, and more.
    /// </summary>
    /// <param name="extension">The file extension (e.g., ".png", ".pdf", ".mp4") or empty for folders.</param>
    /// <returns>The proper system icon bitmap for the file type.</returns>
    Task<Bitmap> GetIconForExtensionAsync(string extension);

    /// <summary>
    /// Gets a default generic icon when system icon retrieval fails.
    /// </summary>
    Bitmap GetDefaultIcon(bool isDirectory = false);

    /// <summary>
    /// Gets the system "folder_up" icon for parent directory navigation.
    /// </summary>
    /// <returns>The folder_up icon bitmap.</returns>
    Bitmap GetParentDirectoryIcon();
}
