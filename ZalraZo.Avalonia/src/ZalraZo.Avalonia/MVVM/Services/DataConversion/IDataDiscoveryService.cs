using System.Collections.Generic;
using ZalraZo.Avalonia;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;

public interface IDataDiscoveryService : IService
{
    /// <summary>
    /// Returns IEnumerable, so results may be produced lazily; materialize them before enumerating
    /// more than once.
    /// </summary>
    IEnumerable<ConversionItem> GetDateDirectories(string projectFolder);

    IEnumerable<ConversionItem> GetAllRalnevanFiles(string projectFolder);

    /// <summary>
    /// Takes a RALNEVAN path, not the project folder the other members take.
    /// </summary>
    bool HasValidStationFile(string ralnevanPath);

    /// <summary>
    /// Lightweight structural check for a suspicious top-level "System" subfolder inside
    /// a project folder. Returns true and a user-facing warning when present; false and
    /// an empty message otherwise. Never throws — filesystem access errors are swallowed
    /// to keep this fast and fail-safe for the selection gate.
    /// </summary>
    bool TryGetSystemFolderWarning(string projectFolder, out string warningMessage);
}
