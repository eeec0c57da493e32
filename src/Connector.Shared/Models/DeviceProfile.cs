/*
 * Holds the settings of each configured device, kept in AppConfig.Devices and so in config.json.
 * For every frame, the uploader sends Id, Name, Protocol and Machine as the X-Device-Id,
 * X-Device-Name, X-Protocol and X-Machine headers, with ConnectorKey as the bearer token.
 */
using System;
using System.IO.Ports;

namespace Connector.Shared.Models;

public enum DeviceType
{
    Analyzer,
    Printer,
    Scale
}

public enum ConnectionMode
{
    Serial,
    Network
}

public enum PrinterType
{
    Barcode,
    Regular
}

/// <summary>
/// One configured device (analyzer, printer or scale)
/// </summary>
public class DeviceProfile
{
    /// <summary>
    /// A fresh Guid is kept only when no stored Id overwrites it on load. Queued frames find their
    /// device again by this Id, so it has to stay the same across saves of config.json.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string ConnectorKey { get; set; } = "";
    public DeviceType Type { get; set; }

    // Analyzer
    public string Protocol { get; set; } = "ASTM";
    public string Machine { get; set; } = "";
    public ConnectionMode ConnectionType { get; set; }
    /// <summary>
    /// Stays null unless the device is serial, while Network starts with a default instance.
    /// </summary>
    public SerialSettings? Serial { get; set; }
    public NetworkSettings Network { get; set; } = new();

    // Printer
    public string PrinterName { get; set; } = "";
    public PrinterType PrinterType { get; set; }
}

public class SerialSettings
{
    public string Port { get; set; } = "COM1";
    public int Baud { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public Parity Parity { get; set; } = Parity.None;
    public StopBits StopBits { get; set; } = StopBits.One;
}

public class NetworkSettings
{
    public string IpAddress { get; set; } = "0.0.0.0";
    public int Port { get; set; }
    public string AeTitle { get; set; } = "";
    public bool IsClient { get; set; }
    public string Encoding { get; set; } = "UTF-8";
}
