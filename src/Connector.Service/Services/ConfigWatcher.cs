using System;
using System.IO;
using System.Threading.Tasks;
using Connector.Shared.Utils;
using Serilog;

namespace Connector.Service.Services;

/// <summary>
/// Watches config.json for changes and triggers reload
/// </summary>
public sealed class ConfigWatcher : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly ILogger _logger;
    private DateTime _lastChange = DateTime.MinValue;
    
    /// <summary>
    /// Event fired when config changes
    /// </summary>
    public event Action? OnConfigChanged;
    
    public ConfigWatcher(ILogger logger)
    {
        _logger = logger;
        
        var dir = Paths.BaseDir();
        // FileSystemWatcher throws if the directory does not exist.
        Directory.CreateDirectory(dir);
        
        _watcher = new FileSystemWatcher(dir, "config.json")
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true
        };
        
        _watcher.Changed += OnFileChanged;
        _logger.Information("ConfigWatcher initialized for {ConfigPath}", Paths.ConfigPath());
    }
    
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        // Debounce - ignore changes within 500ms
        var now = DateTime.UtcNow;
        // A single save can raise several Changed events for LastWrite and Size, so only the first
        // within 500 ms triggers a reload.
        if ((now - _lastChange).TotalMilliseconds < 500)
            return;
        
        _lastChange = now;
        _logger.Information("Config file changed, triggering reload");
        
        // Delay a bit to ensure file is fully written
        Task.Delay(100).ContinueWith(_ =>
        {
            // Handlers run on a thread-pool thread about 100 ms after the event, not on the
            // caller's thread.
            OnConfigChanged?.Invoke();
        });
    }
    
    public void Dispose()
    {
        _watcher?.Dispose();
    }
}
