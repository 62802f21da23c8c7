using System;
using Avalonia.Media.Imaging;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Models.FileManagement;

/// <summary>
/// One entry of a local or remote file list (file, folder or the ".." parent link).
/// </summary>
public class FileItem : ViewModelBase
{
    private Bitmap? _icon;

    /// <summary>
    /// These plain properties raise no PropertyChanged, and neither do IsParentLink, SizeText or
    /// ModifiedText, which derive from them. Set them before the item is shown.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public bool IsRemote { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// default(DateTime) stands for an unknown date; ModifiedText is then empty.
    /// </summary>
    public DateTime DateModified { get; set; }

    /// <summary>Icon shown in the list; set after creation, so changes are notified.</summary>
    public Bitmap? Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    /// <summary>True for the ".." entry that navigates to the parent folder.</summary>
    public bool IsParentLink => IsDirectory && Name == "..";

    /// <summary>Size column of the file lists (MainFormView's item templates): "12.3 KB"; empty for folders.</summary>
    public string SizeText => IsDirectory ? string.Empty
        : new global::ZalraZo.FileSizeConverter().Convert(Size, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string ?? string.Empty;

    /// <summary>Modified column of the file lists; empty for the ".." link and unknown dates.</summary>
    public string ModifiedText => IsParentLink || DateModified == default ? string.Empty : DateModified.ToString("yyyy-MM-dd HH:mm");
}
