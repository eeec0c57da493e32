using System;
using System.Threading.Tasks;
using Connector.Shared.Models;
using Serilog;

namespace Connector.Service.Services;

/// <summary>
/// A device listener (serial, network or DICOM) started by the Worker for one analyzer
/// </summary>
public interface IConnectorListener : IDisposable
{
    /// <summary>
    /// Fired with each complete message; the returned text (if any) is sent back to the analyzer
    /// </summary>
    event Func<string, Task<string?>>? OnFrame;

    /// <summary>
    /// Begins listening or connecting for one device; bind failures are rethrown to the caller.
    /// </summary>
    void Start(DeviceProfile profile, AppConfig config, ILogger log);

    /// <summary>
    /// In both listeners shown, Dispose calls this and repeated calls are harmless.
    /// </summary>
    void Stop();
}
