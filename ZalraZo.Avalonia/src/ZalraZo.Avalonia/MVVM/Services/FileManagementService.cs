using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using ZalraZo.Avalonia.MVVM.Models.FileManagement;
using ZalraZo.Avalonia.MVVM.Services.Instrument;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Service for managing file operations and directory navigation
    /// </summary>
    public class FileManagementService : IFileManagementService, IService
    {
        private readonly IConnectionService _connectionService;
        private readonly IFileIconService _fileIconService;
        private readonly IConfigurationService _configurationService;
        private string _localCurrentDirectory;
        private string _remoteCurrentDirectory;

        // Pseudo path that represents the computer's drive roots; the drives are listed there
        // instead of the contents of a directory.
        private const string LocalDrivesRootPath = "drives://";

        public string ServiceName => "File Management Service";

        /// <summary>
        /// A path that differs only in letter case from the current one counts as no change:
        /// nothing is persisted and no event is raised. Null is stored as an empty string.
        /// </summary>
        public string LocalCurrentDirectory
        {
            get => _localCurrentDirectory;
            set
            {
                var normalized = value ?? string.Empty;
                if (string.Equals(_localCurrentDirectory, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var previous = _localCurrentDirectory;
                // The field is updated before persistence and the event, so handlers that read
                // LocalCurrentDirectory see the new path.
                _localCurrentDirectory = normalized;

                // Remember the last local folder across restarts so the app starts where you left off.
                // The drives root ("drives://" pseudo-path) is stored as an empty value.
                QueuePersistLastLocalDirectory(normalized);

                OnLocalDirectoryChanged(new DirectoryChangedEventArgs
                {
                    NewPath = normalized,
                    PreviousPath = previous,
                    IsLocal = true
                });
            }
        }

        /// <summary>
        /// Unlike the local path, every set raises RemoteDirectoryChanged, even with the same
        /// value, and nothing is persisted here.
        /// </summary>
        public string RemoteCurrentDirectory
        {
            get => _remoteCurrentDirectory;
            set
            {
                string? previous = _remoteCurrentDirectory;
                _remoteCurrentDirectory = value;
                OnRemoteDirectoryChanged(new DirectoryChangedEventArgs
                {
                    NewPath = value,
                    PreviousPath = previous,
                    IsLocal = false
                });
            }
        }

        public event EventHandler<DirectoryChangedEventArgs>? LocalDirectoryChanged;
        public event EventHandler<DirectoryChangedEventArgs>? RemoteDirectoryChanged;

        // Default remote root directory - will be set based on detected OS
        private string _remoteRootDirectory = "/media/tem/temdata/";

        // Initial remote directory when connection was established
        private string _initialRemoteDirectory = string.Empty;

        public FileManagementService(IConnectionService connectionService, IFileIconService fileIconService, IConfigurationService configurationService)
        {
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            _fileIconService = fileIconService ?? throw new ArgumentNullException(nameof(fileIconService));
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));

            // Restore the last local folder the user was in (persisted locally by the app). Fall back to the
            // user's home folder on first run or when the remembered folder no longer exists.
            var lastLocalDirectory = _configurationService.GetSetting<string>("Directories.LastLocalDirectory", string.Empty);
            if (string.IsNullOrWhiteSpace(lastLocalDirectory))
            {
                lastLocalDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            // The home folder path can come back empty; the drives root is the starting point
            // then.
            if (string.IsNullOrWhiteSpace(lastLocalDirectory))
            {
                lastLocalDirectory = LocalDrivesRootPath;
            }
            else if (!IsLocalDrivesRoot(lastLocalDirectory) && !Directory.Exists(lastLocalDirectory))
            {
                // The remembered folder was deleted/moved (or lives on a disconnected drive) - fall back to home.
                var homeFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                lastLocalDirectory = !string.IsNullOrWhiteSpace(homeFolder) && Directory.Exists(homeFolder)
                    ? homeFolder
                    : LocalDrivesRootPath;
            }
            // The field is set directly, so no LocalDirectoryChanged is raised during
            // construction; persistence is queued explicitly below.
            _localCurrentDirectory = lastLocalDirectory;

            // Re-persist so the store always reflects a valid path (covers the missing/stale fallback above).
            // Fire-and-forget; a constructor cannot await.
            QueuePersistLastLocalDirectory(_localCurrentDirectory);

            // Load remote directory from configuration, with fallback to proper default
            _remoteCurrentDirectory = _configurationService.GetSetting<string>("Directories.RemoteDirectory", "");
            
            // If no remote directory setting, use the default
            if (string.IsNullOrEmpty(_remoteCurrentDirectory))
            {
                // Until InitializeRemoteDirectoryAsync runs, this default is also the root used by
                // IsProtectedRemotePath and IsRemoteRootDirectory.
                _remoteCurrentDirectory = _remoteRootDirectory;
            }
        }

        /// <summary>
        /// Detects the remote data directory from the SFTP working directory and makes the first
        /// accessible candidate the current and initial remote directory.
        /// </summary>
        /// <returns>True when a remote directory was set</returns>
        public async Task<bool> InitializeRemoteDirectoryAsync()
        {
            if (!_connectionService.IsConnected)
            {
                return false;
            }

            try
            {
                var sftpClient = _connectionService.SftpClient;

                // A working directory under /home or /root means a Linux instrument; otherwise the data
                // lives on a Windows drive.
                var currentDir = sftpClient.WorkingDirectory;
                // This is a substring match anywhere in the path. "/home/admin" or "/root/x" count
                // as Linux, and anything else, e.g. "/C:/Users/x", gets the Windows root.
                var isLinuxOs = currentDir.Contains("/home") || currentDir.Contains("/root");
                // This replaces the root used by IsProtectedRemotePath and IsRemoteRootDirectory,
                // and with it the ".." rule of remote listings.
                _remoteRootDirectory = isLinuxOs ? "/media/tem/temdata/" : "/C:/Data";

                var root = _remoteRootDirectory;

                // Try to access the root temdata directory
                try
                {
                    // The listing is used as a probe; it throws when the path is missing or not
                    // readable.
                    sftpClient.ListDirectory(root);
                    RemoteCurrentDirectory = root;
                    _initialRemoteDirectory = root;
                    return true;
                }
                catch
                {
                    // Try alternative paths
                    var alternativePaths = isLinuxOs
                        ? new[] { "/media/tem/data/", "/home/tem/data/", "/" }
                        : new[] { "/C:/", "/" };

                    // Candidates are tried in order. The first one that can be listed becomes both
                    // the current and the initial directory, and the initial one is where
                    // NavigateRemoteUpAsync stops.
                    foreach (var altPath in alternativePaths)
                    {
                        try
                        {
                            sftpClient.ListDirectory(altPath);
                            RemoteCurrentDirectory = altPath;
                            _initialRemoteDirectory = altPath;
                            return true;
                        }
                        catch
                        {
                            // Continue trying other paths
                        }
                    }
                    
                    // If all else fails, set to root
                    RemoteCurrentDirectory = "/";
                    // "/" is taken without a probe, so the method still returns true when no
                    // candidate could be listed.
                    _initialRemoteDirectory = "/";
                    return true;
                }
            }
            catch
            {
                // Connection might be lost
                return false;
            }
        }

        /// <summary>
        /// A missing path gives an empty list; other failures come out as
        /// DirectoryServiceException. Entries come in this order: "..", folders by name, then files
        /// by name.
        /// </summary>
        public async Task<IList<FileItem>> ListLocalDirectoryAsync(string path)
        {
            return await Task.Run(() =>
            {
                var items = new List<FileItem>();

                try
                {
                    // The drives root: display the computer's drive letters instead of listing a directory
                    if (IsLocalDrivesRoot(path))
                    {
                        items.AddRange(GetDriveItems());
                        return items;
                    }

                    if (!Directory.Exists(path))
                    {
                        return items;
                    }

                    // Parent directory - for a drive root go back up to the roots ("drives://"); otherwise use
                    // the regular parent (which is empty for the drives root / "My Computer").
                    var parentDirectory = GetParentDirectory(path);
                    // A drive root gets ".." to the drives root. A path with no parent, or one
                    // that GetParentDirectory fails on, gets none.
                    if (!string.IsNullOrEmpty(parentDirectory))
                    {
                        items.Add(new FileItem
                        {
                            Name = "..",
                            FullPath = parentDirectory,
                            IsDirectory = true,
                            IsRemote = false,
                            Size = 0,
                            DateModified = DateTime.MinValue,
                            Icon = _fileIconService.GetParentDirectoryIcon()
                        });
                    }

                    // Add directories first (excluding hidden/system directories)
                    var directories = Directory.GetDirectories(path)
                        .Where(dir => !IsHiddenOrSystem(dir))
                        .Select(dir => new FileItem
                        {
                            Name = Path.GetFileName(dir),
                            FullPath = dir,
                            IsDirectory = true,
                            IsRemote = false,
                            Size = 0,
                            DateModified = Directory.GetLastWriteTime(dir),
                            Icon = _fileIconService.GetDefaultIcon(isDirectory: true)
                        })
                        .OrderBy(item => item.Name);

                    // Folders are added before files, and each group is sorted separately with the
                    // default string comparer.
                    items.AddRange(directories);

                    // Add files (excluding hidden/system files)
                    var files = Directory.GetFiles(path)
                        .Where(file => !IsHiddenOrSystem(file))
                        .Select(file =>
                        {
                            var fileInfo = new FileInfo(file);
                            // The icon lookup is awaited synchronously here, on the Task.Run
                            // worker, once per file.
                            var icon = _fileIconService.GetIconForExtensionAsync(fileInfo.Extension)
                                .ConfigureAwait(false).GetAwaiter().GetResult(); // Block once to populate from cache
                            return new FileItem
                            {
                                Name = fileInfo.Name,
                                FullPath = file,
                                IsDirectory = false,
                                IsRemote = false,
                                Size = fileInfo.Length,
                                DateModified = fileInfo.LastWriteTime,
                                Extension = fileInfo.Extension,
                                Icon = icon ?? _fileIconService.GetDefaultIcon(isDirectory: false)
                            };
                        })
                        .OrderBy(item => item.Name);

                    items.AddRange(files);
                    return items;
                }
                catch (Exception ex)
                {
                    // Access errors and other I/O errors are all wrapped, with the original as the
                    // inner exception.
                    throw new DirectoryServiceException($"Failed to list local directory '{path}': {ex.Message}", ex);
                }
            });
        }

        public async Task<IList<FileItem>> ListRemoteDirectoryAsync(string path)
        {
            // Unlike the navigation methods, a missing connection throws here instead of returning
            // false.
            if (!_connectionService.IsConnected)
            {
                throw new InvalidOperationException("Not connected to remote server");
            }

            return await Task.Run(() =>
            {
                var items = new List<FileItem>();

                try
                {
                    var sftpClient = _connectionService.SftpClient;
                    // The listing comes first, so an unreadable path fails before any entry is
                    // built.
                    var fileList = sftpClient.ListDirectory(path);
                    
                    // Parent directory - go back to root directory if we're in a subdirectory
                    if (!IsRemoteRootDirectory(path))
                    {
                        items.Add(new FileItem
                        {
                            Name = "..",
                            FullPath = GetRemoteParentDirectory(path),
                            IsDirectory = true,
                            IsRemote = true,
                            Size = 0,
                            DateModified = DateTime.MinValue,
                            Icon = _fileIconService.GetParentDirectoryIcon()
                        });
                    }

                    // Add directories first (excluding hidden/system directories)
                    var directories = fileList
                        .Where(file => file.IsDirectory && file.Name != "." && file.Name != "..")
                        .Where(file => !file.Name.StartsWith(".")) // Exclude hidden files
                        .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(file => new FileItem
                        {
                            Name = file.Name,
                            FullPath = file.FullName,
                            IsDirectory = true,
                            IsRemote = true,
                            Size = 0,
                            DateModified = file.LastWriteTime,
                            Extension = string.Empty,
                            Icon = _fileIconService.GetDefaultIcon(isDirectory: true)
                        });

                    // Folders come before files. Both groups sort by ordinal case-insensitive
                    // name, and dot-prefixed names, including "." and "..", are left out.
                    items.AddRange(directories);

                    // Add files (excluding hidden/system files)
                    var files = fileList
                        .Where(file => !file.IsDirectory)
                        .Where(file => !file.Name.StartsWith(".")) // Exclude hidden files
                        .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(file =>
                        {
                            // Get appropriate icon for remote file
                            var icon = _fileIconService.GetIconForExtensionAsync(Path.GetExtension(file.Name))
                                .ConfigureAwait(false).GetAwaiter().GetResult();

                            var fileItem = new FileItem
                            {
                                Name = file.Name,
                                FullPath = file.FullName,
                                IsDirectory = false,
                                IsRemote = true,
                                Size = file.Length,
                                DateModified = file.LastWriteTime,
                                Extension = Path.GetExtension(file.Name)
                            };

                            // Set icon with fallback to default
                            fileItem.Icon = icon ?? _fileIconService.GetDefaultIcon(isDirectory: false);

                            return fileItem;
                        });

                    items.AddRange(files);
                }
                catch (Exception ex)
                {
                    throw new DirectoryServiceException($"Failed to list remote directory '{path}': {ex.Message}", ex);
                }

                return items;
            });
        }

        public async Task<bool> NavigateToLocalDirectoryAsync(string path)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Null becomes an empty path, which Directory.Exists rejects, so the result is
                    // false.
                    var target = path ?? string.Empty;

                    // The drives root is a valid place to land even though it is not a real directory
                    if (!IsLocalDrivesRoot(target) && !Directory.Exists(target))
                    {
                        return false;
                    }

                    // This runs on the Task.Run worker, so LocalDirectoryChanged is raised on a
                    // thread-pool thread. Handlers that touch the UI must marshal.
                    LocalCurrentDirectory = target;
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        public async Task<bool> NavigateToRemoteDirectoryAsync(string path)
        {
            if (!_connectionService.IsConnected)
            {
                return false;
            }

            try
            {
                var sftpClient = _connectionService.SftpClient;
                // Test if directory exists
                sftpClient.ListDirectory(path);

                // This is reached only when the listing probe succeeded.
                RemoteCurrentDirectory = path;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> NavigateLocalUpAsync()
        {
            var parentPath = GetParentDirectory(LocalCurrentDirectory);
            // The drives root has no parent, so going up from it returns false.
            if (!string.IsNullOrEmpty(parentPath))
            {
                return await NavigateToLocalDirectoryAsync(parentPath);
            }
            return false;
        }

        public async Task<bool> NavigateRemoteUpAsync()
        {
            // First check if we're already at the initial directory
            if (!string.IsNullOrEmpty(_initialRemoteDirectory) &&
                RemoteCurrentDirectory.Equals(_initialRemoteDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return false; // Already at initial directory, no navigation needed
            }

            // Going up stops at the initial directory, compared ignoring case. Before
            // InitializeRemoteDirectoryAsync sets it, only the root rule of
            // GetRemoteParentDirectory applies.
            var parentPath = GetRemoteParentDirectory(RemoteCurrentDirectory);
            if (!string.IsNullOrEmpty(parentPath))
            {
                return await NavigateToRemoteDirectoryAsync(parentPath);
            }
            return false;
        }

        public async Task<bool> CreateRemoteDirectoryAsync(string name)
        {
            if (!_connectionService.IsConnected)
            {
                return false;
            }

            try
            {
                var sftpClient = _connectionService.SftpClient;
                // Every failure, including a lost connection, returns false.
                var fullPath = CombineRemotePath(RemoteCurrentDirectory, name);
                
                await Task.Run(() => sftpClient.CreateDirectory(fullPath));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> CreateLocalDirectoryAsync(string name)
        {
            try
            {
                // Directory.CreateDirectory also succeeds when the folder already exists, so that
                // case returns true.
                var fullPath = Path.Combine(LocalCurrentDirectory, name);
                
                await Task.Run(() => Directory.CreateDirectory(fullPath));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> DeleteRemoteFileAsync(string path)
        {
            if (!_connectionService.IsConnected)
            {
                return false;
            }

            try
            {
                // Extra safety: refuse to delete known top-level remote data roots even if caller passes them.
                if (IsProtectedRemotePath(path))
                {
                    // This is thrown, not returned, so the caller can show why; the catch below
                    // rethrows it.
                    throw new DirectoryServiceException($"DeleteRemoteFileAsync: '{path}' is protected and cannot be deleted.");
                }

                var sftpClient = _connectionService.SftpClient;

                await Task.Run(() =>
                {
                    // The attributes decide between recursive removal and a single file delete.
                    var attributes = sftpClient.GetAttributes(path);

                    if (attributes.IsDirectory)
                    {
                        DeleteDirectoryRecursively(sftpClient, path);
                    }
                    else
                    {
                        sftpClient.DeleteFile(path);
                    }
                });

                // Also remove the copy on the receiver of a distributed instrument; a problem there is
                // reported without failing the delete.
                var receiverDeleteIssue = await DeleteOnDistributedReceiverIfApplicableAsync(path).ConfigureAwait(false);
                // The receiver result never changes the return value; a delete that succeeded on
                // the instrument stays true.
                if (receiverDeleteIssue is not null)
                {
                    LastReceiverDeleteIssue = $"'{GetRemoteLeafName(path)}' was deleted from the instrument. {receiverDeleteIssue}";
                }

                return true;
            }
            catch (DirectoryServiceException)
            {
                // Must not be swallowed below - callers rely on this being thrown so the UI can say why
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> DeleteLocalFileAsync(string path)
        {
            try
            {
                await Task.Run(() =>
                {
                    // A path that is neither a folder nor a file has nothing to delete and still
                    // returns true. Folders are removed with their contents.
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                });
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> DeleteRemoteDirectoryAsync(string path)
        {
            if (!_connectionService.IsConnected)
            {
                return false;
            }

            try
            {
                // Same as DeleteRemoteFileAsync: refuse to delete known top-level remote data roots.
                if (IsProtectedRemotePath(path))
                {
                    // Here a protected path returns false without an exception, unlike
                    // DeleteRemoteFileAsync.
                    return false;
                }

                var sftpClient = _connectionService.SftpClient;
                await Task.Run(() => DeleteDirectoryRecursively(sftpClient, path));

                // Same as DeleteRemoteFileAsync: also remove the copy on the receiver of a distributed instrument.
                var receiverDeleteIssue = await DeleteOnDistributedReceiverIfApplicableAsync(path).ConfigureAwait(false);
                if (receiverDeleteIssue is not null)
                {
                    LastReceiverDeleteIssue = $"'{GetRemoteLeafName(path)}' was deleted from the instrument. {receiverDeleteIssue}";
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public Task RefreshLocalDirectoryAsync()
        {
            var currentPath = LocalCurrentDirectory;
            // The event is raised directly with equal new and previous paths. This bypasses the
            // setter's no-change check, so listeners reload and nothing is persisted.
            LocalDirectoryChanged?.Invoke(this, new DirectoryChangedEventArgs
            {
                NewPath = currentPath,
                PreviousPath = currentPath,
                IsLocal = true
            });
            return Task.CompletedTask;
        }

        public Task RefreshRemoteDirectoryAsync()
        {
            // Raised even when the path is unchanged, so listeners reload the same remote folder.
            RemoteDirectoryChanged?.Invoke(this, new DirectoryChangedEventArgs
            {
                NewPath = RemoteCurrentDirectory,
                PreviousPath = RemoteCurrentDirectory,
                IsLocal = false
            });
            return Task.CompletedTask;
        }

        public void OpenInSystemExplorer(string path)
        {
            // The drives root has no real directory behind it - just open the computer/file manager.
            // Errors are left to the caller, which reports them (MainFormViewModel.ExecuteOpenSystemFolder).
            var target = IsLocalDrivesRoot(path) ? string.Empty : path;
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = string.IsNullOrEmpty(target) ? string.Empty : $"\"{target}\"",
                    UseShellExecute = true
                });
            }
            else
            {
                // "open" (macOS) or "xdg-open" run as programs with the folder as their argument: with UseShellExecute
                // .NET would hand the bare tool name itself to the desktop opener and drop the folder.
                var opener = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "open" : "xdg-open";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(opener) { ArgumentList = { target }, UseShellExecute = false });
            }
        }

        public Task<MergeResult> MergeRalnevanFilesAsync(string directoryPath, IProgress<ConversionProgress>? progress = null)
        {
            // Without a mode, pairing by base name is the default.
            return MergeRalnevanFilesAsync(directoryPath, RalnevanMergeMode.PairByBaseName, progress);
        }

        public async Task<MergeResult> MergeRalnevanFilesAsync(
            string directoryPath,
            RalnevanMergeMode mergeMode,
            IProgress<ConversionProgress>? progress = null)
        {
            // Any mode other than XTemPooledTx pairs files by base name.
            return mergeMode == RalnevanMergeMode.XTemPooledTx
                ? await MergeRalnevanFilesWithPooledTxAsync(directoryPath, progress).ConfigureAwait(false)
                : await MergeRalnevanFilesByBaseNameAsync(directoryPath, progress).ConfigureAwait(false);
        }

        private async Task<MergeResult> MergeRalnevanFilesByBaseNameAsync(
            string directoryPath,
            IProgress<ConversionProgress>? progress = null)
        {
            var result = new MergeResult();

            try
            {
                // Find Tx.ralnevan and Rx.ralnevan files
                var txFiles = Directory.GetFiles(directoryPath, "*_Tx.ralnevan", SearchOption.AllDirectories);
                var rxFiles = Directory.GetFiles(directoryPath, "*_Rx.ralnevan", SearchOption.AllDirectories);

                result.TxFilesFound = txFiles.Length;
                result.RxFilesFound = rxFiles.Length;

                // Either side being empty stops the merge before it begins, but the found counts
                // are still filled in.
                if (txFiles.Length == 0)
                {
                    result.Errors.Add("No Tx.ralnevan files found");
                    return result;
                }

                if (rxFiles.Length == 0)
                {
                    result.Errors.Add("No Rx.ralnevan files found");
                    return result;
                }

                // This counts Tx files, including those that end up with no matching Rx file.
                result.TotalPairs = txFiles.Length;
                var currentPair = 0;

                // Process each Tx.ralnevan file
                foreach (var txFile in txFiles)
                {
                    currentPair++;

                    // Extract base name (timestamp without _Tx)
                    var txBaseName = Path.GetFileNameWithoutExtension(txFile)?.Replace("_Tx", "");

                    // Pre-file status: switch the progress display to the next file's name the
                    // instant it starts, instead of holding the previous file's name until after
                    // the merge finishes. Completion events below still report the current file.
                    progress?.Report(new ConversionProgress
                    {
                        CurrentFile = currentPair,
                        TotalFiles = txFiles.Length,
                        CurrentFileName = txBaseName ?? "",
                        ProgressPercentage = txFiles.Length == 0 ? 100.0 : ((double)(currentPair - 1) / txFiles.Length) * 100.0
                    });

                    try
                    {
                        // Find matching Rx.ralnevan file
                        var rxFile = rxFiles.FirstOrDefault(rf =>
                            Path.GetFileNameWithoutExtension(rf)?.Replace("_Rx", "") == txBaseName);

                        if (string.IsNullOrEmpty(rxFile) || !File.Exists(rxFile))
                        {
                            result.Errors.Add($"{txBaseName}: Corresponding Rx file not found");
                            // A missing partner is recorded and the loop moves on; the other pairs
                            // still merge.
                            continue;
                        }

                        // Merge in memory (no process spawning)
                        var mergedFile = FileReaderNET.RALNEVAN.RALNEVANFile.Merge(txFile, rxFile);
                        
                        // Save to same directory with pattern-based name
                        var txDirectory = Path.GetDirectoryName(txFile) ?? directoryPath;
                        // The merged file is written beside the Tx file as "<base>.ralnevan", e.g.
                        // "Line4.ralnevan".
                        var outputPath = Path.Combine(txDirectory, $"{txBaseName}.ralnevan");

                        await Task.Run(() => mergedFile.Save(outputPath));
                        result.SuccessfulMerges++;

                        // Report completion status for the file that just finished
                        progress?.Report(new ConversionProgress
                        {
                            CurrentFile = currentPair,
                            TotalFiles = txFiles.Length,
                            CurrentFileName = txBaseName ?? "",
                            ProgressPercentage = txFiles.Length == 0 ? 100.0 : ((double)currentPair / txFiles.Length) * 100.0
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"{txBaseName}: {ex.Message}");
                    }
                }

                // True when at least one pair merged, even if Errors holds failures for the
                // others.
                result.Success = result.SuccessfulMerges > 0;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Merge operation failed: {ex.Message}");
            }

            return result;
        }

        private async Task<MergeResult> MergeRalnevanFilesWithPooledTxAsync(
            string directoryPath,
            IProgress<ConversionProgress>? progress = null)
        {
            var result = new MergeResult();

            try
            {
                var txFiles = Directory.GetFiles(directoryPath, "*_Tx.ralnevan", SearchOption.AllDirectories);
                var rxFiles = Directory.GetFiles(directoryPath, "*_Rx.ralnevan", SearchOption.AllDirectories);

                result.TxFilesFound = txFiles.Length;
                result.RxFilesFound = rxFiles.Length;

                if (txFiles.Length == 0)
                {
                    result.Errors.Add("No Tx.ralnevan files found");
                    return result;
                }

                if (rxFiles.Length == 0)
                {
                    result.Errors.Add("No Rx.ralnevan files found");
                    return result;
                }

                var txPool = new List<FileReaderNET.RALNEVAN.Datastack>();
                // Files are read in ordinal case-insensitive path order, so the pool order does
                // not depend on the order GetFiles returns. A Tx file that cannot be read is
                // recorded, and the pool is built from the rest.
                foreach (var txFile in txFiles.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var txRead = await Task.Run(() => FileReaderNET.RALNEVAN.RALNEVANFile.Read(txFile)).ConfigureAwait(false);
                        txPool.AddRange(txRead.AllDatastacks);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"{Path.GetFileName(txFile)}: failed to read Tx file - {ex.Message}");
                    }
                }

                if (txPool.Count == 0)
                {
                    result.Errors.Add("No readable Tx datastacks were found across the Tx files");
                    return result;
                }

                // One tolerance is computed from the whole pool and used for every Rx file.
                var toleranceMs = ComputeXTemMergeToleranceMs(txPool);
                // In this mode the total counts Rx files, since each Rx file produces one output.
                result.TotalPairs = rxFiles.Length;
                var currentRx = 0;

                foreach (var rxFile in rxFiles.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    currentRx++;
                    var rxBaseName = Path.GetFileNameWithoutExtension(rxFile)?.Replace("_Rx", string.Empty, StringComparison.OrdinalIgnoreCase);

                    progress?.Report(new ConversionProgress
                    {
                        CurrentFile = currentRx,
                        TotalFiles = rxFiles.Length,
                        CurrentFileName = rxBaseName ?? string.Empty,
                        ProgressPercentage = rxFiles.Length == 0 ? 100.0 : ((double)(currentRx - 1) / rxFiles.Length) * 100.0
                    });

                    try
                    {
                        // Every Rx file is merged against the full Tx pool, not against a Tx file
                        // of the same name.
                        var mergedFile = await Task.Run(() => FileReaderNET.RALNEVAN.RALNEVANFile.MergePooledTx(txPool, rxFile, toleranceMs)).ConfigureAwait(false);

                        var rxDirectory = Path.GetDirectoryName(rxFile) ?? directoryPath;
                        // The output goes next to the Rx file, named after it without "_Rx" in any
                        // letter case: "Line4_Rx.ralnevan" gives "Line4.ralnevan".
                        var outputPath = Path.Combine(rxDirectory, $"{rxBaseName}.ralnevan");

                        await Task.Run(() => mergedFile.Save(outputPath)).ConfigureAwait(false);
                        result.SuccessfulMerges++;

                        progress?.Report(new ConversionProgress
                        {
                            CurrentFile = currentRx,
                            TotalFiles = rxFiles.Length,
                            CurrentFileName = rxBaseName ?? string.Empty,
                            ProgressPercentage = rxFiles.Length == 0 ? 100.0 : ((double)currentRx / rxFiles.Length) * 100.0
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"{rxBaseName}: {ex.Message}");
                    }
                }

                result.Success = result.SuccessfulMerges > 0;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Merge operation failed: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Doubles the larger median start-time gap and keeps it within 500 to 5000 ms. Example:
        /// medians of 1200 ms and 900 ms give 2400 ms; a 100 ms median gives 200, raised to 500; a
        /// 4000 ms median gives 8000, lowered to 5000.
        /// </summary>
        private static double ComputeXTemMergeToleranceMs(IReadOnlyList<FileReaderNET.RALNEVAN.Datastack> txPool)
        {
            // The larger of the two per-moment medians is taken, so a moment with fewer than two
            // usable stacks (median 0) does not pull the tolerance down.
            var medianGapMs = Math.Max(
                MedianConsecutiveGapMs(txPool, highMoment: true),
                MedianConsecutiveGapMs(txPool, highMoment: false));

            // Both medians are zero only when neither moment has two distinct start times; a fixed
            // 1000 ms is used then.
            if (medianGapMs <= 0d)
            {
                return 1000d;
            }

            return Math.Clamp(medianGapMs * 2d, 500d, 5000d);
        }

        private static double MedianConsecutiveGapMs(IReadOnlyList<FileReaderNET.RALNEVAN.Datastack> txPool, bool highMoment)
        {
            // Only the stacks of one moment are used. They are ordered by GPS start time, so each
            // gap is measured against the previous stack in time, not in pool order.
            var orderedTicks = txPool
                .Where(tx => tx.HighMoment == highMoment)
                .Select(tx => tx.GPSStart.Time.Ticks)
                .OrderBy(ticks => ticks)
                .ToList();

            if (orderedTicks.Count < 2)
            {
                return 0d;
            }

            var gaps = new List<double>(orderedTicks.Count - 1);
            for (var i = 1; i < orderedTicks.Count; i++)
            {
                // A tick is 100 ns, so 10,000 ticks make one millisecond; a difference of
                // 25,000,000 ticks is 2500 ms.
                var gapMs = (orderedTicks[i] - orderedTicks[i - 1]) / (double)TimeSpan.TicksPerMillisecond;
                // Equal start times give a zero gap. Dropping them keeps duplicated stacks from
                // dragging the median toward zero.
                if (gapMs > 0d)
                {
                    gaps.Add(gapMs);
                }
            }

            if (gaps.Count == 0)
            {
                return 0d;
            }

            gaps.Sort();
            var middle = gaps.Count / 2;
            // For an even count the two middle gaps are averaged. Gaps 400, 600, 1000 and 1200
            // give middle 2 and a median of (600 + 1000) / 2 = 800 ms.
            return gaps.Count % 2 == 1
                ? gaps[middle]
                : (gaps[middle - 1] + gaps[middle]) / 2d;
        }

        /// <summary>
        /// A file gives its length and a folder the total of all nested files. A missing path, or
        /// any failure while walking the tree, gives 0 for the whole call.
        /// </summary>
        public long CalculateDirectorySize(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return new FileInfo(path).Length;
                }
                else if (Directory.Exists(path))
                {
                    return Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                        .Sum(file => new FileInfo(file).Length);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        public bool IsValidDirectory(string path)
        {
            try
            {
                // The drives root counts as valid even though no directory exists for it.
                return IsLocalDrivesRoot(path) || Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Windows examples: "C:\Data\x" gives "C:\Data", "C:\" gives the drives root, and the
        /// drives root gives empty. On Linux "/" is a drive root, so going up from it also reaches
        /// the drives root. Empty also means no parent or an invalid path.
        /// </summary>
        public string GetParentDirectory(string path)
        {
            try
            {
                // The drives root has no real parent directory
                if (IsLocalDrivesRoot(path))
                {
                    return string.Empty;
                }

                // A drive root goes back up to the roots
                if (IsDriveRoot(path))
                {
                    return LocalDrivesRootPath;
                }

                var parent = Directory.GetParent(path);
                return parent?.FullName ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Fire-and-forget persistence of the last local folder. Declared synchronous so it can be called
        /// from the property setter; the async work happens in <see cref="PersistLastLocalDirectoryAsync"/>.
        /// </summary>
        private void QueuePersistLastLocalDirectory(string path)
        {
            // The task is discarded. PersistLastLocalDirectoryAsync catches its own exceptions, so
            // none go unobserved.
            _ = PersistLastLocalDirectoryAsync(path);
        }

        /// <summary>
        /// Saves the current local folder so the app can restore it on the next launch. The drives root
        /// is stored as an empty value; folders that do not exist are not stored.
        /// </summary>
        private async Task PersistLastLocalDirectoryAsync(string path)
        {
            try
            {
                var normalized = path ?? string.Empty;

                // The drives root is not a real directory - store an empty value so a restore falls
                // back to home instead of re-opening the computer level.
                if (IsLocalDrivesRoot(normalized))
                {
                    normalized = string.Empty;
                }
                else if (!string.IsNullOrWhiteSpace(normalized) && !Directory.Exists(normalized))
                {
                    // Never persist a folder that does not exist on disk.
                    return;
                }

                await _configurationService.UpdateSettingAsync("Directories.LastLocalDirectory", normalized)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Non-critical: the app works fine without persisted paths; just log in debug builds.
                System.Diagnostics.Debug.WriteLine($"Failed to persist last local directory '{path}' to settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Only the delete methods set this, and only when the receiver copy was not removed. A
        /// later delete without an issue leaves the old message in place.
        /// </summary>
        public string? LastReceiverDeleteIssue { get; set; }

        /// <summary>
        /// The last path segment of a remote path, used to name the deleted item in status messages.
        /// </summary>
        private static string GetRemoteLeafName(string remotePath)
        {
            // "/a/b/" gives "b", "C:\x\y" gives "y", and a name without separators is returned
            // whole.
            var normalized = (remotePath ?? string.Empty).Replace('\\', '/').TrimEnd('/');
            var separatorIndex = normalized.LastIndexOf('/');
            return separatorIndex < 0 ? normalized : normalized.Substring(separatorIndex + 1);
        }

        /// <summary>
        /// Removes a deleted project from the receiver of a distributed (non-XTEM) instrument through the
        /// instrument's SSH connection. Returns null when there is nothing to report (not a distributed
        /// instrument, or the removal succeeded); otherwise the reason the receiver copy was not removed.
        /// </summary>
        private async Task<string?> DeleteOnDistributedReceiverIfApplicableAsync(string instrumentPath)
        {
            try
            {
                // The connection is checked before the instrument type, so a lost connection
                // reports a message even for a non-distributed instrument.
                if (!_connectionService.IsConnected)
                {
                    return "The instrument is not connected, so it was not removed from the receiver.";
                }

                if (!IsDistributedInstrumentType(_connectionService.ConnectedInstrumentType))
                {
                    return null;
                }

                // XTem types are left out even when they are classed as distributed.
                if (InstrumentArchitectureClassifier.IsXTemInstrumentType(_connectionService.ConnectedInstrumentType))
                {
                    return null;
                }

                if (!_connectionService.IsReceiverAvailable)
                {
                    return "The receiver was not available when the instrument connected, so it was not removed from the receiver. Reconnect once the receiver is powered on, then delete it again.";
                }

                var rxHost = _connectionService.RxSourceHost;
                if (string.IsNullOrWhiteSpace(rxHost))
                {
                    return "No receiver address is configured, so it was not removed from the receiver.";
                }

                var path = NormalizePathForRx(instrumentPath);
                if (string.IsNullOrWhiteSpace(path))
                {
                    return "The receiver path could not be resolved, so it was not removed from the receiver.";
                }

                var sshClient = _connectionService.SshClient;
                if (sshClient is null || !sshClient.IsConnected)
                {
                    return "The instrument connection was lost, so it was not removed from the receiver.";
                }

                var deleteCommand = RemoteUpdateCommands.BuildLinuxSshRemoveDirectoryCommand(rxHost, path);
                return await Task.Run(() =>
                {
                    try
                    {
                        using var command = sshClient.CreateCommand(deleteCommand);
                        // A remove that hangs is cut off after two minutes.
                        command.CommandTimeout = TimeSpan.FromMinutes(2);
                        // Any exception from running or checking the command becomes the returned
                        // message, together with the receiver address.
                        RemoteUpdateCommands.RequireSuccess(command.Execute(), command.Error, command.ExitStatus, "Remove project from the receiver");
                        return (string?)null;
                    }
                    catch (Exception ex)
                    {
                        return $"It could not be removed from the receiver at {rxHost}: {ex.Message}";
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures before the command runs, e.g. while reading connection properties, are
                // reported without the address.
                return $"It could not be removed from the receiver: {ex.Message}";
            }
        }

        private static bool IsDistributedInstrumentType(string instrumentType)
        {
            return InstrumentArchitectureClassifier.IsDistributedInstrumentType(instrumentType);
        }

        /// <summary>
        /// Converts an instrument path into the form the receiver exposes over its /media mount:
        /// - backslashes become forward slashes
        /// - a leading /home/admin becomes /media
        /// </summary>
        private static string NormalizePathForRx(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var normalized = path.Replace("\\", "/");

            // Example: "/home/admin/tem/temdata/projects/P1" becomes
            // "/media/tem/temdata/projects/P1". Other paths only get the slash change.
            if (normalized.StartsWith("/home/admin", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Replace("/home/admin", "/media", StringComparison.OrdinalIgnoreCase);
            }

            return normalized;
        }

        private bool IsProtectedRemotePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Trailing separators are trimmed first, then backslashes become slashes: "/C:/Data/"
            // gives "/C:/Data" and "C:\Data\" gives "C:/Data", and both match.
            var normalizedInput = path.TrimEnd('/', '\\').Replace('\\', '/');
            // The detected remote root joins the fixed list, so a root chosen by
            // InitializeRemoteDirectoryAsync is protected too.
            var normalizedRemoteRoot = (_remoteRootDirectory ?? string.Empty).TrimEnd('/', '\\').Replace('\\', '/');

            var protectedRemotePaths = new[]
            {
                normalizedRemoteRoot,
                "/media/tem/temdata",
                "/media/tem/temdata/projects",
                "/media/tem/temdata/maps",
                "/media/tem/temdata/Maps",
                "/home/admin/tem/temdata",
                "/home/admin/tem/temdata/maps",
                "/home/admin/tem/temdata/Maps",
                "/home/admin/tem/temdata/projects",
                "/C:/Data",
                "/C:/Data/projects",
                "/C:/Data/Maps",
                "C:/Data",
                "C:/Data/projects",
                "C:/Data/Maps"
            };

            // Only exact matches are protected, ignoring case. A folder inside a protected root,
            // such as a single project, can still be deleted.
            return protectedRemotePaths.Any(protectedPath =>
                !string.IsNullOrWhiteSpace(protectedPath) &&
                string.Equals(normalizedInput, protectedPath.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A failure part-way leaves whatever was already deleted gone, and the exception
        /// propagates to the caller.
        /// </summary>
        private void DeleteDirectoryRecursively(SftpClient sftpClient, string path)
        {
            var files = sftpClient.ListDirectory(path);
            foreach (var file in files)
            {
                // "." and ".." must be skipped, or the recursion would revisit the same directory
                // or climb into its parent.
                if (file.Name != "." && file.Name != "..")
                {
                    if (file.IsDirectory)
                    {
                        DeleteDirectoryRecursively(sftpClient, file.FullName);
                    }
                    else
                    {
                        sftpClient.DeleteFile(file.FullName);
                    }
                }
            }
            // The directory itself is removed last, after its contents, depth first.
            sftpClient.DeleteDirectory(path);
        }

        private bool IsRootDirectory(string path)
        {
            return Path.GetPathRoot(path) == path;
        }

        private bool IsDriveRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                // GetFullPath resolves relative input first. "C:\" and "/" equal their own root,
                // while "C:\Data" does not. A path that GetFullPath rejects counts as not a root.
                var fullPath = Path.GetFullPath(path);
                var root = Path.GetPathRoot(fullPath);
                return !string.IsNullOrEmpty(root) &&
                       string.Equals(root, fullPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the given path is the pseudo path that represents the computer's drives (drive letters).
        /// </summary>
        private bool IsLocalDrivesRoot(string path)
        {
            return string.Equals(path, LocalDrivesRootPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the list items for every drive on the computer (folder-like, no extension, no date).
        /// The volume label is added to the name of drives that are ready and have one.
        /// </summary>
        private IEnumerable<FileItem> GetDriveItems()
        {
            // Items are produced lazily, so the drive queries run when the caller enumerates, here
            // inside the Task.Run of ListLocalDirectoryAsync.
            DriveInfo[] drives;
            // GetDrives is called before the loop because C# does not allow yield return inside a
            // try that has a catch. If it fails, no drives are listed.
            try
            {
                drives = DriveInfo.GetDrives();
            }
            catch
            {
                yield break;
            }

            foreach (var drive in drives.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Drive root path without a trailing separator, e.g. "C:" or "/"
                var trimmed = drive.Name.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var displayName = trimmed;

                // Labels are read only from drives that are ready, so e.g. an empty optical drive
                // keeps its plain name.
                if (drive.IsReady)
                {
                    try
                    {
                        // Include the volume label when present, e.g. "C: (Windows)"
                        if (!string.IsNullOrWhiteSpace(drive.VolumeLabel))
                        {
                            displayName = $"{trimmed} ({drive.VolumeLabel})";
                        }
                    }
                    catch
                    {
                        // Some drives may not expose a volume label - keep the plain name
                    }
                }

                // FullPath keeps the trailing separator ("C:\") so it names the root itself; on
                // Windows "C:" alone means the current folder on that drive.
                yield return new FileItem
                {
                    Name = displayName,
                    FullPath = drive.Name,
                    IsDirectory = true,
                    IsRemote = false,
                    Size = 0,
                    DateModified = DateTime.MinValue,
                    Extension = string.Empty,
                    Icon = _fileIconService.GetDefaultIcon(isDirectory: true)
                };
            }
        }

        /// <summary>
        /// This is an exact, case-sensitive string match. A trailing slash matters unless that
        /// exact form is the current root.
        /// </summary>
        private bool IsRemoteRootDirectory(string path)
        {
            // Check if the path is the configured remote root directory or one of the known data roots
            if (path == _remoteRootDirectory ||
                path == "/home/admin/tem/temdata" ||
                path == "/media/tem/temdata" ||
                path == "/C:/Data")
            {
                return true;
            }
            return false;
        }

        private bool IsHiddenOrSystem(string path)
        {
            try
            {
                // A drive root such as "C:\" has an empty name and counts as visible.
                var fileName = Path.GetFileName(path);

                // Skip null or empty names
                if (string.IsNullOrEmpty(fileName))
                    return false;

                // Dot-prefixed names are hidden on every platform
                if (fileName.StartsWith("."))
                    return true;

                // Check platform-specific hidden files/directories
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // macOS system files and directories
                    if (new[] { ".Trash", ".DocumentRevisions-V100", ".Spotlight-V100", ".fseventsd", ".TemporaryItems", ".VolumeIcon.icns" }
                        .Contains(fileName, StringComparer.OrdinalIgnoreCase))
                        return true;
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // Windows hidden/system attributes
                    var attributes = File.GetAttributes(path);
                    
                    // Skip hidden files/directories
                    if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                        return true;

                    // Skip system files/directories
                    if ((attributes & FileAttributes.System) == FileAttributes.System)
                        return true;
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // Linux system files and directories
                    var systemDirs = new[]
                    {
                        "proc", "sys", "dev", "run", "tmp", "lost+found"
                    };
                    // Only entries directly under "/" are hidden: "/proc" is skipped, but
                    // "/home/x/tmp" is not.
                    if (Path.GetDirectoryName(path) == "/" && systemDirs.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            catch
            {
                // If we can't get file attributes, don't skip the item
                return false;
            }
        }

        /// <summary>
        /// Examples: "/C:/Data/projects/" gives "/C:/Data", "/data" gives "/", and "/" gives "/". A
        /// known root gives empty, which stops NavigateRemoteUpAsync.
        /// </summary>
        private string GetRemoteParentDirectory(string path)
        {
            if (IsRemoteRootDirectory(path))
            {
                return "";
            }

            // Find the last path separator and remove everything after it
            // Handle both forward and backward slashes for remote paths
            path = path.TrimEnd('/', '\\');
            var lastSeparatorIndex = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));

            // An index of 0 or -1 means a top-level path or a bare name; both map to "/".
            if (lastSeparatorIndex <= 0)
            {
                return "/"; // Root directory for remote
            }

            return path.Substring(0, lastSeparatorIndex);
        }

        private string CombineRemotePath(string path1, string path2)
        {
            // Exactly one slash joins the parts: "/a/" and "/b" give "/a/b".
            return path1.TrimEnd('/', '\\') + "/" + path2.TrimStart('/', '\\');
        }

        private void OnLocalDirectoryChanged(DirectoryChangedEventArgs args)
        {
            LocalDirectoryChanged?.Invoke(this, args);
        }

        private void OnRemoteDirectoryChanged(DirectoryChangedEventArgs args)
        {
            RemoteDirectoryChanged?.Invoke(this, args);
        }
    }
}
