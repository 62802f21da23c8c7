/*
 * Finds conversion inputs in a project folder and flags folders that are well-known user or system
 * locations. A static set of normalized special-folder paths is built once per process. The
 * warning checks compare the normalized project path against that set exactly, ignoring case. The
 * discovery methods are lazy iterators, so their checks and scans run only when a caller
 * enumerates them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;
public sealed class DataDiscoveryService : IDataDiscoveryService
{
  /// <summary>
  /// Holds full paths with trailing separators removed, compared case-insensitively; only the
  /// static constructor fills it.
  /// </summary>
  private static readonly HashSet<string> SystemFolderCandidates;
  private readonly IMessageService _messageService;
  static DataDiscoveryService()
  {
    SystemFolderCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    InitializeSystemFolderCandidates();
  }
  public DataDiscoveryService(IMessageService messageService)
  {
    _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
  }
  public string ServiceName => nameof(DataDiscoveryService);
  public IEnumerable<ConversionItem> GetDateDirectories(string projectFolder)
  {
    // Only the first subdirectory returned is treated as the date folder, and its immediate
    // children become directory items. With no subdirectories, dateDir stays empty,
    // Directory.Exists returns false for it, and nothing is yielded.
    var full = Directory.GetDirectories(projectFolder);
    string dateDir = string.Empty;
    if (full.Length > 0)
    {
      dateDir = full[0];
    }
    else
    {
      Console.WriteLine("No subdirectories found.");
    }
    if (!Directory.Exists(dateDir))
    {
      yield break;
    }
    foreach (var stationDir in Directory.EnumerateDirectories(dateDir))
    {
      yield return new ConversionItem(stationDir, IsDirectory: true);
    }
  }
  public IEnumerable<ConversionItem> GetAllRalnevanFiles(string projectFolder)
  {
    // The warning is raised when enumeration starts, before the existence check, so a listed
    // location that does not exist still triggers it.
    if (IsCommonSystemFolder(projectFolder, out var matched))
    {
      NotifySystemFolderWarning(matched!);
    }
    if (!Directory.Exists(projectFolder))
    {
      yield break;
    }
    // Searches every nested folder, and each match becomes a file item.
    foreach (var file in Directory.EnumerateFiles(projectFolder, "*.ralnevan", SearchOption.AllDirectories))
    {
      yield return new ConversionItem(file, IsDirectory: false);
    }
  }
  public bool HasValidStationFile(string ralnevanPath)
  {
    // For data/site1.ralnevan this checks data/site1.stn. A missing or zero-length station file,
    // or any error reading its size, gives false.
    string stnPath = Path.ChangeExtension(ralnevanPath, ".stn");
    if (!File.Exists(stnPath))
    {
      return false;
    }
    try
    {
      var info = new FileInfo(stnPath);
      return info.Length > 0;
    }
    catch
    {
      return false;
    }
  }
  private static void InitializeSystemFolderCandidates()
  {
    // Each add swallows its own exceptions and skips blank paths, so a folder the platform does
    // not define is simply absent from the set.
    AddSpecialFolder(Environment.SpecialFolder.Desktop);
    AddSpecialFolder(Environment.SpecialFolder.MyDocuments);
    AddSpecialFolder(Environment.SpecialFolder.MyPictures);
    AddSpecialFolder(Environment.SpecialFolder.MyVideos);
    AddSpecialFolder(Environment.SpecialFolder.MyMusic);
    AddSpecialFolder(Environment.SpecialFolder.CommonDocuments);
    AddSpecialFolder(Environment.SpecialFolder.CommonDesktopDirectory);
    AddSpecialFolder(Environment.SpecialFolder.UserProfile);
    // Adds profile-relative paths alongside the special folders; any that equal an entry already
    // added collapse in the set.
    AddUserProfileChild("Documents");
    AddUserProfileChild("Downloads");
    AddUserProfileChild("Desktop");
    AddUserProfileChild("Pictures");
    AddUserProfileChild("Music");
    AddUserProfileChild("Videos");
    AddUserProfileChild("Users");
  }
  private static void AddSpecialFolder(Environment.SpecialFolder specialFolder)
  {
    try
    {
      AddSystemFolderCandidate(Environment.GetFolderPath(specialFolder));
    }
    catch
    {
    }
  }
  private static void AddUserProfileChild(string childName)
  {
    try
    {
      string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      if (string.IsNullOrWhiteSpace(userProfile)) return;
      AddSystemFolderCandidate(Path.Combine(userProfile, childName));
    }
    catch
    {
    }
  }
  private static void AddSystemFolderCandidate(string path)
  {
    if (string.IsNullOrWhiteSpace(path)) return;
    try
    {
      string normalized = NormalizePath(path);
      if (!string.IsNullOrEmpty(normalized))
      {
        SystemFolderCandidates.Add(normalized);
      }
    }
    catch
    {
    }
  }
  public bool TryGetSystemFolderWarning(string projectFolder, out string? warningMessage)
  {
    // When the folder is not a listed location, the method returns false and the message stays
    // empty.
    warningMessage = string.Empty;
    if (!IsCommonSystemFolder(projectFolder, out var matched))
    {
      return false;
    }
    warningMessage = BuildSystemFolderWarning(matched!);
    return true;
  }
  private static string BuildSystemFolderWarning(string folderName)
  {
    return $"The selected folder '{folderName}' is a common system location. Converting directly from system folders like Documents, Downloads, or Desktop can be slow and may include unrelated files. Consider choosing a dedicated project folder instead.";
  }
  private static string ExtractDisplayFolderName(string candidate)
  {
    // Gives the last path segment, such as "Downloads". For a path with no final name, the whole
    // candidate is shown instead.
    string? folderName = Path.GetFileName(candidate);
    if (!string.IsNullOrEmpty(folderName))
    {
      return folderName;
    }
    return candidate;
  }
  private static bool IsCommonSystemFolder(string projectFolder, out string? matchedFolderName)
  {
    matchedFolderName = string.Empty;
    if (string.IsNullOrWhiteSpace(projectFolder)) return false;
    string normalizedProject;
    // A path that GetFullPath rejects is treated as not being a system folder.
    try
    {
      normalizedProject = NormalizePath(projectFolder);
    }
    catch
    {
      return false;
    }
    // Only exact matches count. Documents with a trailing separator normalizes equal to the
    // Documents candidate, but a subfolder such as Documents/Survey does not match.
    foreach (var candidate in SystemFolderCandidates)
    {
      if (string.Equals(normalizedProject, candidate, StringComparison.OrdinalIgnoreCase))
      {
        matchedFolderName = ExtractDisplayFolderName(candidate);
        return true;
      }
    }
    return false;
  }
  private static string NormalizePath(string path)
  {
    // Trimming makes "X/" and "X" compare equal. A root such as "/" trims to empty, which
    // AddSystemFolderCandidate then skips.
    return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
  }
  private void NotifySystemFolderWarning(string folderName)
  {
    // The message call is not awaited, so enumeration continues without waiting on the dialog.
    _messageService.ShowInformationAsync(BuildSystemFolderWarning(folderName), "Folder Selection");
  }
}
