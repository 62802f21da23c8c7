using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// View model for one serial device row in the Connected Devices tab: the device's stable
    /// identity, the serial port it is currently mapped to (as last reported by the remote host),
    /// and a pending assignment that has not been applied yet.
    /// </summary>
    public sealed class SerialDeviceRowViewModel : ViewModelBase
    {
        /// <summary>
        /// This sentinel heads both option lists. All comparisons against it are exact, so the text
        /// must match everywhere it is used.
        /// </summary>
        public const string NoneOption = "— None —";

        private readonly Func<SerialDeviceRowViewModel, Task> _apply;

        private string? _currentComName;
        private string _selectedComTarget = NoneOption;
        private string _selectedAuxTarget = NoneOption;
        private int _currentAuxNumber;
        private string? _assignStatus;
        private bool _isBusy;

        public SerialDeviceRowViewModel(RemoteSerialDevice device, Func<SerialDeviceRowViewModel, Task> apply)
        {
            Device = device ?? throw new ArgumentNullException(nameof(device));
            _apply = apply ?? throw new ArgumentNullException(nameof(apply));

            // The selected target starts equal to the current mapping, and the aux baseline (0)
            // matches None. A new row therefore has nothing to apply.
            _currentComName = device.ComName; // scanner-populated initial state
            _selectedComTarget = device.ComName is null ? NoneOption : ToComOption(device.ComName);

            ComOptions = new List<string> { NoneOption };
            // Only COM1–COM10 are offered. A device on ttyUSB12 maps to "COM12", which is not in
            // this list.
            ComOptions.AddRange(Enumerable.Range(1, 10).Select(n => $"COM{n}"));

            AuxOptions = new List<string> { NoneOption };
            AuxOptions.AddRange(Enumerable.Range(1, 4).Select(n => $"Aux Port {n}"));

            // CanApply is re-queried when SelectedComTarget, SelectedAuxTarget or IsBusy changes.
            ApplyCommandImpl = new AsyncRelayCommand(_ => _apply(this), _ => CanApply());
        }

        public RemoteSerialDevice Device { get; }

        public string DisplayName => Device.DisplayName;
        public string VendorLabel => Device.VendorLabel;
        public string NodePath => Device.Path;
        public bool IsSupported => Device.IsSupported;
        public bool HasSerial => !string.IsNullOrEmpty(Device.Serial);
        public bool HasVidPid => !string.IsNullOrEmpty(Device.VendorId) && !string.IsNullOrEmpty(Device.ProductId);
        /// <summary>
        /// The serial is preferred, then "VID:PID", then a dash.
        /// </summary>
        public string SerialOrId => HasSerial ? Device.Serial! : (HasVidPid ? Device.VendorId + ":" + Device.ProductId : "—");

        /// <summary>The remote serial scanner identifies devices by serial or VID/PID; without either, mapping is unavailable.</summary>
        public bool CanMapCom => HasSerial || HasVidPid;

        /// <summary>Aux assignment needs the device node path.</summary>
        public bool CanSetAux => !string.IsNullOrEmpty(Device.Path);

        public List<string> ComOptions { get; }
        public List<string> AuxOptions { get; }

        /// <summary>Serial port the host currently reports for this device ("/dev/ttyUSB2"), or the raw node path when unmapped.</summary>
        public string? EffectivePath => _currentComName is null ? Device.Path : "/dev/" + _currentComName;

        public string? CurrentComName
        {
            get => _currentComName;
            set
            {
                // Both derived properties are raised only when the stored name actually changes.
                if (SetProperty(ref _currentComName, value))
                {
                    OnPropertyChanged(nameof(CurrentComDisplay));
                    OnPropertyChanged(nameof(EffectivePath));
                }
            }
        }

        public string CurrentComDisplay => _currentComName is null ? "—" : ToComOption(_currentComName);

        public string SelectedComTarget
        {
            get => _selectedComTarget;
            set
            {
                if (SetProperty(ref _selectedComTarget, value))
                    ApplyCommandImpl.RaiseCanExecuteChanged();
            }
        }

        public string SelectedAuxTarget
        {
            get => _selectedAuxTarget;
            set
            {
                if (SetProperty(ref _selectedAuxTarget, value))
                    ApplyCommandImpl.RaiseCanExecuteChanged();
            }
        }

        public string? AssignStatus
        {
            get => _assignStatus;
            set => SetProperty(ref _assignStatus, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetProperty(ref _isBusy, value))
                    ApplyCommandImpl.RaiseCanExecuteChanged();
            }
        }

        private AsyncRelayCommand ApplyCommandImpl { get; }

        public ICommand ApplyCommand => ApplyCommandImpl;

        /// <summary>Target COM number for assignment; 0 means "release".</summary>
        public int SelectedComNumber =>
            _selectedComTarget != NoneOption && int.TryParse(_selectedComTarget.AsSpan(3), out int n) ? n : 0;

        /// <summary>Target aux port number for assignment; 0 means "release".</summary>
        public int SelectedAuxNumber =>
            _selectedAuxTarget == NoneOption ? 0 :
            int.TryParse(new string(_selectedAuxTarget.Where(char.IsDigit).ToArray()), out int n) ? n : 0;

        /// <summary>Applies the freshly scanned aux port: records what hardware reports and snaps the pending aux target to it.</summary>
        public void SetScannedAux(int auxNumber)
        {
            // The baseline is updated before the target so that the CanExecuteChanged raised by
            // the setter compares against the new scan. After this, aux counts as unchanged. Zero
            // or negative means no aux port.
            _currentAuxNumber = auxNumber;
            SelectedAuxTarget = auxNumber > 0 ? $"Aux Port {auxNumber}" : NoneOption;
        }

        private bool CanApply()
        {
            // A device with no identifier and no node path can never be applied.
            if (_isBusy || (!CanMapCom && !CanSetAux))
                return false;
            // Names are compared in option form: "ttyUSB2" becomes "COM2", so choosing COM2 for
            // that device is not a change.
            string currentComOption = _currentComName is null ? NoneOption : ToComOption(_currentComName);
            bool comChanged = CanMapCom && !string.Equals(_selectedComTarget, currentComOption, StringComparison.Ordinal);
            // Aux is compared by number: "Aux Port 3" gives 3 against the last scanned value.
            bool auxChanged = CanSetAux && SelectedAuxNumber != _currentAuxNumber;
            return comChanged || auxChanged;
        }

        private static string ToComOption(string comName)
        {
            // All digits in the name are joined: "ttyACM10" gives "COM10" and "ttyS0" gives
            // "COM0". A name with no digits is returned unchanged.
            string digits = new(comName.Where(char.IsDigit).ToArray());
            return digits.Length > 0 ? "COM" + digits : comName;
        }
    }
}
