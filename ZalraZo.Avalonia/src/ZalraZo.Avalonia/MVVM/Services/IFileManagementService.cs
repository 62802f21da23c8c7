/*
 * Declares the contract for browsing and changing two file trees, a local one and a remote one,
 * each with its own current directory and change event. Listing returns FileItem entries.
 * Navigation, create and delete operations report their result as a bool, while refresh and
 * OpenInSystemExplorer return nothing. The contract also covers merging the RALNEVAN files of a
 * directory, with an optional RalnevanMergeMode and progress sink, and synchronous helpers for
 * directory size, validity and parent lookup.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZalraZo.Avalonia.MVVM.Models.FileManagement;
using Renci.SshNet.Sftp;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.Configuration;
using Renci.SshNet;
using System.Text.Json;
using Avalonia;
using System.Text.Json.Serialization;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.Models.DataTransfer;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for managing file and directory operations between local and remote systems.
/// </summary>
public interface IFileManagementService : IService
{
    string LocalCurrentDirectory { get; set; }
    string RemoteCurrentDirectory { get; set; }

    event EventHandler<DirectoryChangedEventArgs> LocalDirectoryChanged;
    event EventHandler<DirectoryChangedEventArgs> RemoteDirectoryChanged;

    Task<IList<FileItem>> ListLocalDirectoryAsync(string path);
    Task<IList<FileItem>> ListRemoteDirectoryAsync(string path);
    Task<bool> NavigateToLocalDirectoryAsync(string path);
    Task<bool> NavigateToRemoteDirectoryAsync(string path);
    Task<bool> NavigateLocalUpAsync();
    Task<bool> NavigateRemoteUpAsync();
    Task<bool> InitializeRemoteDirectoryAsync();

    Task<bool> CreateRemoteDirectoryAsync(string name);
    Task<bool> CreateLocalDirectoryAsync(string name);
    string? LastReceiverDeleteIssue { get; set; }
    Task<bool> DeleteRemoteFileAsync(string path);
    Task<bool> DeleteLocalFileAsync(string path);
    Task<bool> DeleteRemoteDirectoryAsync(string path);
    Task RefreshLocalDirectoryAsync();
    Task RefreshRemoteDirectoryAsync();
    void OpenInSystemExplorer(string path);
    /// <summary>
    /// The overload without a mode takes only the directory and the optional progress sink.
    /// </summary>
    Task<MergeResult> MergeRalnevanFilesAsync(string directoryPath, IProgress<ConversionProgress>? progress = null);
    Task<MergeResult> MergeRalnevanFilesAsync(string directoryPath, RalnevanMergeMode mergeMode, IProgress<ConversionProgress>? progress = null);
    long CalculateDirectorySize(string path);
    bool IsValidDirectory(string path);
    /// <summary>
    /// The result is nullable, so callers must handle null.
    /// </summary>
    string? GetParentDirectory(string path);
}
