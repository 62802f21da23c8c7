/*
 * Encrypts strings and stores username/password pairs as encrypted files in the application data
 * directory. On Windows, strings are protected with DPAPI for the current user; elsewhere with
 * AES-GCM under a 32-byte key kept in a credentials.key file that is created on first use. A
 * credential is written to "<key>.cred" as "username:password" after passing through EncryptAsync,
 * and retrieval reads the file, decrypts it and splits it at the first colon. The Windows, macOS
 * and Linux branches all reach the same file helpers, and one static lock serialises file access
 * across every instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Security service for encrypting passwords and securely storing credentials
/// </summary>
public class SecurityService : ISecurityService
{
    /// <summary>
    /// Passed as DPAPI optional entropy on Windows and as AES-GCM associated data elsewhere, so
    /// decryption needs the same bytes that encryption used; with other bytes, stored values fail
    /// to open and DecryptAsync hands back its input or the raw decoded bytes.
    /// </summary>
    private readonly byte[] _entropy;

    public string ServiceName => "Security Service";
    /// <summary>
    /// Reports only what the platform helper says about the named feature; nothing in this class
    /// reads it, and credentials go to files either way.
    /// </summary>
    public bool IsSecureStorageAvailable => ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.IsPlatformFeatureSupported("keychainaccess");

    // Use a serialization lock for file access to prevent concurrent write crashes
    private static readonly object _credentialFileLock = new object();
    /// <summary>
    /// Folder name passed to GetAppDataDirectory, so the key file and every .cred file share one
    /// directory.
    /// </summary>
    private const string ServiceDisplayName = "ZalraZo";
    /// <summary>
    /// Sealed layout on non-Windows is [12-byte nonce][16-byte tag][ciphertext], so any sealed
    /// value is at least 28 bytes long.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public SecurityService()
    {
        // Fixed entropy used for data protection
        _entropy = Encoding.UTF8.GetBytes("ZalraZo.Security.Salt.2024");
    }

    /// <summary>
    /// Null throws inside the task, so the exception surfaces when the task is awaited rather than
    /// at the call; empty input returns empty without touching any key. Example: "hello" is 5 UTF-8
    /// bytes, giving 12 + 16 + 5 = 33 sealed bytes, or 44 base64 characters.
    /// </summary>
    public Task<string> EncryptAsync(string plainText)
    {
        return Task.Run(() =>
        {
            if (plainText == null)
                throw new ArgumentNullException(nameof(plainText));

            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            try
            {
                // Use platform-specific encryption
                if (OperatingSystem.IsWindows())
                {
                    return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), _entropy, DataProtectionScope.CurrentUser));
                }
                else
                {
                    // For Linux/macOS, use AES-GCM with the user's own key file: nonce, tag and cipher text in base64
                    var bytes = Encoding.UTF8.GetBytes(plainText);
                    var sealedBytes = new byte[NonceSize + TagSize + bytes.Length];
                    // A fresh random nonce per call means the same text encrypts differently every
                    // time; the nonce is kept in the output because decryption needs it.
                    RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, NonceSize));
                    using var aes = new AesGcm(GetOrCreateFileKey(), TagSize);
                    // Arguments are nonce, plaintext, ciphertext destination, tag destination and
                    // associated data; the tag and ciphertext slices must match the layout
                    // OpenWithFileKey reads.
                    aes.Encrypt(sealedBytes.AsSpan(0, NonceSize), bytes, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize), _entropy);
                    return Convert.ToBase64String(sealedBytes);
                }
            }
            catch (Exception)
            {
                // Fallback to plain text if encryption fails
                return plainText;
            }
        });
    }

    /// <summary>
    /// Returns input that is not ciphertext unchanged. Windows: bad base64 (FormatException) or a
    /// failed Unprotect (CryptographicException) yields the input. Elsewhere, the base64-decoded
    /// bytes are opened if possible, else read as UTF-8. Any other exception becomes an
    /// ArgumentException.
    /// </summary>
    public Task<string> DecryptAsync(string encryptedText)
    {
        return Task.Run(() =>
        {
            if (encryptedText == null)
                throw new ArgumentNullException(nameof(encryptedText));

            if (string.IsNullOrEmpty(encryptedText))
                return string.Empty;

            // Detect if this is actually encrypted (base64-encoded)
            // If encryption succeeded, the value should be valid Base64
            byte[] bytes;
            string result;

            try
            {
                if (OperatingSystem.IsWindows())
                {
                    bytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), _entropy, DataProtectionScope.CurrentUser);
                    result = Encoding.UTF8.GetString(bytes);
                }
                else
                {
                    bytes = Convert.FromBase64String(encryptedText);
                    // Values stored before AES-GCM are base64 only: they fail the tag check and read as they are
                    result = Encoding.UTF8.GetString(OpenWithFileKey(bytes) ?? bytes);
                }
            }
            catch (FormatException)
            {
                // Not valid Base64 - this is plaintext, return as-is
                result = encryptedText;
            }
            catch (CryptographicException)
            {
                // Not valid encrypted data - this is plaintext from fallback, return as-is
                result = encryptedText;
            }
            catch (Exception ex)
            {
                // Other exceptions indicate an issue with decryption
                throw new ArgumentException("Invalid encrypted text format", nameof(encryptedText), ex);
            }

            return result;
        });
    }

    /// <summary>
    /// Argument checks throw before any file work; an empty username or password is accepted.
    /// Exceptions from the file helpers propagate through the returned task.
    /// </summary>
    public Task StoreCredentialAsync(string key, string username, string password)
    {
        return Task.Run(() =>
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be empty", nameof(key));
            if (username == null)
                throw new ArgumentNullException(nameof(username));
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            try
            {
                if (OperatingSystem.IsWindows())
                {
                    StoreWindowsCredential(key, username, password);
                }
                else if (OperatingSystem.IsMacOS())
                {
                    StoreMacOSCredential(key, username, password);
                }
                else
                {
                    StoreLinuxCredential(key, username, password);
                }
            }
            catch (Exception)
            {
                throw;
            }
        });
    }

    /// <summary>
    /// Argument errors still throw, but once the try is reached any failure, a missing file or
    /// content without a colon all give null, so callers cannot tell these apart.
    /// </summary>
    public Task<(string Username, string Password)?> RetrieveCredentialAsync(string key)
    {
        return Task.Run(() =>
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be empty", nameof(key));

            try
            {
                if (OperatingSystem.IsWindows())
                {
                    return RetrieveWindowsCredential(key);
                }
                else if (OperatingSystem.IsMacOS())
                {
                    return RetrieveMacOSCredential(key);
                }
                else
                {
                    return RetrieveLinuxCredential(key);
                }
            }
            catch (Exception)
            {
                return null;
            }
        });
    }

    /// <summary>
    /// Removing a key that has no file is not an error.
    /// </summary>
    public Task RemoveCredentialAsync(string key)
    {
        return Task.Run(() =>
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be empty", nameof(key));

            try
            {
                if (OperatingSystem.IsWindows())
                {
                    RemoveWindowsCredential(key);
                }
                else if (OperatingSystem.IsMacOS())
                {
                    RemoveMacOSCredential(key);
                }
                else
                {
                    RemoveLinuxCredential(key);
                }
            }
            catch (Exception)
            {
                throw;
            }
        });
    }

    #region Platform-specific Credential Storage

    /// <summary>
    /// Each of the nine per-OS wrappers in this region forwards unchanged to the matching
    /// encrypted-file helper.
    /// </summary>
    private void StoreWindowsCredential(string key, string username, string password)
    {
        StoreEncryptedCredentialFile(key, username, password);
    }

    private (string Username, string Password)? RetrieveWindowsCredential(string key)
    {
        return RetrieveEncryptedCredentialFile(key);
    }

    private void RemoveWindowsCredential(string key)
    {
        RemoveEncryptedCredentialFile(key);
    }

    private void StoreMacOSCredential(string key, string username, string password)
    {
        StoreEncryptedCredentialFile(key, username, password);
    }

    private (string Username, string Password)? RetrieveMacOSCredential(string key)
    {
        return RetrieveEncryptedCredentialFile(key);
    }

    private void RemoveMacOSCredential(string key)
    {
        RemoveEncryptedCredentialFile(key);
    }

    private void StoreLinuxCredential(string key, string username, string password)
    {
        StoreEncryptedCredentialFile(key, username, password);
    }

    private (string Username, string Password)? RetrieveLinuxCredential(string key)
    {
        return RetrieveEncryptedCredentialFile(key);
    }

    private void RemoveLinuxCredential(string key)
    {
        RemoveEncryptedCredentialFile(key);
    }

    #endregion

    #region Encrypted File Storage (Cross-platform fallback)

    /// <summary>
    /// Blocks on EncryptAsync before taking the lock, because on non-Windows encryption takes the
    /// same lock inside GetOrCreateFileKey. Example: key "mail", user "ann", password "p:w" gives
    /// mail.cred holding the encryption of "ann:p:w"; retrieval splits at the first colon and
    /// returns ("ann", "p:w").
    /// </summary>
    private void StoreEncryptedCredentialFile(string key, string username, string password)
    {
        var dataDir = ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.GetAppDataDirectory(ServiceDisplayName);
        ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.EnsureDirectoryExists(dataDir);
        var filePath = Path.Combine(dataDir, $"{key}.cred");
        var credential = $"{username}:{password}";
        var encryptedCredential = EncryptAsync(credential).Result;

        // Ensure exclusive and synchronized access to prevent IOException
        lock (_credentialFileLock)
        {
            WriteAllTextWithRetry(filePath, encryptedCredential);
        }
        // Permissions are applied after the lock is released, on every write, including overwrites
        // of an existing file.
        SetRestrictiveFilePermissions(filePath);
    }

    /// <summary>
    /// Makes up to five attempts: after IOEx failures 1–4 it sleeps 50, 100, 150 and 200 ms (500 ms
    /// in all), and the fifth IOException fails the filter and propagates. FileMode.Create replaces
    /// any existing content, and FileShare.None keeps other openers out while writing.
    /// </summary>
    private static void WriteAllTextWithRetry(string path, string contents)
    {
        int retries = 1;
        while (true)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream);
                writer.Write(contents);
                break;
            }
            catch (IOException) when (retries < 5)
            {
                System.Threading.Thread.Sleep(50 * retries);
                retries++;
            }
        }
    }

    /// <summary>
    /// Same five-attempt schedule as the writer; FileShare.Read lets readers overlap, but it
    /// conflicts with a writer holding FileShare.None. Non-IO exceptions, including a file that is
    /// missing, are thrown at once.
    /// </summary>
    private static string ReadAllTextWithRetry(string path)
    {
        int retries = 1;
        while (true)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (IOException) when (retries < 5)
            {
                System.Threading.Thread.Sleep(50 * retries);
                retries++;
            }
        }
    }

    /// <summary>
    /// The existence check and the read share the lock, so a delete in this process cannot fall
    /// between them. Decryption runs outside the lock. If decryption returns the stored base64
    /// unchanged, it has no colon, since base64 never contains one, so the result is null.
    /// </summary>
    private (string Username, string Password)? RetrieveEncryptedCredentialFile(string key)
    {
        var dataDir = ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.GetAppDataDirectory(ServiceDisplayName);
        var filePath = Path.Combine(dataDir, $"{key}.cred");
        
        string encryptedCredential;
        lock (_credentialFileLock)
        {
            if (!File.Exists(filePath))
                return null;
            encryptedCredential = ReadAllTextWithRetry(filePath);
        }
        
        var credential = DecryptAsync(encryptedCredential).Result;
        
        var parts = credential.Split(':', 2);
        return parts.Length == 2 ? (parts[0], parts[1]) : null;
    }

    /// <summary>
    /// Check and delete sit under the lock, so a concurrent read in this process sees the file
    /// either whole or gone.
    /// </summary>
    private void RemoveEncryptedCredentialFile(string key)
    {
        var dataDir = ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.GetAppDataDirectory(ServiceDisplayName);
        var filePath = Path.Combine(dataDir, $"{key}.cred");
        
        lock (_credentialFileLock)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
    }

    /// <summary>
    /// Recomputed on each access; it sits beside the .cred files in the same data directory.
    /// </summary>
    private static string KeyFilePath => Path.Combine(
        ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.GetAppDataDirectory(ServiceDisplayName), "credentials.key");

    /// <summary>
    /// Creates the key only if absent, and the whole check-create-read sequence holds the lock.
    /// Thirty-two random bytes give an AES-256 key, and UnixCreateMode sets owner read/write at
    /// creation, so the key file never exists with wider permissions. Deleting this file leaves
    /// earlier sealed values unopenable; DecryptAsync then returns their raw decoded bytes as text.
    /// </summary>
    private static byte[] GetOrCreateFileKey()
    {
        var keyFilePath = KeyFilePath;
        lock (_credentialFileLock)
        {
            if (!File.Exists(keyFilePath))
            {
                ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.EnsureDirectoryExists(Path.GetDirectoryName(keyFilePath)!);
                using var stream = new FileStream(keyFilePath, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(keyFilePath);
        }
    }

    /// <summary>
    /// Unlike encryption, this never creates a key file: with no key, nothing can open. Returns the
    /// plaintext, or null when the data is too short, the key file is absent or authentication
    /// fails.
    /// </summary>
    private byte[]? OpenWithFileKey(byte[] sealedBytes)
    {
        var keyFilePath = KeyFilePath;
        if (sealedBytes.Length < NonceSize + TagSize || !File.Exists(keyFilePath))
            return null;

        // Plaintext length is total minus 28; a 33-byte sealed value yields 5 bytes.
        var plain = new byte[sealedBytes.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(File.ReadAllBytes(keyFilePath), TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize), plain, _entropy);
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the data directory to 700 first, then the file to 600 through a /bin/chmod child
    /// process that is awaited; its exit code is not checked. Every failure is swallowed. On
    /// Windows, or a platform that is neither Linux nor macOS, neither command runs.
    /// </summary>
    private void SetRestrictiveFilePermissions(string filePath)
    {
        try
        {
            // First set directory permissions to prevent access to the directory
            var dataDir = ZalraZo.Avalonia.Configuration.PlatformConfigurationHelper.GetAppDataDirectory(ServiceDisplayName);
            SetDirectoryPermissions(dataDir);

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Set file permissions to 600 (read/write for owner only) on Unix-like systems
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    try
                    {
                        // ArgumentList passes the path as a single argument with no shell, so
                        // spaces in the path do not split it.
                        var process = new System.Diagnostics.Process
                        {
                            StartInfo = new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = "/bin/chmod",
                                ArgumentList = { "600", filePath },
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                        process.Start();
                        process.WaitForExit();
                    }
                    catch
                    {
                        // Fallback: permissions will be set by default
                    }
                }
            }
        }
        catch
        {
            // Last resort: file will have default permissions, still encrypted
        }
    }

    /// <summary>
    /// Runs chmod 700 on the directory itself, not recursively, and only on Linux or macOS; any
    /// failure is ignored.
    /// </summary>
    private void SetDirectoryPermissions(string directoryPath)
    {
        try
        {
            // Set directory permissions to 700 (access for owner only) on Unix-like systems
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                try
                {
                    var process = new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "/bin/chmod",
                            ArgumentList = { "700", directoryPath },
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    process.Start();
                    process.WaitForExit();
                }
                catch
                {
                    // Fallback: directory permissions will be set by default
                }
            }
        }
        catch
        {
            // Ignore directory permission errors
        }
    }

    #endregion
}
