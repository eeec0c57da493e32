/*
 * Runs the connector inside the host. It loads the config, builds the uploader, queue manager and
 * config watcher, starts listeners for analyzer devices when RunListener is set, starts the HTTP
 * server, then idles until shutdown. Frames from listeners go to the uploader, and its answer goes
 * back to the listener as the reply to send. A config file change stops all listeners, swaps in
 * the new config and starts them again. A one-minute queue drain loop and the queue manager's own
 * loop run alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connector.Service.Services;
using Connector.Shared.Data;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Connector.Service;

public class Worker : BackgroundService
{
    private readonly ILogger _logger;
    private AppConfig _config;
    private Uploader _uploader;
    private QueueManager _queueManager;
    private ConfigWatcher _configWatcher;
    private Connector.Shared.Services.HttpServer _httpServer;

    // Active Listeners
    private readonly Dictionary<Guid, IConnectorListener> _listeners = new();
    /// <summary>
    /// Guards _listeners, which both the service thread and config-reload callbacks on pool threads
    /// change.
    /// </summary>
    private readonly object _listenerLock = new();

    public Worker()
    {
        // Config is loaded when the host creates the worker, before ExecuteAsync runs.
        _logger = LogFactory.CreateLogger();
        _config = ConfigStore.Load();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.Information("GalvoRo Connector Service starting...");
            
            // Initialize components with defensive checks
            try
            {
                _logger.Debug("Initializing Uploader...");
                _uploader = new Uploader(_config, _logger);
                
                _logger.Debug("Initializing QueueManager...");
                _queueManager = new QueueManager(_config, _logger);
                
                _logger.Debug("Initializing ConfigWatcher...");
                _configWatcher = new ConfigWatcher(_logger);
                _configWatcher.OnConfigChanged += OnConfigChanged;
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Failed to initialize core components. Check dependencies.");
                throw; // Re-throw to stop service if core components fail
            }

            // Start non-critical components last so they don't block core if they fail
            if (_config.RunListener)
            {
                _logger.Information("Global Listener is ENABLED. Syncing listeners...");
                SyncListeners();
            }
            else
            {
                _logger.Information("RunListener is disabled generally");
            }

            // Start HTTP Server independently
            try
            {
                _logger.Information("Starting HTTP Server...");
                _httpServer = new Connector.Shared.Services.HttpServer();
                _httpServer.Start();
                _logger.Information("HTTP Server started");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HTTP Server failed to start");
            }

            _logger.Debug("Starting background loops...");
            // Neither background task is awaited; both get the stopping token, so cancellation
            // ends them along with the idle loop below.
            _ = Task.Run(() => QueueDrainerLoop(stoppingToken), stoppingToken);

            // Start Queue Processor
            _ = Task.Run(() => _queueManager.StartAsync(stoppingToken), stoppingToken);

            _logger.Information("GalvoRo Connector Service started successfully");

            // Service loop
            while (!stoppingToken.IsCancellationRequested)
            {
                // Task.Delay throws OperationCanceledException when the token fires, which lands
                // in the catch below and then in the cleanup in finally.
                await Task.Delay(5000, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Worker task cancelled");
        }
        catch (Exception ex)
        {
            _logger.Fatal(ex, "Fatal error in Worker execute loop");
            throw;
        }
        finally
        {
            _logger.Information("Cleaning up resources...");
            // Listeners stop before the HTTP server and watcher are released, and
            // Log.CloseAndFlush comes last so these final messages are still written.
            StopListeners();
            _httpServer?.Stop();
            _configWatcher?.Dispose();
            _logger.Information("GalvoRo Connector Service stopped");
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread from ConfigWatcher's delayed continuation. The new config loads
    /// before anything stops, so a file that fails to load leaves the old listeners running with
    /// the old config.
    /// </summary>
    private void OnConfigChanged()
    {
        try
        {
            _logger.Information("Reloading configuration...");
            var newConfig = ConfigStore.Load();
            
            // Re-init listeners
            StopListeners();
            
            // Update references
            _config = newConfig;
            _uploader?.UpdateConfig(_config);
            _queueManager?.UpdateConfig(_config);

            // Every listener is rebuilt, even for unchanged devices, because the emptied map makes
            // SyncListeners treat all of them as new; with RunListener off, none run.
            if (_config.RunListener)
            {
                SyncListeners();
            }

            _logger.Information("Configuration reloaded successfully");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error reloading configuration");
        }
    }

    private void SyncListeners()
    {
        lock (_listenerLock)
        {
            // Only Analyzer devices get listeners. Devices without a ConnectorKey are skipped, and
            // a device whose Id is already in the map is left as it is.
            var enabledDevices = _config.Devices
                .Where(d => d.Type == DeviceType.Analyzer)
                .ToList();

            if (!enabledDevices.Any())
            {
                _logger.Warning("No analyzers configured to listen.");
                return;
            }

            foreach (var device in enabledDevices)
            {
                if (string.IsNullOrEmpty(device.ConnectorKey))
                {
                    _logger.Warning("Device {Name} has no connector key, skipping", device.Name);
                    continue;
                }

                if (!_listeners.ContainsKey(device.Id))
                {
                    try
                    {
                        IConnectorListener listener = null;
                        // Serial gets a SerialListener. Network gets a DicomScpListener when
                        // Protocol is exactly "DICOM" (case-sensitive) and a NetworkListener
                        // otherwise. Any other connection type leaves listener null, and the
                        // device is skipped without a log line.
                        if (device.ConnectionType == ConnectionMode.Serial)
                        {
                            listener = new SerialListener();
                        }
                        else if (device.ConnectionType == ConnectionMode.Network)
                        {
                            if (device.Protocol == "DICOM")
                            {
                                listener = new DicomScpListener();
                            }
                            else
                            {
                                listener = new NetworkListener();
                            }
                        }

                        if (listener != null)
                        {
                            // Subscribed before Start so no frame is missed; the lambda captures
                            // this device, so each frame is processed with its own profile.
                            listener.OnFrame += (frame) => OnFrameReceivedAsync(frame, device);
                            listener.Start(device, _config, _logger);
                            // Added only after Start succeeds, so a device whose start throws
                            // stays out of the map and is tried again on the next reload.
                            _listeners.Add(device.Id, listener);
                            _logger.Information("Started listener for device: {Name} ({Type})", device.Name, device.ConnectionType);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to start listener for device {Name}", device.Name);
                    }
                }
            }
        }
    }

    private void StopListeners()
    {
        lock (_listenerLock)
        {
            foreach (var kvp in _listeners)
            {
                try
                {
                    kvp.Value.Stop();
                    // Errors are caught per listener, so one failure does not keep the others from
                    // stopping, and the map is cleared in every case.
                    kvp.Value.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error stopping listener for device {Id}", kvp.Key);
                }
            }
            _listeners.Clear();
            _logger.Information("All listeners stopped");
        }
    }

    private async Task<string?> OnFrameReceivedAsync(string rawFrame, DeviceProfile device)
    {
        try
        {
            _logger.Information("Frame received from {Device}, processing...", device.Name);
            
            // CancellationToken.None lets a frame already received finish even while the service
            // stops. With no uploader the result is null, which makes NetworkListener send its
            // local ACK for ORU messages.
            if (_uploader != null)
            {
                // Execute synchronously to get response for Server-Listener protocol (ORU -> ACK)
                return await _uploader.ProcessUnifiedAsync(rawFrame, device, CancellationToken.None);
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing received frame from {Device}", device.Name);
            throw;   // the listener sends no ACK, so the analyzer sends the frame again
        }
    }

    private async Task QueueDrainerLoop(CancellationToken stoppingToken)
    {
        _logger.Information("Queue drainer loop started");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first drain runs one minute after startup.
                // Cancellation during the delay or the drain breaks the loop, while other errors
                // are logged and the next minute tries again.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); // Check every minute
                if (_uploader != null)
                {
                    await _uploader.DrainQueueAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in queue drainer loop");
            }
        }
        _logger.Information("Queue drainer loop stopped");
    }
}
