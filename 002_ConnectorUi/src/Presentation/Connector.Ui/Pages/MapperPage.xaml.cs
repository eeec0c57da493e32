using Connector.Ui.ViewModels;

namespace Connector.Ui.Pages;

public partial class MapperPage : ContentPage
{
	public MapperPage(MapperViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
