namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Base contract for application services.
/// </summary>
public interface IService
{
    /// <summary>
    /// Most service contracts here extend this, so each implementation must supply a name.
    /// </summary>
    string ServiceName { get; }

}
