/*
 * Supplies small bitmaps for file-list entries: an icon per file extension, a default file or
 * folder icon, and a parent-directory icon. GetIconForExtensionAsync normalizes the extension and
 * checks a static cache shared by every instance. On a miss it tries the Windows shell icon (on
 * Windows only), then a named asset, then a category asset, and caches any non-null result; if all
 * fail it returns the default file icon. Default and parent icons are built lazily, once per
 * instance, under locks. Asset loading and drawing run on the Avalonia UI thread through
 * EnsureOnUiThread, which blocks a background caller until the UI thread has done the work.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

using IOPath = System.IO.Path;

namespace ZalraZo.Avalonia.MVVM.Services
{
    public class FileIconService : IFileIconService, IService
    {
        /// <summary>
        /// Guards _parentDirectoryIcon; it is always taken before _defaultIconLock, never after it.
        /// </summary>
        private readonly object _parentIconLock = new();
        /// <summary>
        /// A single lock guards both _defaultFolderIcon and _defaultFileIcon.
        /// </summary>
        private readonly object _defaultIconLock = new();

        private const int DefaultIconSize = 16;
        /// <summary>
        /// Tried in order, and the first asset that exists and decodes becomes the default folder
        /// icon.
        /// </summary>
        private static readonly string[] FolderIconAssetPaths = new[]
        {
            "avares://ZalraZo.Avalonia/Assets/Folder4.png",
            "avares://ZalraZo.Avalonia/Assets/open-folder.png",
            "avares://ZalraZo.Avalonia/Assets/Folder1.png"
        };
        private const string ParentDirectoryIconAssetPath = "avares://ZalraZo.Avalonia/Assets/arrow_up2.png";

        /// <summary>
        /// Keyed by lowercased, dot-prefixed extension such as ".txt". No code here removes
        /// entries, and null results are never stored, so a miss is retried on every call.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _iconCache = new();
        private static readonly object _cacheLock = new();

        // Windows-specific constants for icon extraction
        private const uint SHGFI_ICON = 0x000000100;
        /// <summary>
        /// Makes the shell use the given attribute and extension instead of opening a real file.
        /// </summary>
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint SHGFI_SMALLICON = 0x000000001;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Field order and the 260/80 character buffers must match the native Unicode struct, or
        /// the marshalled size passed to SHGetFileInfo is wrong.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Per-instance lazy icons, assigned once under a lock and then returned from the fast path
        /// without locking.
        /// </summary>
        private Bitmap? _defaultFolderIcon;
        private Bitmap? _defaultFileIcon;
        private Bitmap? _parentDirectoryIcon;

        public string ServiceName => "File Icon Service";

        /// <summary>
        /// Example: "TXT" becomes ".txt" before lookup. The cache lock is released during loading,
        /// so two concurrent misses can both build an icon, and the later write replaces the
        /// earlier cache entry.
        /// </summary>
        public async Task<Bitmap?> GetIconForExtensionAsync(string extension)
        {
            // Null or empty input gets the default file icon, which is not cached under any key.
            if (string.IsNullOrEmpty(extension))
                return GetDefaultIcon(false);

            extension = extension.ToLowerInvariant();
            if (!extension.StartsWith("."))
                extension = "." + extension;

            // Check cache first
            lock (_cacheLock)
            {
                if (_iconCache.TryGetValue(extension, out var cachedIcon))
                    return cachedIcon;
            }

            Bitmap? icon = null;

            // Try Windows system icons first
            if (OperatingSystem.IsWindows())
            {
                icon = GetSystemIconForExtensionWindows(extension);
            }

            // Fallback to asset-based icons
            if (icon == null)
            {
                icon = await GetIconForFileTypeAsync(extension);
            }

            // Cache the result
            lock (_cacheLock)
            {
                if (icon != null)
                    _iconCache[extension] = icon;
            }

            // A fallback default is returned but not cached, so the next call for this extension
            // walks the whole chain again.
            return icon ?? GetDefaultIcon(false);
        }

        public Bitmap? GetDefaultIcon(bool isDirectory = false)
        {
            // Bitmap creation and asset loading are pushed to the UI thread even when called from
            // a worker.
            return EnsureOnUiThread(() => GetDefaultIconOnUiThread(isDirectory));
        }

        public Bitmap? GetParentDirectoryIcon()
        {
            return EnsureOnUiThread(GetParentDirectoryIconOnUiThread);
        }

        private Bitmap? GetDefaultIconOnUiThread(bool isDirectory)
        {
            if (isDirectory)
            {
                if (_defaultFolderIcon != null)
                    return _defaultFolderIcon;

                // Double-checked locking: the second null check stops a thread that waited on the
                // lock from building a second icon.
                lock (_defaultIconLock)
                {
                    if (_defaultFolderIcon != null)
                        return _defaultFolderIcon;

                    foreach (var path in FolderIconAssetPaths)
                    {
                        var icon = TryLoadBitmapFromAsset(path);
                        if (icon != null)
                        {
                            _defaultFolderIcon = icon;
                            return _defaultFolderIcon;
                        }
                    }

                    // Reached only when none of the folder assets loaded; the drawn icon is stored
                    // like an asset one.
                    _defaultFolderIcon = CreateColoredFolderIcon();
                    return _defaultFolderIcon;
                }
            }
            else
            {
                if (_defaultFileIcon != null)
                    return _defaultFileIcon;

                lock (_defaultIconLock)
                {
                    if (_defaultFileIcon != null)
                        return _defaultFileIcon;

                    _defaultFileIcon = CreateColoredFileIcon();
                    return _defaultFileIcon;
                }
            }
        }

        private Bitmap? GetParentDirectoryIconOnUiThread()
        {
            if (_parentDirectoryIcon != null)
                return _parentDirectoryIcon;

            lock (_parentIconLock)
            {
                if (_parentDirectoryIcon != null)
                    return _parentDirectoryIcon;

                // Calls the UI-thread variant directly because this already runs on the UI thread.
                // If the arrow asset fails, the parent icon reuses the default folder bitmap
                // instance.
                _parentDirectoryIcon = TryLoadBitmapFromAsset(ParentDirectoryIconAssetPath) ??
                                       GetDefaultIconOnUiThread(true);
                return _parentDirectoryIcon;
            }
        }

        private Bitmap CreateColoredFolderIcon()
        {
            // 16x16 pixels at 96 DPI, so one drawing unit equals one pixel.
            var renderTarget = new RenderTargetBitmap(new PixelSize(DefaultIconSize, DefaultIconSize), new Vector(96, 96));
            using var context = renderTarget.CreateDrawingContext();

            // Folder with orange color
            var orangeBrush = Color.FromArgb(255, 255, 193, 7);
            var darkOrangeBrush = Color.FromArgb(255, 255, 152, 0);

            // Draw folder outline and fill
            var folderRect = new Rect(1, 4, 14, 11);
            var tabRect = new Rect(1, 2, 6, 3);

            context.FillRectangle(new SolidColorBrush(orangeBrush), folderRect);
            context.DrawRectangle(new Pen(new SolidColorBrush(darkOrangeBrush), 1), folderRect);

            context.FillRectangle(new SolidColorBrush(orangeBrush), tabRect);
            context.DrawRectangle(new Pen(new SolidColorBrush(darkOrangeBrush), 1), tabRect);

            // The using declaration disposes the context when the method exits, finishing the
            // drawing before the caller uses the bitmap.
            return renderTarget;
        }

        private Bitmap CreateColoredFileIcon()
        {
            var renderTarget = new RenderTargetBitmap(new PixelSize(DefaultIconSize, DefaultIconSize), new Vector(96, 96));
            using var context = renderTarget.CreateDrawingContext();

            // File with gray color
            var grayBrush = Color.FromArgb(255, 96, 125, 139);
            var darkGrayBrush = Color.FromArgb(255, 69, 90, 100);
            var whiteBrush = Color.FromArgb(255, 255, 255, 255);

            // Draw file rectangle
            var fileRect = new Rect(2, 1, 12, 14);
            context.FillRectangle(new SolidColorBrush(grayBrush), fileRect);
            context.DrawRectangle(new Pen(new SolidColorBrush(darkGrayBrush), 1), fileRect);

            // Draw file lines
            var linePen = new Pen(new SolidColorBrush(whiteBrush), 1);
            // Three white text lines at y 5, 8 and 11, each from x 4 to x 12, stay inside the page
            // border.
            context.DrawLine(linePen, new Point(4, 5), new Point(12, 5));
            context.DrawLine(linePen, new Point(4, 8), new Point(12, 8));
            context.DrawLine(linePen, new Point(4, 11), new Point(12, 11));

            return renderTarget;
        }

        private async Task<Bitmap?> GetIconForFileTypeAsync(string extension)
        {
            // Task.Run moves work off the caller, but both lookups then block this pool thread on
            // EnsureOnUiThread. Any exception becomes null, so the caller falls back to the
            // default file icon.
            return await Task.Run(() =>
            {
                try
                {
                    var iconName = GetIconNameForExtension(extension);
                    var icon = LoadIconFromAssets(iconName);

                    // Fallback to category-based icons
                    if (icon == null)
                    {
                        icon = GetCategoryIcon(extension);
                    }

                    return icon;
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// The caller guards this with OperatingSystem.IsWindows, matching the platform attribute.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private Bitmap? GetSystemIconForExtensionWindows(string extension)
        {
            try
            {
                uint flags = SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SHGFI_SMALLICON;

                var fileInfo = new SHFILEINFO();
                // ChangeExtension("dummy", ".txt") yields "dummy.txt"; with USEFILEATTRIBUTES that
                // file does not need to exist.
                var result = SHGetFileInfo(
                    IOPath.ChangeExtension("dummy", extension),
                    FILE_ATTRIBUTE_NORMAL,
                    ref fileInfo,
                    (uint)Marshal.SizeOf(fileInfo),
                    flags);

                // A zero return or an empty icon handle means the shell had no icon, and the
                // caller moves on to assets.
                if (result == IntPtr.Zero || fileInfo.hIcon == IntPtr.Zero)
                    return null;

                // The finally destroys the HICON returned by SHGetFileInfo whether or not
                // conversion succeeds; Icon.FromHandle does not take ownership of it.
                try
                {
                    using var iconHandle = System.Drawing.Icon.FromHandle(fileInfo.hIcon);
                    using var bitmap = iconHandle.ToBitmap();

                    // Convert to Avalonia bitmap
                    using var stream = new MemoryStream();
                    // The PNG round-trip through memory converts a System.Drawing bitmap into an
                    // Avalonia bitmap. Resetting Position lets the decoder read from the first
                    // byte.
                    bitmap.Save(stream, ImageFormat.Png);
                    stream.Position = 0;

                    return new Bitmap(stream);
                }
                finally
                {
                    DestroyIcon(fileInfo.hIcon);
                }
            }
            catch
            {
                return null;
            }
        }

        private string GetIconNameForExtension(string extension)
        {
            // Lowercasing repeats the public method's normalization so direct callers still match.
            // Example: ".jpeg" gives "image-file", and any unlisted extension gives
            // "generic-file".
            return extension.ToLowerInvariant() switch
            {
                ".txt" or ".log" => "text-file",
                ".pdf" => "pdf-file",
                ".doc" or ".docx" => "word-file",
                ".xls" or ".xlsx" => "excel-file",
                ".ppt" or ".pptx" => "powerpoint-file",
                ".zip" or ".rar" or ".7z" => "archive-file",
                ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" => "image-file",
                ".mp3" or ".wav" or ".flac" => "audio-file",
                ".mp4" or ".mkv" or ".avi" => "video-file",
                ".ralnevan" => "ralnevan-data-file",
                ".usf" => "usf-data-file",
                ".sts" => "protocol-file",
                ".ini" or ".cfg" => "config-file",
                ".msi" or ".exe" => "executable-file",
                ".dll" => "library-file",
                _ => "generic-file"
            };
        }

        private Bitmap? LoadIconFromAssets(string iconName)
        {
            // A missing asset and a load exception both give null, which sends the caller on to
            // the category lookup.
            return EnsureOnUiThread(() =>
            {
                try
                {
                    var assetUri = new Uri($"avares://ZalraZo.Avalonia/Assets/Icons/{iconName}.png");
                    if (AssetLoader.Exists(assetUri))
                    {
                        using var stream = AssetLoader.Open(assetUri);
                        return new Bitmap(stream);
                    }
                }
                catch
                {
                    return null;
                }

                return null;
            });
        }

        private Bitmap? GetCategoryIcon(string extension)
        {
            return EnsureOnUiThread(() =>
            {
                // Example: ".md" has no named icon here but maps to the "document" category.
                var category = GetFileCategory(extension);
                try
                {
                    var assetUri = new Uri($"avares://ZalraZo.Avalonia/Assets/Icons/categories/{category}.png");
                    if (AssetLoader.Exists(assetUri))
                    {
                        using var stream = AssetLoader.Open(assetUri);
                        return new Bitmap(stream);
                    }
                }
                catch
                {
                    // Fall back to the unknown icon if loading the category icon fails
                    return LoadIconFromAssets("unknown");
                }

                return null;
            });
        }

        private string GetFileCategory(string extension)
        {
            var ext = extension.ToLowerInvariant();

            // Checked top to bottom, and the first list containing the extension wins. Example:
            // ".svg" maps to "image" and ".sts" to "data"; anything unlisted maps to "generic".
            return ext switch
            {
                _ when new[] { ".txt", ".log", ".md", ".rtf" }.Contains(ext) => "document",
                _ when new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".svg" }.Contains(ext) => "image",
                _ when new[] { ".mp3", ".wav", ".flac", ".aac" }.Contains(ext) => "audio",
                _ when new[] { ".mp4", ".avi", ".mkv", ".mov" }.Contains(ext) => "video",
                _ when new[] { ".zip", ".rar", ".7z", ".tar", ".gz" }.Contains(ext) => "archive",
                _ when new[] { ".exe", ".msi", ".app", ".deb", ".rpm" }.Contains(ext) => "executable",
                _ when new[] { ".ralnevan", ".usf", ".sts" }.Contains(ext) => "data",
                _ => "generic"
            };
        }

        private Bitmap? TryLoadBitmapFromAsset(string assetPath)
        {
            // A malformed URI, a missing asset or a decode failure all return null and are never
            // thrown.
            try
            {
                var assetUri = new Uri(assetPath);
                if (AssetLoader.Exists(assetUri))
                {
                    using var stream = AssetLoader.Open(assetUri);
                    return new Bitmap(stream);
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        private T EnsureOnUiThread<T>(Func<T> action)
        {
            // On the UI thread the work runs inline, which also lets nested calls reuse the
            // current thread.
            if (Dispatcher.UIThread.CheckAccess())
                return action();

            // Queues the work on the UI thread and blocks until it finishes; an exception thrown
            // by action is rethrown here.
            return Dispatcher.UIThread.InvokeAsync(action).GetAwaiter().GetResult();
        }
    }
}
