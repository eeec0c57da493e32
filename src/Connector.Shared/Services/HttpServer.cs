/*
 * Serves a read-only JSON summary of config.json on localhost. Every request, whatever its path or
 * method, gets RunListener and, for each device, its id, name, type, protocol and connection type,
 * but not its key or network settings. The config is loaded again for each request, so edits show
 * up without a restart. Start runs the accept loop on the thread pool, and Stop closes the
 * listener, which makes GetContextAsync throw and ends that loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Connector.Shared.Utils;
using Newtonsoft.Json;

namespace Connector.Shared.Services;

/// <summary>
/// Local HTTP endpoint reporting the connector's state from config.json.
/// The service and the tray both start it; whichever binds the port first serves it.
/// </summary>
public sealed class HttpServer
{
    public const int Port = 5180;
    private HttpListener? _listener;

    public void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{Port}/");
        // Throws when the prefix can't be registered, for example when another process holds the
        // port. _listener is set only after this succeeds, so Stop then does nothing.
        listener.Start();
        _listener = listener;
        _ = Task.Run(() => ServeAsync(listener));
    }

    public void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }  // stopped

            try
            {
                var config = ConfigStore.Load();
                var state = new
                {
                    config.RunListener,
                    Devices = config.Devices.Select(d => new
                    {
                        d.Id,
                        d.Name,
                        Type = d.Type.ToString(),
                        d.Protocol,
                        ConnectionType = d.ConnectionType.ToString()
                    })
                };
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(state, Formatting.Indented));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
            }
            catch (Exception)
            {
                try { context.Response.StatusCode = 500; }
                catch (Exception) { }  // headers already sent, or the client gone
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
