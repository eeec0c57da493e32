using Microsoft.Extensions.Logging;
using Connector.Model;
using Connector.Ui.Cloud;
using Connector.Ui.ViewModels;

namespace Connector.Ui.Pages;

/// <summary>
/// Registers this desktop as a device on the Lantalix cloud tenant. The tenant is chosen from a
/// list of tenants rather than typed by hand.
/// </summary>
public partial class RegisterDevicePage : ContentPage
{
    private readonly ILogger<RegisterDevicePage> _logger;

    public RegisterDevicePage(RegisterDeviceViewModel viewModel, ILogger<RegisterDevicePage> logger)
    {
        InitializeComponent();
        _logger = logger;
        BindingContext = viewModel;
    }

    private async void RegisterDevicePage_OnLoaded(object? sender, EventArgs e)
    {
        // The list is loaded here rather than from the constructor so the page opens immediately.
        if (BindingContext is not RegisterDeviceViewModel vm)
        {
            // Without this view model, nothing is loaded and no alert is shown.
            return;
        }

        // The handler is async void, so an exception that escapes it cannot be awaited or caught
        // by the caller; every failure is caught here and shown as an alert instead.
        try
        {
            await vm.LoadTenantsAsync();

            // An empty list is not an error: the account simply has no tenant, so the page stays
            // open with nothing to select.
            if (vm.Tenants.Count == 0)
            {
                _logger.LogWarning("No tenants returned for the signed-in account");

                await DisplayAlert(
                    "No Tenants Available",
                    "Your account has no Lantalix Cloud tenant to register this device in. " +
                    "Contact your administrator.",
                    "OK");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the tenant list failed");

            await DisplayAlert(
                "Could Not Load Tenants",
                "The list of tenants could not be loaded, so no device can be registered." +
                Environment.NewLine + Environment.NewLine + CloudErrors.Describe(ex),
                "OK");
        }
    }
}
