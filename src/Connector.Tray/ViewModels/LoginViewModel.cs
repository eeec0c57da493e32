/*
 * Drives a three-step setup wizard. The user first verifies a connector key against the API, then
 * picks analyzer or printer, then fills in that device's settings. CurrentStep moves to
 * TypeSelection only after LoginWithConnectorKeyAsync returns without throwing, SelectType moves
 * it to Configuration, and BackToType returns to type selection. Computed Is* flags track the
 * step, device type, connection mode and protocol, so the view can show or hide sections.
 * SaveDevice copies the bound fields into a DeviceProfile, appends it to the stored configuration,
 * then opens the dashboard and closes the login windows.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Connector.Tray.Services;
using System.IO.Ports;
using System.Windows;
using System.Threading.Tasks;

namespace Connector.Tray.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Created in the constructor and used only by VerifyKeyAsync.
        /// </summary>
        private readonly ApiClient _apiClient;

        [ObservableProperty]
        private string _connectorKey = "";

        /// <summary>
        /// The three step flags are computed and cannot raise notifications themselves, so each
        /// step change announces them here. With no initializer, the starting value is the enum's
        /// default member.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAuthStep))]
        [NotifyPropertyChangedFor(nameof(IsTypeStep))]
        [NotifyPropertyChangedFor(nameof(IsConfigStep))]
        private WizardStep _currentStep;

        [ObservableProperty]
        private string _statusMessage = "";

        [ObservableProperty]
        private Brush _statusMessageColor = Brushes.DarkBlue;

        [ObservableProperty]
        private bool _isLoading;

        // Derived properties for UI Visibility
        public bool IsAuthStep => CurrentStep == WizardStep.Auth;
        public bool IsTypeStep => CurrentStep == WizardStep.TypeSelection;
        public bool IsConfigStep => CurrentStep == WizardStep.Configuration;

        /// <summary>
        /// IsSerialMode and IsNetworkMode are notified here too because both also test IsAnalyzer.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAnalyzer))]
        [NotifyPropertyChangedFor(nameof(IsPrinter))]
        [NotifyPropertyChangedFor(nameof(IsSerialMode))]
        [NotifyPropertyChangedFor(nameof(IsNetworkMode))]
        private DeviceType _selectedType;

        public bool IsAnalyzer => SelectedType == DeviceType.Analyzer;
        public bool IsPrinter => SelectedType == DeviceType.Printer;

        [ObservableProperty]
        public string _deviceName = "New Device";

        /// <summary>
        /// IsDicom is an exact, case-sensitive comparison with "DICOM", so only that spelling from
        /// the Protocols list turns it on.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDicom))]
        public string _protocol = "ASTM";

        [ObservableProperty]
        public string _machineName = "Sysmex XP-100";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSerialMode))]
        [NotifyPropertyChangedFor(nameof(IsNetworkMode))]
        private ConnectionMode _connectionType;

        /// <summary>
        /// Both flags require an analyzer, so a printer selection makes them false whatever
        /// ConnectionType holds.
        /// </summary>
        public bool IsSerialMode => ConnectionType == ConnectionMode.Serial && IsAnalyzer;
        public bool IsNetworkMode => ConnectionType == ConnectionMode.Network && IsAnalyzer;
        public bool IsDicom => Protocol == "DICOM";

        public ObservableCollection<string> Protocols { get; } = new() { "ASTM", "HL7", "DICOM" };
        public ObservableCollection<string> AvailablePorts { get; } = new();
        public ObservableCollection<int> BaudRates { get; } = new() { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        public ObservableCollection<int> DataBitOptions { get; } = new() { 7, 8 };
        /// <summary>
        /// These strings are member names of the System.IO.Ports Parity and StopBits enums, while
        /// the bound Parity and StopBits properties hold enum values.
        /// </summary>
        public ObservableCollection<string> ParityOptions { get; } = new() { "None", "Even", "Odd", "Mark", "Space" };
        public ObservableCollection<string> StopBitOptions { get; } = new() { "One", "Two", "OnePointFive" };

        [ObservableProperty]
        public string _selectedPort = "COM1";

        [ObservableProperty]
        public int _baudRate = 9600;

        [ObservableProperty]
        public int _dataBits = 8;

        /// <summary>
        /// With no initializer this starts as Parity.None, the enum's zero value.
        /// </summary>
        [ObservableProperty]
        public Parity _parity;

        [ObservableProperty]
        public StopBits _stopBits = StopBits.One;

        [ObservableProperty]
        public string _ipAddress = "0.0.0.0";

        [ObservableProperty]
        public int _networkPort = 5055;

        [ObservableProperty]
        public string _aeTitle = "GALVORO_SCP";

        // Printer Properties
        public ObservableCollection<string> AvailablePrinters { get; } = new();

        [ObservableProperty]
        private string _printerName = "";

        /// <summary>
        /// With no initializer, the printer type starts at the enum's default member.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBarcodePrinter))]
        [NotifyPropertyChangedFor(nameof(IsRegularPrinter))]
        private PrinterType _selectedPrinterType;

        public bool IsBarcodePrinter => SelectedPrinterType == PrinterType.Barcode;
        public bool IsRegularPrinter => SelectedPrinterType == PrinterType.Regular;

        /// <summary>
        /// Fills the port and printer lists straight away so the configuration step has choices;
        /// each refresh also picks a default selection.
        /// </summary>
        public LoginViewModel()
        {
            _apiClient = new ApiClient();
            RefreshPorts();
            RefreshPrinters();
        }

        [RelayCommand]
        private void RefreshPorts()
        {
            AvailablePorts.Clear();
            // The sort is plain text order, so "COM10" comes before "COM2".
            var ports = SerialPort.GetPortNames().OrderBy(p => p);
            foreach (var p in ports)
            {
                AvailablePorts.Add(p);
            }
            
            // Re-select first available or default
            SelectedPort = AvailablePorts.FirstOrDefault() ?? "COM1";
            
            // The placeholder is added after the selection is made, so with no ports SelectedPort
            // stays "COM1" rather than "No ports".
            if (AvailablePorts.Count == 0)
            {
                AvailablePorts.Add("No ports");
            }
        }

        [RelayCommand]
        private void RefreshPrinters()
        {
            AvailablePrinters.Clear();
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                AvailablePrinters.Add(printer);
            }

            // As with ports, the selection is taken before the placeholder, so PrinterName is
            // empty when no printer is installed.
            PrinterName = AvailablePrinters.FirstOrDefault() ?? "";

            if (AvailablePrinters.Count == 0)
            {
                AvailablePrinters.Add("No printers found");
            }
        }

        [RelayCommand]
        private async Task VerifyKeyAsync()
        {
            // A blank or whitespace key is rejected locally and no API call is made.
            if (string.IsNullOrWhiteSpace(ConnectorKey))
            {
                StatusMessage = "Enter connector key";
                StatusMessageColor = Brushes.Red;
                return;
            }

            // IsLoading stays true until the finally block, whichever way the call ends.
            IsLoading = true;
            StatusMessage = "Verifying...";
            StatusMessageColor = Brushes.DarkBlue;

            try
            {
                await _apiClient.LoginWithConnectorKeyAsync(ConnectorKey);
                
                StatusMessage = "Verified!";
                StatusMessageColor = Brushes.Green;
                
                // The half-second pause keeps "Verified!" visible before the step changes and the
                // message is cleared.
                await Task.Delay(500);
                CurrentStep = WizardStep.TypeSelection;
                StatusMessage = "";
            }
            catch (Exception ex)
            {
                // Any exception from the login call lands here and CurrentStep is left unchanged,
                // so the user can retry.
                StatusMessage = $"Failed: {ex.Message}";
                StatusMessageColor = Brushes.Red;
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void SelectType(string typeStr)
        {
            // This overload of Enum.TryParse matches case-sensitively. For example, "Printer"
            // selects DeviceType.Printer and names it "Lab Printer", while an unrecognized string
            // does nothing.
            if (Enum.TryParse<DeviceType>(typeStr, out var type))
            {
                SelectedType = type;
                DeviceName = type == DeviceType.Analyzer ? "Analyzer 1" : "Lab Printer";
                
                // Update defaults based on analyzer protocol type to avoid mass port collisions
                if (IsDicom)
                {
                    // Protocol is read as it stands when the type is picked; with the "ASTM"
                    // default the port stays 5055. Choosing DICOM later on the configuration step
                    // does not change NetworkPort here.
                    NetworkPort = 11112;
                }

                CurrentStep = WizardStep.Configuration;
            }
        }

        [RelayCommand]
        private void BackToType()
        {
            CurrentStep = WizardStep.TypeSelection;
        }

        [RelayCommand]
        private void SaveDevice()
        {
            try
            {
                // The existing configuration is loaded first so the new device is appended to the
                // stored list instead of replacing it.
                var config = ConfigStore.Load();
                
                // Each save creates a fresh Guid, so saving twice stores two separate profiles
                // with the same settings.
                var device = new DeviceProfile
                {
                    Id = Guid.NewGuid(),
                    Name = DeviceName,
                    ConnectorKey = ConnectorKey,
                    Type = SelectedType
                };

                if (IsAnalyzer)
                {
                    device.Protocol = Protocol;
                    device.Machine = MachineName;
                    device.ConnectionType = ConnectionType;

                    // The else branch covers every analyzer whose mode is not Serial, so Network
                    // settings are stored for any such mode.
                    if (IsSerialMode)
                    {
                        device.Serial = new SerialSettings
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
                        device.Network = new NetworkSettings
                        {
                            IpAddress = IpAddress,
                            Port = NetworkPort,
                            AeTitle = AeTitle
                        };
                    }
                }
                else if (IsPrinter)
                {
                    // Printer profiles carry only the printer name and type; protocol and
                    // connection fields stay unset.
                    device.PrinterName = PrinterName;
                    device.PrinterType = SelectedPrinterType;
                }

                config.Devices.Add(device);
                // Saving happens before any window changes; if Load or Save throws, the message
                // box shows and the wizard stays open.
                ConfigStore.Save(config);
                
                // Launch the main Dashboard window explicitly on the GUI thread
                System.Windows.Application.Current.Dispatcher.Invoke(() => 
                {
                    var dash = new Views.DashboardWindow();
                    // The dashboard becomes MainWindow and is shown before the login windows are
                    // closed.
                    Application.Current.MainWindow = dash;
                    dash.Show();
                    
                    // Close all active login wizard windows
                    foreach (System.Windows.Window win in System.Windows.Application.Current.Windows)
                    {
                        // Every open LoginWindow is closed, not only the one bound to this view
                        // model.
                        if (win is Views.LoginWindow)
                        {
                            win.Close();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // This also reports exceptions raised while opening the dashboard inside the
                // Dispatcher.Invoke callback.
                MessageBox.Show($"Error saving device: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
