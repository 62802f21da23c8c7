/*
 * Finds conversion inputs in a project folder as date directories or ralnevan files, checks
 * station files, and can return a system-folder warning.
 */
using ZalraZo.Avalonia.MVVM.Services.Conversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.Conversion;

public interface IDataDiscoveryService : IService
{
    IEnumerable<ConversionItem> GetDateDirectories(string projectFolder);

    IEnumerable<ConversionItem> GetAllRalnevanFiles(string projectFolder);

    bool HasValidStationFile(string ralnevanPath);

    bool TryGetSystemFolderWarning(string projectFolder, out string warningMessage);
}
