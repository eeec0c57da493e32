using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Connector.Tray.Views
{
    /// <summary>
    /// Base window class that provides rounded corners functionality
    /// All modal windows should inherit from this class
    /// </summary>
    public class RoundedWindow : Window
    {
        public RoundedWindow()
        {
            // Apply common window style
            try
            {
                // Without this resource the default Window template stays in place, so the named
                // parts looked up on Loaded aren't found and no handlers attach.
                if (Application.Current?.Resources.Contains("RoundedWindowStyle") == true)
                {
                    Style = (Style)Application.Current.Resources["RoundedWindowStyle"];
                }
            }
            catch
            {
                // Fall back gracefully if resources aren't available
            }

            // Apply template handlers when template is applied
            Loaded += RoundedWindow_Loaded;
        }

        private void RoundedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Template parts can only be found after the template is applied, hence Loaded. Each
            // part is optional and is skipped when missing.
            if (Template is ControlTemplate template)
            {
                // Find title bar and attach drag handler
                if (template.FindName("TitleBar", this) is FrameworkElement titleBar)
                {
                    titleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
                }
                
                // Find buttons and attach handlers
                if (template.FindName("MinimizeButton", this) is Button minimizeButton)
                {
                    minimizeButton.Click += MinimizeButton_Click;
                }
                
                if (template.FindName("CloseButton", this) is Button closeButton)
                {
                    closeButton.Click += CloseButton_Click;
                }
            }
        }

        protected virtual void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click raises this twice: ClickCount 1 starts a drag, then ClickCount 2
            // toggles maximize, but only for resizable windows.
            if (e.ClickCount == 2)
            {
                if (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip)
                {
                    // Maximize/Restore on double-click
                    WindowState = WindowState == WindowState.Maximized 
                        ? WindowState.Normal 
                        : WindowState.Maximized;
                }
            }
            else
            {
                // Drag window
                try
                {
                    // DragMove throws when the left button is no longer pressed; the catch absorbs
                    // that.
                    DragMove();
                }
                catch
                {
                    // Ignore errors during drag
                }
            }
        }

        protected virtual void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        protected virtual void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
