using Microsoft.Extensions.Logging;
using Connector.Model;
using Connector.Shared;
using Connector.Ui.Cloud;
using Connector.Ui.Services;
using Connector.Ui.ViewModels;
#if WINDOWS
using Microsoft.UI.Xaml.Automation;
#endif

namespace Connector.Ui.Pages;

public partial class MapperPage : ContentPage
{
}
