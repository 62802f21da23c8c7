namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// An unset LinuxArchitecture reads as Unknown, the zero value.
/// </summary>
internal enum LinuxArchitecture
{
    Unknown,
    X64,
    Arm64
}
