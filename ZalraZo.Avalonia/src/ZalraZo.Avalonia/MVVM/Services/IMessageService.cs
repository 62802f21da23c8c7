using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for showing message boxes and user notifications.
/// </summary>
public interface IMessageService : IService
{
    Task ShowInformationAsync(string message, string title = "Information");
    Task ShowErrorAsync(string message, string title = "Error");
    Task ShowWarningAsync(string message, string title = "Warning");
    Task<bool> ShowConfirmationAsync(string message, string title = "Confirmation");
    /// <summary>
    /// copyText is optional and separate from message.
    /// </summary>
    Task ShowMessageWithCopyAsync(string message, string title = "Information", bool compact = false, string? copyText = null);
    /// <summary>
    /// The result is nullable, so callers must tell null apart from an empty string.
    /// </summary>
    Task<string?> ShowInputDialogAsync(string prompt, string title = "Input", string defaultValue = "");
    /// <summary>
    /// This result is nullable as well; check it before use.
    /// </summary>
    Task<string?> ShowSelectionDialogAsync(string prompt, IReadOnlyList<string> options, string title = "Select");
}
