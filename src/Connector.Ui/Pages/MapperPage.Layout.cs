/*
 * Builds the user-mappings page in code as a four-row grid: a refresh header, a cloud-error
 * banner, side-by-side gateway and cloud user lists, and a mappings footer. Each control binds by
 * property name to a MapperViewModel. A loading overlay spans all rows above the rest while
 * IsLoading is true, and the view model is asked to load once the page fires Loaded.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Maui.Views;
using Connector.Ui.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Connector.Ui.Pages
{
    public partial class MapperPage : ContentPage
    {
        public MapperPage()
        {
            InitializeComponent();
        }

        private void OnMapperPageLoaded(object? sender, EventArgs e)
        {
            // Does nothing unless the BindingContext is already a MapperViewModel when the page
            // loads.
            if (BindingContext is MapperViewModel viewModel)
            {
                viewModel.EnsureLoaded();
            }
        }

        private void InitializeComponent()
        {
            Title = "User mappings";
            Loaded += OnMapperPageLoaded;
            SetValue(ControlTemplateProperty, FindResource("StatusBarPageTemplate"));

            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            // Header with refresh button
            var headerGrid = new Grid
            {
                Padding = new Thickness(10, 5, 10, 5)
            };
            Grid.SetRow(headerGrid, 0);
            headerGrid.SetValue(VisualElement.BackgroundColorProperty, FindResource("Slate50"));
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var refreshButton = new Button
            {
                Text = "⟳",
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                AutomationId = "RefreshButton"
            };
            Grid.SetColumn(refreshButton, 1);
            refreshButton.SetBinding(Button.CommandProperty, new Binding(nameof(MapperViewModel.ReloadUsersCommand)));
            refreshButton.SetValue(VisualElement.StyleProperty, FindResource("IconButtonStyle"));
            ToolTipProperties.SetText(refreshButton, "Refresh users");
            headerGrid.Children.Add(refreshButton);
            rootGrid.Children.Add(headerGrid);

            // Cloud error banner
            var errorBanner = new Border
            {
                Margin = new Thickness(10, 4)
            };
            Grid.SetRow(errorBanner, 1);
            errorBanner.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(MapperViewModel.HasCloudError)));
            errorBanner.SetValue(VisualElement.StyleProperty, FindResource("ErrorBannerStyle"));

            var errorStack = new HorizontalStackLayout
            {
                Spacing = 8
            };
            var warningIcon = new Label
            {
                Text = "⚠",
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center
            };
            warningIcon.SetValue(Label.TextColorProperty, FindResource("Red600"));
            errorStack.Children.Add(warningIcon);

            var errorText = new Label
            {
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            errorText.SetBinding(Label.TextProperty, new Binding(nameof(MapperViewModel.CloudError)));
            errorText.SetValue(Label.TextColorProperty, FindResource("Red600"));
            errorStack.Children.Add(errorText);

            errorBanner.Content = errorStack;
            rootGrid.Children.Add(errorBanner);

            // User lists
            var usersScrollView = new ScrollView
            {
                Padding = new Thickness(10)
            };
            Grid.SetRow(usersScrollView, 2);

            var usersGrid = new Grid
            {
                ColumnSpacing = 10
            };
            usersGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            usersGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            var gatewayUsersStack = new StackLayout
            {
                Spacing = 10
            };
            Grid.SetColumn(gatewayUsersStack, 0);
            gatewayUsersStack.Children.Add(CreateSectionHeader("Gateway Users", new Thickness(4, 10, 4, 4)));

            var gatewayUsersView = new CollectionView
            {
                SelectionMode = SelectionMode.None,
                ItemTemplate = new DataTemplate(CreateGatewayUserTemplate)
            };
            gatewayUsersView.SetBinding(ItemsView.ItemsSourceProperty, new Binding(nameof(MapperViewModel.GatewayUsers)));
            gatewayUsersStack.Children.Add(gatewayUsersView);
            usersGrid.Children.Add(gatewayUsersStack);

            var cloudUsersStack = new StackLayout
            {
                Spacing = 10
            };
            Grid.SetColumn(cloudUsersStack, 1);
            cloudUsersStack.Children.Add(CreateSectionHeader("Cloud Users", new Thickness(4, 10, 4, 4)));

            var cloudUsersView = new CollectionView
            {
                SelectionMode = SelectionMode.None,
                ItemTemplate = new DataTemplate(CreateCloudUserTemplate)
            };
            cloudUsersView.SetBinding(ItemsView.ItemsSourceProperty, new Binding(nameof(MapperViewModel.CloudUsers)));
            cloudUsersStack.Children.Add(cloudUsersView);
            usersGrid.Children.Add(cloudUsersStack);

            usersScrollView.Content = usersGrid;
            rootGrid.Children.Add(usersScrollView);

            // Current mappings
            var mappingsStack = new StackLayout
            {
                Padding = new Thickness(10)
            };
            Grid.SetRow(mappingsStack, 3);
            mappingsStack.SetValue(VisualElement.BackgroundColorProperty, FindResource("Slate50"));

            var mappingsHeaderGrid = new Grid();
            mappingsHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            mappingsHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var mappingsHeader = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(mappingsHeader, 0);
            mappingsHeader.Children.Add(CreateAccentBar());
            var mappingsTitle = new Label
            {
                Text = "Current Mappings",
                VerticalOptions = LayoutOptions.Center
            };
            mappingsTitle.SetValue(VisualElement.StyleProperty, FindResource("SectionHeaderStyle"));
            mappingsHeader.Children.Add(mappingsTitle);
            mappingsHeaderGrid.Children.Add(mappingsHeader);

            var clearAllButton = new Button
            {
                Text = "Clear All"
            };
            Grid.SetColumn(clearAllButton, 1);
            clearAllButton.SetBinding(Button.CommandProperty, new Binding(nameof(MapperViewModel.ClearAllMappingsCommand)));
            clearAllButton.SetValue(VisualElement.StyleProperty, FindResource("DangerOutlineButtonStyle"));
            ToolTipProperties.SetText(clearAllButton, "Remove all user mappings");
            mappingsHeaderGrid.Children.Add(clearAllButton);
            mappingsStack.Children.Add(mappingsHeaderGrid);

            var mappingsView = new CollectionView
            {
                MaximumHeightRequest = 200,
                SelectionMode = SelectionMode.None,
                ItemTemplate = new DataTemplate(CreateUserMappingTemplate)
            };
            mappingsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding(nameof(MapperViewModel.UserMappings)));
            mappingsStack.Children.Add(mappingsView);
            rootGrid.Children.Add(mappingsStack);

            // Loading overlay
            var loadingOverlay = new Grid
            {
                BackgroundColor = new Color(0f, 0f, 0f, 0.8f),
                ZIndex = 1
            };
            Grid.SetRow(loadingOverlay, 0);
            Grid.SetRowSpan(loadingOverlay, 4);
            loadingOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(MapperViewModel.IsLoading)));

            var loadingStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 12
            };
            var loadingIndicator = new ActivityIndicator
            {
                HeightRequest = 50,
                WidthRequest = 50
            };
            loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(MapperViewModel.IsLoading)));
            loadingIndicator.SetValue(ActivityIndicator.ColorProperty, FindResource("Blue600"));
            loadingStack.Children.Add(loadingIndicator);

            loadingStack.Children.Add(new Label
            {
                Text = "Loading...",
                TextColor = Colors.White,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center
            });
            loadingOverlay.Children.Add(loadingStack);
            rootGrid.Children.Add(loadingOverlay);

            Content = rootGrid;
        }

        private HorizontalStackLayout CreateSectionHeader(string title, Thickness padding)
        {
            var header = new HorizontalStackLayout
            {
                Spacing = 8,
                Padding = padding
            };
            header.Children.Add(CreateAccentBar());

            var titleLabel = new Label
            {
                Text = title
            };
            titleLabel.SetValue(VisualElement.StyleProperty, FindResource("SectionHeaderStyle"));
            header.Children.Add(titleLabel);
            return header;
        }

        private BoxView CreateAccentBar()
        {
            var accentBar = new BoxView
            {
                WidthRequest = 3,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Center
            };
            accentBar.SetValue(VisualElement.BackgroundColorProperty, FindResource("Blue600"));
            return accentBar;
        }

        /// <summary>
        /// Checks the page's own resources first, then the application's. A missing key throws, so
        /// any bad key used in InitializeComponent makes the constructor fail.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }

            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
