/*
 * Wraps a DeviceProfile for the tray UI, passing reads and name edits straight through to the
 * shared model and deriving display text from its device type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Connector.Shared.Models;

namespace Connector.Tray.ViewModels
{
    public class DeviceViewModel : ObservableObject
    {
        private readonly DeviceProfile _model;

        public string Status { get; set; } = "Idle";

        public DeviceViewModel(DeviceProfile model)
        {
            _model = model;
        }

        public DeviceProfile Model => _model;

        public System.Guid Id => _model.Id;

        public string Name
        {
            get => _model.Name;
            set
            {
                _model.Name = value;
                // Notifies bindings of "Name", taken from the caller member name, after the model
                // already holds the new value.
                OnPropertyChanged();
            }
        }

        public string Type => _model.Type.ToString();
        
        public string Detail 
        {
            get 
            {
                // Printers show their printer name, scales show protocol with connection type in
                // parentheses, and any other type shows an empty string.
                if (_model.Type == DeviceType.Printer) return _model.PrinterName;
                if (_model.Type == DeviceType.Scale) return $"{_model.Protocol} ({_model.ConnectionType})";
                return "";
            }
        }
    }
}
