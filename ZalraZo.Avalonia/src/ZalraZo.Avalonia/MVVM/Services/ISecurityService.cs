using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.Configuration;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Security service for encryption and secure credential storage.
/// </summary>
public interface ISecurityService : IService
{
    Task<string> EncryptAsync(string plainText);
    Task<string> DecryptAsync(string encryptedText);
    Task StoreCredentialAsync(string key, string username, string password);
    /// <summary>
    /// Returns a nullable tuple; callers must handle null before reading Username or Password.
    /// </summary>
    Task<(string Username, string Password)?> RetrieveCredentialAsync(string key);
    Task RemoveCredentialAsync(string key);
    bool IsSecureStorageAvailable { get; }

}
