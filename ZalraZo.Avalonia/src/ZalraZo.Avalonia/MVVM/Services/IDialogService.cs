using System;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Interface for managing modal dialogs in the application
    /// Keeps MainWindow view-agnostic by providing dialog management functionality
    /// Does not contain business logic - only dialog coordination
    /// </summary>
    public interface IDialogService : IService
    {
        #region Settings Dialog

        /// <summary>
        /// Shows the settings dialog as a modal window
        /// </summary>
        /// <returns>The dialog's result, false if an error occurred</returns>
        Task<bool> ShowSettingsDialogAsync();

        #endregion

        #region Convert Data Dialog

        /// <summary>
        /// Shows the convert data dialog as a modal window
        /// </summary>
        /// <returns>True if the dialog was shown and closed, false if an error occurred</returns>
        Task<bool> ShowConvertDataDialogAsync(Action<ConvertDataViewModel>? configure = null);

        #endregion

        #region Aux Devices Terminal

        /// <summary>
        /// This returns void rather than a Task. Callers cannot await the terminal closing or learn
        /// whether it opened, unlike the other dialog methods here.
        /// </summary>
        void ShowAuxDevicesTerminal();

        #endregion

        #region Remote Project Selection

        /// <summary>
        /// The result is nullable, so callers must handle null as well as a returned path. By its
        /// signature primaryProjectName may be null, and remoteProjectPaths may be an empty list.
        /// </summary>
        Task<string?> ShowRemoteProjectSelectionDialogAsync(string? primaryProjectName, System.Collections.Generic.IReadOnlyList<string> remoteProjectPaths);

        #endregion

        #region Generic Dialog Methods / Confirmation Dialog

        /// <summary>
        /// Shows a dialog for any view model that has a registered view
        /// </summary>
        /// <typeparam name="TViewModel">The type of view model</typeparam>
        /// <param name="viewModel">The view model instance</param>
        /// <returns>True if the dialog was closed successfully, false if cancelled or error</returns>
        Task<bool> ShowDialogAsync<TViewModel>(TViewModel viewModel)
            where TViewModel : ViewModelBase;

        /// <summary>
        /// Shows a dialog for any view model and waits for a result
        /// </summary>
        /// <typeparam name="TViewModel">The type of view model</typeparam>
        /// <typeparam name="TResult">The type of result expected</typeparam>
        /// <param name="viewModel">The view model instance</param>
        /// <returns>The result from the dialog</returns>
        Task<TResult?> ShowDialogAsync<TViewModel, TResult>(TViewModel viewModel)
            where TViewModel : ViewModelBase;

        /// <summary>
        /// Shows a confirmation dialog with title and message
        /// </summary>
        /// <param name="title">The title of the dialog</param>
        /// <param name="message">The message content</param>
        /// <returns>True if user confirmed, false if cancelled</returns>
        Task<bool> ShowConfirmationDialogAsync(string title, string message);

        #endregion
    }
}
