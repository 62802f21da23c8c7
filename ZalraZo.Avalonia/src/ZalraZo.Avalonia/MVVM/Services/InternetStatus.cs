namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// An unset InternetStatus reads as Unknown, the zero value.
/// </summary>
internal enum InternetStatus
{
    Unknown,
    Online,
    SignInRequired,
    NoDns,
    Offline
}
