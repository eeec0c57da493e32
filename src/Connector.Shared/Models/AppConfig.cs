using System.Collections.Generic;

namespace Connector.Shared.Models;

/// <summary>
/// Contents of config.json, shared by the service and the tray
/// </summary>
public class AppConfig
{
    /// <summary>
    /// Defaults to true, so the config that Load writes on first boot starts listeners.
    /// </summary>
    public bool RunListener { get; set; } = true;
    public List<DeviceProfile> Devices { get; set; } = new();
    public ApiSettings Api { get; set; } = new();
}

/// <summary>
/// Cloud API endpoints
/// </summary>
public class ApiSettings
{
    /// <summary>
    /// All endpoints are empty strings until they are configured.
    /// </summary>
    public string FrameIngest { get; set; } = "";   // analyzer frames
    public string DicomIngest { get; set; } = "";   // DICOM studies (+ /chunk, /commit)
    public string KeyCheck { get; set; } = "";      // connector key verification
}
