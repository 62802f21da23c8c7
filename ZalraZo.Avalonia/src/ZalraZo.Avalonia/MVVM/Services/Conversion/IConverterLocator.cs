/*
 * Resolves a converter executable's path from its name and checks whether that path exists.
 */
namespace ZalraZo.Avalonia.MVVM.Services.Conversion;

public interface IConverterLocator : IService
{
    string GetExecutablePath(string converterName);

    bool ConverterExists(string converterPath);
}
