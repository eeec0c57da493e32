/*
 * Backs a dialog that edits one saved device profile, which is either an analyzer or a printer.
 * The constructor copies the profile into observable fields and then fills the port and printer
 * lists from the local machine. Save reloads the config store, finds the entry with the same Id,
 * and writes back only the fields that fit the device type and connection mode. Delete removes
 * that entry after a confirmation prompt. Save, Delete and Cancel close the window only through
 * CloseAction, which the view has to assign.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Connector.Shared.Models;
using Connector.Shared.Utils;

namespace Connector.Tray.ViewModels
{
    public partial class DeviceEditViewModel : ObservableObject
    {
        /// <summary>
        /// Only its Id is read after construction. Save and Delete use it to find the matching
        /// entry in a freshly loaded config, so the passed-in object itself is never edited.
        /// </summary>
        private readonly DeviceProfile _originalProfile;

        // Action property for closing the window. Using Action avoids direct WPF dependency in VM logic if preferred,
        // though it technically relies on code-behind execution.
        public Action? CloseAction { get; set; }

        // --- General Properties ---
        [ObservableProperty]
        private string _deviceName = "";

        [ObservableProperty]
        private string _connectorKey = "";

        [ObservableProperty]
        private DeviceType _type;

        /// <summary>
        /// Type is assigned once, in LoadFromProfile, and these flags are derived from it.
        /// </summary>
        public bool IsAnalyzer => Type == DeviceType.Analyzer;
        public bool IsPrinter => Type == DeviceType.Printer;

        // --- Analyzer Properties ---
        public ObservableCollection<string> Protocols { get; } = new ObservableCollection<string> { "ASTM", "HL7", "DICOM" };

        /// <summary>
        /// A change also runs OnProtocolChanged, which can move NetworkPort to the DICOM port.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDicom))]
        private string _protocol = "";

        [ObservableProperty]
        private string _machineName = "";

        // Connection Mode
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSerialMode), nameof(IsNetworkMode))]
        private ConnectionMode _connectionType;

        /// <summary>
        /// Both mode flags require an analyzer. A printer profile whose stored ConnectionType is
        /// Serial still gives false for both.
        /// </summary>
        public bool IsSerialMode => ConnectionType == ConnectionMode.Serial && IsAnalyzer;
        public bool IsNetworkMode => ConnectionType == ConnectionMode.Network && IsAnalyzer;
        public bool IsDicom => Protocol == "DICOM";
        public bool IsBarcodePrinter => SelectedPrinterType == PrinterType.Barcode;
        public bool IsRegularPrinter => SelectedPrinterType == PrinterType.Regular;


        // Serial Props
        public ObservableCollection<string> AvailablePorts { get; } = new ObservableCollection<string>();

        [ObservableProperty]
        private string _selectedPort = "";

        [ObservableProperty]
        private int _baudRate;
        public ObservableCollection<int> BaudRates { get; } = new ObservableCollection<int> { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

        [ObservableProperty]
        private int _dataBits;
        public ObservableCollection<int> DataBitOptions { get; } = new ObservableCollection<int> { 7, 8 };

        [ObservableProperty]
        private Parity _parity;
        /// <summary>
        /// Each entry spells the name of a System.IO.Ports.Parity member, and StopBitOptions below
        /// follows the same rule for StopBits.
        /// </summary>
        public ObservableCollection<string> ParityOptions { get; } = new ObservableCollection<string> { "None", "Even", "Odd", "Mark", "Space" };

        [ObservableProperty]
        private StopBits _stopBits;
        public ObservableCollection<string> StopBitOptions { get; } = new ObservableCollection<string> { "One", "Two", "OnePointFive" };

        // Network Props
        [ObservableProperty]
        private string _ipAddress = "";

        [ObservableProperty]
        private int _networkPort;

        [ObservableProperty]
        private string _aeTitle = "";

        [ObservableProperty]
        private bool _isClientMode;

        [ObservableProperty]
        private string _selectedEncoding = "UTF-8";
        public ObservableCollection<string> Encodings { get; } = new ObservableCollection<string> { "UTF-8", "ASCII", "GBK", "GB2312", "ISO-8859-1" };


        // --- Printer Properties ---
        public ObservableCollection<string> AvailablePrinters { get; } = new ObservableCollection<string>();

        [ObservableProperty]
        private string _printerName = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBarcodePrinter))]
        [NotifyPropertyChangedFor(nameof(IsRegularPrinter))]
        private PrinterType _selectedPrinterType;


        /// <summary>
        /// LoadFromProfile must run before the refreshes, because RefreshPorts and RefreshPrinters
        /// keep or default SelectedPort and PrinterName depending on whether they are already set.
        /// </summary>
        public DeviceEditViewModel(DeviceProfile profile)
        {
            _originalProfile = profile;
            LoadFromProfile(profile);
            RefreshPorts();
            RefreshPrinters();
        }

        private void LoadFromProfile(DeviceProfile p)
        {
            DeviceName = p.Name;
            ConnectorKey = p.ConnectorKey;
            Type = p.Type;

            if (IsAnalyzer)
            {
                // A missing protocol falls back to ASTM, and this assignment triggers
                // OnProtocolChanged. At this point NetworkPort is still 0, so that handler changes
                // nothing during load.
                Protocol = p.Protocol ?? "ASTM";
                MachineName = p.Machine ?? "";
                ConnectionType = p.ConnectionType;

                if (p.Serial != null)
                {
                    SelectedPort = p.Serial.Port;
                    BaudRate = p.Serial.Baud;
                    DataBits = p.Serial.DataBits;
                    Parity = p.Serial.Parity;
                    StopBits = p.Serial.StopBits;
                }
                else
                { // Defaults
                    // These defaults apply when the analyzer has no stored serial block.
                    SelectedPort = "COM1";
                    BaudRate = 9600;
                    DataBits = 8;
                    Parity = Parity.None;
                    StopBits = StopBits.One;
                }

                if (p.Network != null)
                {
                    IpAddress = p.Network.IpAddress;
                    NetworkPort = p.Network.Port;
                    // A null AeTitle becomes LABLINK_SCP here. When there is no network block, the
                    // else branch leaves AeTitle as an empty string.
                    AeTitle = p.Network.AeTitle ?? "LABLINK_SCP";
                    IsClientMode = p.Network.IsClient;
                    SelectedEncoding = string.IsNullOrEmpty(p.Network.Encoding) ? "UTF-8" : p.Network.Encoding;
                }
                else
                {
                    IpAddress = "0.0.0.0";
                    NetworkPort = 5055;
                    IsClientMode = false;
                    SelectedEncoding = "UTF-8";
                }
            }
            else
            {
                // Printer
                PrinterName = p.PrinterName ?? "";
                // Printer profiles never set the analyzer fields, so SelectedPort stays empty
                // until RefreshPorts fills it.
                SelectedPrinterType = p.PrinterType;
            }
        }

        [RelayCommand]
        private void RefreshPorts()
        {
            AvailablePorts.Clear();
            // Port names are sorted as strings, so COM10 comes before COM2.
            var ports = SerialPort.GetPortNames().OrderBy(p => p);
            foreach (var port in ports)
            {
                AvailablePorts.Add(port);
            }

            // An empty selection takes the first detected port. With no ports detected it becomes
            // COM1, but COM1 is not added to the list.
            if (string.IsNullOrEmpty(SelectedPort))
            {
                SelectedPort = AvailablePorts.FirstOrDefault() ?? "COM1";
            }
            else if (!AvailablePorts.Contains(SelectedPort))
            {
                // The saved port stays, even when it is not present now
                AvailablePorts.Add(SelectedPort);
            }

            // A placeholder is added so the list is never empty. Example: no ports and an empty
            // selection gives SelectedPort COM1 and a list holding only No ports.
            if (AvailablePorts.Count == 0)
            {
                AvailablePorts.Add("No ports");
            }
        }

        [RelayCommand]
        private void RefreshPrinters()
        {
            AvailablePrinters.Clear();
            // InstalledPrinters yields printer names as strings, in the order the system reports
            // them.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                AvailablePrinters.Add(printer);
            }

            if (string.IsNullOrEmpty(PrinterName))
            {
                PrinterName = AvailablePrinters.FirstOrDefault() ?? "";
            }
            else if (!AvailablePrinters.Contains(PrinterName))
            {
                // The saved printer stays, even when it is not installed now
                AvailablePrinters.Add(PrinterName);
            }

            // Same placeholder rule as for ports. Example: no installed printers and an empty
            // PrinterName leaves PrinterName empty and the list showing No printers found.
            if (AvailablePrinters.Count == 0) AvailablePrinters.Add("No printers found");
        }

        [RelayCommand]
        private void Save()
        {
            try
            {
                // The config is reloaded from the store, and the profile is matched by Id rather
                // than by reference, because the edited values live in this view model and not in
                // _originalProfile.
                var config = ConfigStore.Load();
                var profile = config.Devices.FirstOrDefault(d => d.Id == _originalProfile.Id);

                // If no entry has that Id, nothing is written and the window stays open without a
                // message.
                if (profile != null)
                {
                    profile.Name = DeviceName;

                    if (IsAnalyzer)
                    {
                        profile.Protocol = Protocol;
                        profile.Machine = MachineName;
                        profile.ConnectionType = ConnectionType;

                        // Only the block for the active mode is replaced, and the other block is
                        // kept as stored. Example: saving in Network mode rewrites Network but
                        // leaves the old Serial settings in place.
                        if (IsSerialMode)
                        {
                            profile.Serial = new SerialSettings
                            {
                                Port = SelectedPort,
                                Baud = BaudRate,
                                DataBits = DataBits,
                                Parity = Parity,
                                StopBits = StopBits
                            };
                        }
                        else
                        {
                            profile.Network = new NetworkSettings
                            {
                                IpAddress = IpAddress,
                                Port = NetworkPort,
                                AeTitle = AeTitle,
                                IsClient = IsClientMode,
                                Encoding = SelectedEncoding
                            };
                        }
                    }
                    else
                    {
                        // For printers only these two fields and the name change, so the stored
                        // analyzer settings are left untouched.
                        profile.PrinterName = PrinterName;
                        profile.PrinterType = SelectedPrinterType;
                    }

                    // The window closes only after the save returns without throwing.
                    ConfigStore.Save(config);
                    CloseAction?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Any failure from loading, lookup or saving is shown to the user, and the window
                // stays open so the edits are not lost.
                MessageBox.Show($"Error saving: {ex.Message}");
            }
        }

        [RelayCommand]
        private void Delete()
        {
            // Nothing is loaded or changed unless the user answers Yes.
            if (MessageBox.Show($"Delete {DeviceName}?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                var config = ConfigStore.Load();
                var profile = config.Devices.FirstOrDefault(d => d.Id == _originalProfile.Id);
                // As in Save, an entry that is missing from the reloaded config leaves the window
                // open.
                if (profile != null)
                {
                    config.Devices.Remove(profile);
                    ConfigStore.Save(config);
                    CloseAction?.Invoke();
                }
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Nothing is written, and the edited values are discarded along with the window.
            CloseAction?.Invoke();
        }

        /// <summary>
        /// This is the toolkit-generated hook that runs after Protocol changes.
        /// </summary>
        partial void OnProtocolChanged(string value)
        {
            if (value == "DICOM")
            {
                // Only the default port 5055 is replaced, so a port the user typed is kept.
                // Example: switching to DICOM with port 5055 gives 11112, while port 6000 stays
                // 6000. Switching back to another protocol does not restore 5055.
                if (NetworkPort == 5055) NetworkPort = 11112;
            }
        }
    }
}
