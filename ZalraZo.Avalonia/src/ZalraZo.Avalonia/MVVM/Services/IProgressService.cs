/*
 * Declares how work runs under a progress dialog. The generic and tuple-based overloads take an
 * operation that receives a progress sink and a cancellation token. The download, upload,
 * conversion and connection variants fix the progress payload type. A dialog view model can also
 * be created and shown as separate steps, and UpdateStatusAsync sets the status text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for showing progress dialogs and managing progress operations.
/// </summary>
public interface IProgressService : IService
{
    Task<bool> ShowProgressDialogAsync<T>(string title, Func<IProgress<T>, CancellationToken, Task> operation, bool canCancel = true, bool autoClose = true);
    Task<bool> ShowProgressDialogAsync(string title, Func<IProgress<(string status, int step, int totalSteps, double percent)>, CancellationToken, Task> operation, bool canCancel = true, bool autoClose = true);
    Task<bool> ShowDownloadProgressAsync(Func<IProgress<FileTransferProgress>, CancellationToken, Task> operation);
    Task<bool> ShowUploadProgressAsync(Func<IProgress<FileTransferProgress>, CancellationToken, Task> operation);
    Task<bool> ShowConversionProgressAsync(Func<IProgress<(string status, int current, int total)>, CancellationToken, Task> operation);
    /// <summary>
    /// Creates the dialog model without showing it; pass it to the ShowProgressDialogAsync overload
    /// below to display it.
    /// </summary>
    ProgressDialogViewModel CreateProgressDialog(string title, bool canCancel = true);
    Task<bool> ShowProgressDialogAsync(ProgressDialogViewModel progressDialog);
    Task<bool> ShowConnectionProgressAsync(string title, Func<CancellationToken, Task> operation, bool canCancel = true);
    /// <summary>
    /// Synchronous counterpart that returns the dialog model directly, not a task.
    /// </summary>
    ProgressDialogViewModel ShowProgressDialog(string title, bool canCancel = true);
    Task UpdateStatusAsync(string status);
}
