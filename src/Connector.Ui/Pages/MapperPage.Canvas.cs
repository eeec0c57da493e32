using CommunityToolkit.Mvvm.ComponentModel;
using Connector.Ui.Controls;
using Connector.Model.Models;
using Connector.Shared;
using ServerControls;
using DbLibSql;
using Microsoft.Maui.Layouts;
using Connector.Ui.Services;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;

namespace Connector.Ui.Pages
{
    public partial class MapperPage : ContentPage
    {
        public MapperPage()
        {
            // Must run first so XAML-named elements such as MapCanvas exist.
            InitializeComponent();
        }

        // ------------------------------------------------------------------
        // PC -> CLOUD DRAG LOGIC: Store Email when dragging from Tray
        // ------------------------------------------------------------------
        private void OnCloudUserDragStarting(object sender, DragStartingEventArgs e)
        {
            // Drags from any other sender or binding context set no drag data.
            if (sender is Grid g && g.BindingContext is CloudUser user)
            {
                // Using Email as Key
                e.Data.Properties["DragEmail"] = user.Username;
                
                // Still storing serialized object if needed by other logic, but primary is Email
                var dto = new Connector.Model.Models.CloudUserDTO 
                { 
                    Username = user.Username, 
                    Id = user.Id, 
                    IsMapped = user.IsMapped 
                };
                e.Data.Properties["DragData"] = UserSerializationHelper.SerializeCloudUserDTO(dto);
            }
        }

        // ------------------------------------------------------------------
        // TAP TO MAP (Store Email)
        // ------------------------------------------------------------------
        private void OnCloudUserTapped(object sender, TappedEventArgs e)
        {
            if (sender is Border b && b.BindingContext is CloudUser user)
            {
                // LoadProperties accepts the email directly
                // We assume 'user' here is a CloudUser, so user.Username holds the email
                MapCanvas.LoadProperties(user.Username, "CloudUser"); 
            }
        }

        // Handle Auth Server Icon Click
        private async void OnIdpMappingRequested(object sender, UserMappingEventArgs e)
        {
            // This is an async void handler, so an exception escaping it cannot be awaited by a
            // caller; catching here turns it into an alert.
            try
            {
                // e.userReference for "AuthServer" type is the Email
                string email = e.userReference;
                string query = $"idp_email={System.Uri.EscapeDataString(email)}";
                
                // The leading "//" makes this an absolute Shell route, not a push onto the current
                // stack.
                await Shell.Current.GoToAsync($"//SelectClientPage?idptype=auth0&{query}");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Failed to open IDP configuration: {ex.Message}", "OK");
            }
        }
    }
}
