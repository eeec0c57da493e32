/*
 * Edits one device profile: the profile constructor loads the XAML, then binds a view model that
 * closes this window through CloseAction.
 */
using System.Windows;
using Connector.Shared.Models;
using Connector.Shared.Utils;

namespace Connector.Tray.Views
{
    public partial class DeviceEditWindow : Window
    {
        public DeviceEditWindow()
        {
            InitializeComponent();
        }

        public DeviceEditWindow(DeviceProfile profile) : this()
        {
            DataContext = new ViewModels.DeviceEditViewModel(profile) { CloseAction = Close };
        }
    }
}
