/*
 * Holds the values needed to reach an instrument as bindable properties: three separate IP address
 * strings, a username and password, an alternate-IP switch, a Linux flag, a Wi-Fi name, a timeout
 * in seconds and a retry count. Every setter stores the value and then raises PropertyChanged with
 * that property's name. There is no equality check, so assigning the same value again still
 * notifies listeners. Strings start empty, and the numeric and boolean values start at zero and
 * false.
 */
using System.ComponentModel;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// This class stores instrument connection information e.g. IP address, Username, and Password.
/// </summary>
public class ConnectionSettings : INotifyPropertyChanged
{
    /// <summary>
    /// The three address properties are stored independently; nothing in this class chooses between
    /// them or reads EnableAlternateIP.
    /// </summary>
    private string _instrumentIPAddress = string.Empty;
    public string InstrumentIPAddress
    {
        get => _instrumentIPAddress;
        set
        {
            _instrumentIPAddress = value;
            OnPropertyChanged(nameof(InstrumentIPAddress));
        }
    }

    private string _defaultIPAddress = string.Empty;
    public string DefaultIPAddress
    {
        get => _defaultIPAddress;
        set
        {
            _defaultIPAddress = value;
            OnPropertyChanged(nameof(DefaultIPAddress));
        }
    }

    private string _userProvidedIPAddress = string.Empty;
    public string UserProvidedIPAddress
    {
        get => _userProvidedIPAddress;
        set
        {
            _userProvidedIPAddress = value;
            OnPropertyChanged(nameof(UserProvidedIPAddress));
        }
    }

    private string _username = string.Empty;
    public string Username
    {
        get => _username;
        set
        {
            _username = value;
            OnPropertyChanged(nameof(Username));
        }
    }

    private string _password = string.Empty;
    public string Password
    {
        get => _password;
        set
        {
            _password = value;
            OnPropertyChanged(nameof(Password));
        }
    }

    private bool _enableAlternateIP;
    public bool EnableAlternateIP
    {
        get => _enableAlternateIP;
        set
        {
            _enableAlternateIP = value;
            OnPropertyChanged(nameof(EnableAlternateIP));
        }
    }

    private bool _isLinux;
    public bool IsLinux
    {
        get => _isLinux;
        set
        {
            _isLinux = value;
            OnPropertyChanged(nameof(IsLinux));
        }
    }

    private string _connectedWifiName = string.Empty;
    public string ConnectedWifiName
    {
        get => _connectedWifiName;
        set
        {
            _connectedWifiName = value;
            OnPropertyChanged(nameof(ConnectedWifiName));
        }
    }

    /// <summary>
    /// No range check is made, so zero or negative values are stored and reported like any other.
    /// </summary>
    private int _connectionTimeoutSeconds;
    public int ConnectionTimeoutSeconds
    {
        get => _connectionTimeoutSeconds;
        set
        {
            _connectionTimeoutSeconds = value;
            OnPropertyChanged(nameof(ConnectionTimeoutSeconds));
        }
    }

    private int _retryAttempts;
    public int RetryAttempts
    {
        get => _retryAttempts;
        set
        {
            _retryAttempts = value;
            OnPropertyChanged(nameof(RetryAttempts));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// With no subscribers PropertyChanged is null and the call does nothing; because the method is
    /// virtual, a subclass can override it to react to every property change.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
