using System.Collections.ObjectModel;

namespace ZalraZo.Avalonia.MVVM.Models
{
    /// <summary>
    /// Observable collection used by view models for bindable lists.
    /// </summary>
    public class ObservableCollectionBase<T> : ObservableCollection<T>
    {
    }
}
