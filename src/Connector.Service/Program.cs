/*
 * Runs the connector as a .NET generic host that can act as a Windows service, with Worker as its
 * single hosted service and the host's default logging providers removed.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Connector.Service;

public class Program
{
    public static async Task Main(string[] args)
    {
        // Code-page encodings (GBK, GB2312, ...) that analyzers may be set to
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        await Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureServices((hostContext, services) =>
            {
                // Worker does all the connector's work; the host starts it and cancels its token
                // on shutdown.
                services.AddHostedService<Worker>();
            })
            .ConfigureLogging((context, logging) =>
            {
                // Clear default logging providers
                logging.ClearProviders();
            })
            .Build()
            .RunAsync();
    }
}
