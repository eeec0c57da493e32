using System.Windows;

namespace Connector.Tray.Views
{
    public partial class DashboardWindow : Window
    {
        public DashboardWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Hide instead of close to keep tray icon running
            e.Cancel = true;
            Hide();
        }
    }
}
