namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// An unset UpdateNodeRole reads as SingleNode, the zero value.
/// </summary>
internal enum UpdateNodeRole
{
    SingleNode,
    Primary,
    Secondary
}
