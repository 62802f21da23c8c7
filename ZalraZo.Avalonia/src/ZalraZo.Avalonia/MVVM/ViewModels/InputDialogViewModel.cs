/*
 * Holds a text-input dialog's title, prompt and typed text, and turns its Ok and Cancel commands
 * into the OkRequested and CancelRequested events for whatever owns the dialog to handle. Ok can
 * run only while the text has a non-whitespace character.
 */
using System;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    public class InputDialogViewModel : ViewModelBase
    {
        private string _title;
        private string _prompt;
        private string _inputText;

        /// <summary>
        /// defaultValue prefills InputText, which decides whether Ok can run before anything is
        /// typed.
        /// </summary>
        public InputDialogViewModel(string title, string prompt, string defaultValue = "")
        {
            _title = title;
            _prompt = prompt;
            _inputText = defaultValue;
            
            InitializeCommands();
        }

        #region Properties

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Prompt
        {
            get => _prompt;
            set => SetProperty(ref _prompt, value);
        }

        public string InputText
        {
            get => _inputText;
            set => SetProperty(ref _inputText, value);
        }

        public ICommand OkCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        #endregion

        #region Events

        public event EventHandler OkRequested;
        public event EventHandler CancelRequested;

        #endregion

        #region Methods

        private void InitializeCommands()
        {
            // Only Ok gets a CanExecute predicate; Cancel is built without one.
            OkCommand = new RelayCommand(ExecuteOk, CanExecuteOk);
            CancelCommand = new RelayCommand(ExecuteCancel);
        }

        private void ExecuteOk(object parameter)
        {
            OkRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Example: "  " gives false and Ok is unavailable, while "a" gives true.
        /// </summary>
        private bool CanExecuteOk(object parameter)
        {
            return !string.IsNullOrWhiteSpace(InputText);
        }

        private void ExecuteCancel(object parameter)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// The InputText setter doesn't re-query CanExecuteOk, so callers invoke this after the
        /// text changes. Because of the cast, nothing happens if OkCommand is not a RelayCommand.
        /// </summary>
        public void OnInputTextChanged()
        {
            (OkCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
}
