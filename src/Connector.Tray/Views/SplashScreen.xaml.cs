using System.Windows;
using System.Windows.Media.Animation;

namespace Connector.Tray.Views
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            // The window has no content until the XAML is loaded here.
            InitializeComponent();
        }
    }
}
