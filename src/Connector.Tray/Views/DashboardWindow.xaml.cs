/*
 * Lists the saved devices as view models and reloads the list after each edit; closing the window
 * only hides it.
 */
using System.Linq;
using System.Windows;
using Connector.Shared.Utils;
using Connector.Tray.ViewModels;

namespace Connector.Tray.Views
{
    public partial class DashboardWindow : Window
    {
        public DashboardWindow()
        {
            InitializeComponent();
            LoadDevices();
        }

        private void LoadDevices()
        {
            DeviceList.ItemsSource = ConfigStore.Load().Devices.Select(d => new DeviceViewModel(d)).ToList();
        }

        private void EditDevice_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedItem is DeviceViewModel device)
            {
                new DeviceEditWindow(device.Model) { Owner = this }.ShowDialog();
                // Reloads from the saved config after the modal editor closes, so the list shows
                // whatever the editor saved.
                LoadDevices();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Hide instead of close to keep tray icon running
            e.Cancel = true;
            // The window stays alive and remains MainWindow, which lets App.ShowMainWindow restore
            // it.
            Hide();
        }
    }
}
