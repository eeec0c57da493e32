/*
 * Login window code that only loads its XAML-defined content.
 */
using System.Windows;
using Connector.Shared.Utils;

namespace Connector.Tray.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }
    }
}
