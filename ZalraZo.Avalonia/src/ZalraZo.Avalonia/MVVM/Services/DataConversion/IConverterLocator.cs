using ZalraZo.Avalonia;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;

public interface IConverterLocator : IService
{
    string GetExecutablePath(string converterName);

    /// <summary>
    /// Takes a path, not the converter name GetExecutablePath accepts.
    /// </summary>
    bool ConverterExists(string converterPath);
}
