/*
 * Builds the cards that show gateway users on the mapping page and handles taps and drags on them.
 * CreateGatewayUserTemplate returns a DataTemplate whose card binds to a GatewayUser's display
 * name, username and email, and wires drag and tap recognizers to the two handlers. A drag stores
 * the user in the drag data, while a tap asks for confirmation and then runs the view model's
 * MatchUserCommand with that user. TryFindResource supplies the card's colour and style from page
 * or application resources.
 */
using Connector.Ui.ViewModels;

namespace Connector.Ui.Pages;

public partial class MapperPage : ContentPage
{
    public MapperPage(MapperViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
    }
    private async void OnGatewayUserCardTapped(object sender, TappedEventArgs e)
    {
        // Both handlers read the user from the element's BindingContext, which the template's
        // bindings set to the GatewayUser item, and ignore any other sender or context.
        if (sender is not BindableObject element)
            return;

        if (element.BindingContext is not Connector.Shared.GatewayUser user)
            return;

        // Resolve current and selected users
        if (BindingContext is not MapperViewModel vm)
            return;

        var currentUser = vm.SelectedUser;

        // The prompt falls back to Username when DisplayName is null. With no selected user, both
        // sides of the first fallback are null and that name shows as empty text.
        var result = await DisplayAlert(
            "Match Users",
            $"Do you want to match {currentUser?.DisplayName ?? currentUser?.Username} with {user.DisplayName ?? user.Username}?",
            "Yes",
            "No");

        // Answering No returns here, so the view model is left unchanged.
        if (!result)
            return;

        // Trigger match based on current selection
        if (vm.IsSelectingDomainUser)
        {
            vm.MatchUserCommand?.Execute(user);
        }
        else
        {
            vm.MatchUserCommand?.Execute(user);
        }
    }

    private void OnGatewayUserCardDragStarting(object sender, DragStartingEventArgs e)
    {
        if (sender is not BindableObject element)
            return;

        if (element.BindingContext is not Connector.Shared.GatewayUser user)
            return;

        // A drop target that needs the dragged user must read it back under this same
        // "GatewayUser" key.
        e.Data.Properties["GatewayUser"] = user;
    }

    private DataTemplate CreateGatewayUserTemplate()
    {
        // The factory runs once for each rendered item, so every card gets its own recognizer
        // instances, all subscribed to the same page handlers.
        return new DataTemplate(() =>
        {
            var dragGesture = new DragGestureRecognizer { CanDrag = true };
            dragGesture.DragStarting += OnGatewayUserCardDragStarting;

            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += OnGatewayUserCardTapped;

            var displayNameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 16
            };
            displayNameLabel.SetBinding(Label.TextProperty, nameof(Connector.Shared.GatewayUser.DisplayName));

            var usernameLabel = new Label
            {
                FontSize = 14,
                TextColor = Colors.Gray
            };
            usernameLabel.SetBinding(Label.TextProperty, nameof(Connector.Shared.GatewayUser.Username));

            var emailLabel = new Label
            {
                FontSize = 12,
                TextColor = Colors.DarkGray
            };
            emailLabel.SetBinding(Label.TextProperty, nameof(Connector.Shared.GatewayUser.Email));

            var hintLabel = new Label
            {
                Text = "Tap to select or drag to map",
                FontSize = 10,
                TextColor = TryFindResource("Slate400") as Color,
                HorizontalOptions = LayoutOptions.Center
            };

            var stack = new StackLayout();
            stack.Children.Add(displayNameLabel);
            stack.Children.Add(usernameLabel);
            stack.Children.Add(emailLabel);
            stack.Children.Add(hintLabel);

            var border = new Border
            {
                Style = TryFindResource("UserCardStyle") as Style,
                Content = stack
            };
            border.GestureRecognizers.Add(dragGesture);
            border.GestureRecognizers.Add(tapGesture);

            var grid = new Grid();
            grid.Children.Add(border);
            return grid;
        });
    }

    private object? TryFindResource(string key)
    {
        // Page resources are checked first, so a page entry wins over an application entry with
        // the same key.
        if (Resources.TryGetValue(key, out var value))
            return value;

        // Comparing with true handles a null Application.Current, where the ?. yields null and the
        // branch is skipped.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;

        return null;
    }
}
