using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;

namespace ZalraZo.Avalonia.MVVM.ViewModels;

/// <summary>
/// ViewModel for the Instrument Setup page Wi-Fi panel.
/// Manages available networks, password entry, and connect commands.
/// </summary>
public class WiFiConnectionViewModel : ViewModelBase
{
    private bool _isConnectButtonEnabled;
    private bool _isThemeCustomEnabled;
    private string _selectedNetwork = string.Empty;
    private string _password = string.Empty;
    private string _selectedSSID = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="WiFiConnectionViewModel"/> class.
    /// </summary>
    /// <param name="availableNetworks">List of available network SSIDs from the device</param>
    /// <param name="isThemeCustomEnabled">Whether CUSTOM theme is enabled (enables password field)</param>
    public WiFiConnectionViewModel(IList<string> availableNetworks, bool isThemeCustomEnabled = false)
    {
        // Duplicate SSIDs are removed with the default case-sensitive comparison, keeping
        // first-occurrence order. A null list throws here.
        var distinctNetworks = availableNetworks.Distinct().ToList();
        AvailableNetworks = new ObservableCollection<string>(distinctNetworks);
        // The backing field is set directly, so no change notification is raised during
        // construction.
        _isThemeCustomEnabled = isThemeCustomEnabled;

        // Commands must exist before UpdateConnectButtonState runs. Otherwise its null-conditional
        // cast silently skips the CanExecuteChanged notification.
        InitializeCommands();
        UpdateConnectButtonState();
    }

    /// <summary>
    /// Gets the list of available Wi-Fi networks.
    /// </summary>
    public ObservableCollection<string> AvailableNetworks { get; }

    /// <summary>
    /// Gets or sets the currently selected network SSID.
    /// </summary>
    public string SelectedNetwork
    {
        get => _selectedNetwork;
        set
        {
            if (SetProperty(ref _selectedNetwork, value))
            {
                // SelectedSSID follows SelectedNetwork only when the value actually changes. A
                // null selection is stored as null in SelectedNetwork but as empty in
                // SelectedSSID.
                SelectedSSID = value ?? string.Empty;
                UpdateConnectButtonState();
            }
        }
    }

    /// <summary>
    /// Gets or sets the password for the selected network.
    /// </summary>
    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                // Password does not affect enablement, but the state is refreshed for consistency
                // with SelectedNetwork.
                UpdateConnectButtonState();
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected SSID (for command parameter).
    /// </summary>
    public string SelectedSSID
    {
        get => _selectedSSID;
        set => SetProperty(ref _selectedSSID, value);
    }

    /// <summary>
    /// Gets whether the Connect button should be enabled.
    /// </summary>
    public bool IsConnectButtonEnabled
    {
        get => _isConnectButtonEnabled;
        set => SetProperty(ref _isConnectButtonEnabled, value);
    }

    /// <summary>
    /// Gets whether CUSTOM connection theme is enabled (affects password field visibility).
    /// </summary>
    public bool IsThemeCustomEnabled
    {
        get => _isThemeCustomEnabled;
        set => SetProperty(ref _isThemeCustomEnabled, value);
    }

    /// <summary>
    /// Gets the password prompt text.
    /// </summary>
    public string PasswordPromptText => "Enter the password of selected network";

    /// <summary>
    /// Gets the network list section title.
    /// </summary>
    public string NetworkListTitle => "Available Networks";

    /// <summary>
    /// Gets the connect button text.
    /// </summary>
    public string ConnectButtonText => "Connect";

    /// <summary>
    /// Gets the window title for the Wi-Fi panel.
    /// </summary>
    public string WindowTitle => "Connect Instrument to Wi-Fi";

    /// <summary>
    /// Gets the command to connect to the selected network.
    /// </summary>
    public ICommand ConnectCommand { get; private set; }

    /// <summary>
    /// Gets the command to cancel.
    /// </summary>
    public ICommand CancelCommand { get; private set; }

    /// <summary>
    /// Event raised when the user requests to connect to a network.
    /// Parameter: (networkSSID, password)
    /// </summary>
    public event EventHandler<WiFiConnectionRequestEventArgs> ConnectionRequested;

    /// <summary>
    /// Event raised when the user requests to cancel.
    /// </summary>
    public event EventHandler CancelRequested;

    private void InitializeCommands()
    {
        ConnectCommand = new RelayCommand(
            execute: _ => ExecuteConnect(),
            canExecute: _ => CanExecuteConnect());

        CancelCommand = new RelayCommand(
            execute: _ => ExecuteCancel());
    }

    private void UpdateConnectButtonState()
    {
        // This uses the same rule as CanExecuteConnect: a whitespace-only network counts as none.
        // The password is never required, so an empty password is sent as-is.
        IsConnectButtonEnabled = !string.IsNullOrWhiteSpace(SelectedNetwork);
        (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private bool CanExecuteConnect(object parameter = null)
    {
        return !string.IsNullOrWhiteSpace(SelectedNetwork);
    }

    private void ExecuteConnect(object parameter = null)
    {
        // This guards direct calls that bypass CanExecute.
        if (string.IsNullOrWhiteSpace(SelectedNetwork))
        {
            return;
        }

        var args = new WiFiConnectionRequestEventArgs
        {
            NetworkSSID = SelectedNetwork,
            Password = Password
        };

        // With no subscriber, connecting does nothing.
        ConnectionRequested?.Invoke(this, args);
    }

    private void ExecuteCancel(object parameter = null)
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets the form to initial state.
    /// </summary>
    public void ResetForm()
    {
        SelectedNetwork = string.Empty;
        Password = string.Empty;
        // Clearing SelectedNetwork only resets SelectedSSID if the network changed. This line
        // clears an SSID that was set directly while the network was already empty.
        SelectedSSID = string.Empty;
    }
}

/// <summary>
/// Event arguments for Wi-Fi connection request.
/// </summary>
public class WiFiConnectionRequestEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the SSID of the network to connect to.
    /// </summary>
    public string NetworkSSID { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the password for the network.
    /// </summary>
    public string Password { get; set; } = string.Empty;
}
