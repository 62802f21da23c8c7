using System.ComponentModel.DataAnnotations;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// Security and encryption settings
/// </summary>
public class SecuritySettings
{
    /// <summary>
    /// Whether encryption is enabled for sensitive data
    /// </summary>
    public bool EncryptPasswords { get; set; } = true;
    
    /// <summary>
    /// Session timeout in minutes
    /// </summary>
    [Range(5, 480)]
    public int SessionTimeoutMinutes { get; set; } = 60;
    
    /// <summary>
    /// Whether platform-specific keychain/credential vaults should be used
    /// </summary>
    public bool UseKeychain { get; set; } = false;
}
