using Connector.Ui.ViewModels;
using Connector.Shared;
using Microsoft.Extensions.Logging;

namespace Connector.Ui.Pages;

public partial class MapperPage : ContentPage
{
    private readonly ILogger<MapperPage> _logger;
    
    public MapperPage(MapperViewModel viewModel, ILogger<MapperPage> logger)
    {
        _logger = logger;
        InitializeComponent();
        BindingContext = viewModel;
    }
    
    /// <summary>
    /// Throws InvalidCastException if BindingContext is ever something other than a
    /// MapperViewModel; the handlers that use it catch and log that.
    /// </summary>
    private MapperViewModel ViewModel => (MapperViewModel)BindingContext;
    
    /// <summary>
    /// This is async void, so no caller would see an exception; the catch keeps it from escaping.
    /// InitializeAsync runs on every Loaded event, not only the first.
    /// </summary>
    private async void MapperPage_OnLoaded(object sender, EventArgs e)
    {
        try
        {
            if (BindingContext is MapperViewModel viewModel)
            {
                await viewModel.InitializeAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing MapperPage");
        }
    }
    
    /// <summary>
    /// A gateway tap only selects. The mapping is made by a later cloud tap.
    /// </summary>
    private void OnGatewayUserTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // In MAUI, TappedEventArgs might not contain the parameter, so get it from sender
            if (sender is Border border && border.BindingContext is GatewayUser gatewayUser)
            {
                ViewModel.SelectedGatewayUser = gatewayUser;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling GatewayUser tapped event");
        }
    }
    
    private void OnCloudUserTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // In MAUI, TappedEventArgs might not contain the parameter, so get it from sender
            if (sender is Border border && border.BindingContext is CloudUser cloudUser)
            {
                // A cloud tap with no gateway user selected does nothing.
                if (ViewModel.SelectedGatewayUser != null)
                {
                    // The command takes an object[] of the gateway user and then the cloud user,
                    // the same shape the drop handler sends.
                    ViewModel.AddMappingCommand.Execute(new object[] { ViewModel.SelectedGatewayUser, cloudUser });
                    // Clearing the selection means each gateway tap maps to at most one cloud
                    // user.
                    ViewModel.SelectedGatewayUser = null;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling CloudUser tapped event");
        }
    }
    
    private void OnGatewayUserDragStarting(object sender, DragStartingEventArgs e)
    {
        try
        {
            // Get the GatewayUser from the Border that contains the DragGestureRecognizer
            // sender is DragGestureRecognizer, Parent is Border, BindingContext is GatewayUser
            if (sender is DragGestureRecognizer dragRecognizer && dragRecognizer.Parent is Border border)
            {
                // The "GatewayUser" key must match the one OnCloudUserDrop looks up.
                if (border.BindingContext is GatewayUser gatewayUser)
                {
                    // Store the gateway user in drag data using Properties
                    e.Data.Properties.Add("GatewayUser", gatewayUser);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting drag for GatewayUser");
        }
    }
    
    private void OnCloudUserDrop(object sender, DropEventArgs e)
    {
        try
        {
            // Find the CloudUser from sender (the Border or its parent)
            CloudUser? cloudUser = null;
            if (sender is DropGestureRecognizer dropRecognizer)
            {
                // Reset visual feedback, DragLeave is not raised on drop
                if (dropRecognizer.Parent is Border dropBorder)
                {
                    // This is the same color OnDragLeave restores, so keep the two equal.
                    dropBorder.BackgroundColor = Color.FromArgb("#E3F2FD");
                }

                // Try to get CloudUser from the Border's BindingContext
                // Border's BindingContext should be CloudUser from the ItemsControl ItemTemplate
                if (dropRecognizer.Parent is Border border && border.BindingContext is CloudUser user)
                {
                    cloudUser = user;
                }
                else
                {
                    // Try to find CloudUser from parent elements
                    var element = dropRecognizer.Parent;
                    // Walks up to the root, and the first ancestor whose BindingContext is a
                    // CloudUser wins.
                    while (element != null && cloudUser == null)
                    {
                        if (element.BindingContext is CloudUser parentUser)
                        {
                            cloudUser = parentUser;
                            break;
                        }
                        element = element.Parent;
                    }
                }
            }
            
            // Nothing is mapped for a drop target with no CloudUser, or for a sender that is not a
            // DropGestureRecognizer.
            if (cloudUser == null)
            {
                return;
            }
            
            // Get the GatewayUser from drag data
            GatewayUser? gatewayUser = null;
            // A drag that did not start in OnGatewayUserDragStarting has no such entry and maps
            // nothing.
            if (e.Data.Properties?.ContainsKey("GatewayUser") == true)
            {
                var data = e.Data.Properties["GatewayUser"];
                if (data is GatewayUser gw)
                {
                    gatewayUser = gw;
                }
            }
            
            if (gatewayUser != null)
            {
                ViewModel.AddMappingCommand.Execute(new object[] { gatewayUser, cloudUser });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling CloudUser drop event");
        }
    }
    
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Visual feedback - highlight the target
        if (sender is DropGestureRecognizer recognizer && recognizer.Parent is Border border)
        {
            border.BackgroundColor = Colors.LightGreen;
        }
    }
    
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // Reset visual feedback
        if (sender is DropGestureRecognizer recognizer && recognizer.Parent is Border border)
        {
            border.BackgroundColor = Color.FromArgb("#E3F2FD");
        }
    }
}
