/*
 * Builds the page that maps gateway users to cloud users, with the injected view model as the
 * binding source for the whole page. When the page loads, it loads the account, then the services,
 * and then the users only if an account is present. The card template lays out each mapping in one
 * row: gateway user details, an arrow, cloud user details and a remove button. The remove button
 * sends the mapping item to the page view model's command. Styles and colours come from a lookup
 * that tries the page resources first and then the application resources.
 */
using Connector.Model;
using Connector.Shared.Api;
using Connector.Ui.Services;
using Connector.Ui.ViewModels;

namespace Connector.Ui.Pages;

public partial class MapperPage : ContentPage
{
    private readonly MapperViewModel _viewModel;
    private readonly IAccountManager _accountManager;

    public MapperPage(
        MapperViewModel viewModel,
        IAccountManager accountManager,
        Gateway.GatewayClient gatewayClient,
        HttpClient httpClient,
        CloudApi.CloudApiClient cloudApiClient)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _accountManager = accountManager;
        // Page bindings resolve against the view model, and the ancestor binding on each card's
        // remove button finds this same instance.
        BindingContext = _viewModel;

        // The account must be loaded first because the user load below depends on CurrentAccount.
        // Services load whether or not an account exists.
        Loaded += async (s, e) =>
        {
            await _accountManager.LoadAccountAsync();

            _viewModel.LoadServices();

            // With no current account, LoadUsersAsync is never called, so the user list keeps
            // whatever the view model already holds.
            if (_accountManager.CurrentAccount != null)
            {
                await _viewModel.LoadUsersAsync();
            }
        };
    }

    private DataTemplate CreateUserMappingTemplate()
    {
        // The factory runs once for each realized item and builds a new set of controls each time.
        // Inside it, relative binding paths resolve against that item, which is expected to expose
        // GatewayUser and CloudUser.
        return new DataTemplate(() =>
        {
            var root = new Grid();

            var card = new Border
            {
                Style = LookupResource("MappingCardStyle") as Style
            };

            var content = new Grid();
            // The two star columns split the leftover width equally between the gateway and cloud
            // details. The auto columns size only to the arrow and the button.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var gatewayStack = new StackLayout();
            Grid.SetColumn(gatewayStack, 0);

            var gatewayUsername = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 14
            };
            gatewayUsername.SetBinding(Label.TextProperty, "GatewayUser.Username");
            gatewayStack.Children.Add(gatewayUsername);

            var gatewayDisplayName = new Label
            {
                FontSize = 12,
                TextColor = Colors.Gray
            };
            gatewayDisplayName.SetBinding(Label.TextProperty, "GatewayUser.DisplayName");
            gatewayStack.Children.Add(gatewayDisplayName);

            var gatewayEmail = new Label
            {
                FontSize = 12,
                TextColor = Colors.Gray
            };
            gatewayEmail.SetBinding(Label.TextProperty, "GatewayUser.Email");
            gatewayStack.Children.Add(gatewayEmail);

            content.Children.Add(gatewayStack);

            var arrow = new Label
            {
                Text = "→",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = LookupResource("Green600") as Color,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(10, 0)
            };
            Grid.SetColumn(arrow, 1);
            content.Children.Add(arrow);

            var cloudStack = new StackLayout();
            Grid.SetColumn(cloudStack, 2);

            var cloudUsername = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 14
            };
            cloudUsername.SetBinding(Label.TextProperty, "CloudUser.Username");
            cloudStack.Children.Add(cloudUsername);

            var cloudEmail = new Label
            {
                FontSize = 12,
                TextColor = Colors.Gray
            };
            cloudEmail.SetBinding(Label.TextProperty, "CloudUser.Email");
            cloudStack.Children.Add(cloudEmail);

            var cloudId = new Label
            {
                FontSize = 12,
                TextColor = Colors.Gray
            };
            cloudId.SetBinding(Label.TextProperty, "CloudUser.Id");
            cloudStack.Children.Add(cloudId);

            content.Children.Add(cloudStack);

            var removeButton = new Button
            {
                Text = "✕",
                BackgroundColor = Colors.Transparent,
                TextColor = LookupResource("Slate400") as Color,
                BorderWidth = 0,
                WidthRequest = 30,
                HeightRequest = 30,
                CornerRadius = 15,
                FontSize = 14,
                Padding = new Thickness(0)
            };
            Grid.SetColumn(removeButton, 3);
            // The card's own context is the mapping item, so the command is found on the nearest
            // ancestor whose BindingContext is a MapperViewModel. The "." path passes the mapping
            // item itself as the command parameter.
            removeButton.SetBinding(Button.CommandProperty, new Binding(
                "RemoveMappingCommand",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(MapperViewModel))));
            removeButton.SetBinding(Button.CommandParameterProperty, ".");
            ToolTipProperties.SetText(removeButton, "Remove this mapping");
            content.Children.Add(removeButton);

            card.Content = content;
            root.Children.Add(card);
            return root;
        });
    }

    /// <summary>
    /// A key defined on the page wins over the same key in application resources. Null is returned
    /// when neither has the key, including when no Application is current.
    /// </summary>
    private object? LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
