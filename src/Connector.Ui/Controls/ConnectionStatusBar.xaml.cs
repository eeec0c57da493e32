/*
 * Builds the status bar's layout, then binds it to a view model taken from the app's service
 * provider.
 */
using Connector.Shared;
using Connector.Ui.ViewModels;
using Microsoft.Maui.Controls;

namespace Connector.Ui.Controls;

public partial class ConnectionStatusBar : ContentView
{
    public ConnectionStatusBar()
    {
        InitializeComponent();
        var vm = AppServiceProvider.GetRequiredService<ConnectionStatusBarViewModel>();
        // Assigned after InitializeComponent, so the context reaches the child elements the XAML
        // created.
        BindingContext = vm;
    }
}
