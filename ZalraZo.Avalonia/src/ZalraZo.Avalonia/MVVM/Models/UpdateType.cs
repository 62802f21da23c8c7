namespace ZalraZo.Avalonia.MVVM.Models;

/// <summary>
/// default(UpdateType) is Sapi, because it is the first member.
/// </summary>
public enum UpdateType
{
    Sapi,
    Firmware
}
