/*
 * Holds one output-format choice for the conversion dialog: the format, a fixed title and
 * description, and two flags. IsSelected and IsEnabled raise change notifications through
 * SetProperty, so the dialog's view-model can react to selection changes and switch options on or
 * off after it detects the instrument.
 */
using System.ComponentModel;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// Represents a selectable output format option in the dialog.
    /// </summary>
    public class ConvertDataFormatOptionViewModel : ViewModelBase
    {
        private bool _isSelected;
        private bool _isEnabled;

        /// <summary>
        /// isEnabled defaults to true, but the conversion dialog passes false so that every option
        /// starts switched off.
        /// </summary>
        public ConvertDataFormatOptionViewModel(OutputFormat format, string title, string description, bool isEnabled = true)
        {
            Format = format;
            Title = title;
            Description = description;
            IsEnabled = isEnabled;
        }

        public OutputFormat Format { get; }

        public string Title { get; }

        public string Description { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }
    }
}
