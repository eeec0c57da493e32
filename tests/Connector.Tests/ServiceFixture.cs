using System.Diagnostics;
using Cloud;
using Connector.Service;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Xunit;

namespace Connector.Tests;

/// <summary>
/// One running connector for the service tests: the cloud stand-in, socat pty pairs for the serial
/// analyzers, and the Worker started as Program starts it, on a config.json holding every kind of device
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// Each device gets its own port. NoKeyPort belongs to the keyless device, where nothing should
    /// listen.
    /// </summary>
    public const int CloudPort = 15080, Hl7Port = 15055, ClientPort = 15056, NoKeyPort = 15057, AstmPort = 15058, DicomPort = 15112;
    /// <summary>
    /// socat links base-connector, the serial Port the service opens, to base-analyzer, which the
    /// tests open.
    /// </summary>
    public const string AstmPty = "/tmp/galvoro-test-astm", Hl7Pty = "/tmp/galvoro-test-hl7";
    public readonly string CloudDir = Path.Combine(Path.GetTempPath(), "galvoro-test-cloud");
    public string FramesDir => Path.Combine(CloudDir, "frames");

    private readonly List<Process> _socat = new();
    private BaseDirSnapshot? _snapshot;
    private Worker? _worker;

    public CloudStub Cloud { get; private set; } = null!;
    /// <summary>
    /// Covers each kind of device: ISO-8859-1 on the HL7 server to test decoding, and a client-mode
    /// device with an invalid encoding to test the UTF-8 fallback. It also has an empty key, two
    /// serial analyzers and a printer; DicomIngest stays empty until the DICOM tests set it.
    /// </summary>
    public AppConfig Config { get; } = new()
    {
        Api = new ApiSettings
        {
            FrameIngest = $"http://127.0.0.1:{CloudPort}/frames",
            KeyCheck = $"http://127.0.0.1:{CloudPort}/auth"
        },
        Devices =
        {
            Network("HL7 analyzer", "key-hl7-000001", "HL7", new NetworkSettings { Port = Hl7Port, Encoding = "ISO-8859-1" }),
            Network("Client analyzer", "key-client-000002", "HL7", new NetworkSettings { IpAddress = "127.0.0.1", Port = ClientPort, IsClient = true, Encoding = "no-such-encoding" }),
            Network("ASTM analyzer", "key-astm-000003", "ASTM", new NetworkSettings { Port = AstmPort }),
            Network("Analyzer without key", "", "HL7", new NetworkSettings { Port = NoKeyPort }),
            Serial("ASTM serial analyzer", "key-astm-serial-05", "ASTM", AstmPty + "-connector"),
            Serial("HL7 serial analyzer", "key-hl7-serial-006", "HL7", Hl7Pty + "-connector"),
            new DeviceProfile { Name = "Lab printer", ConnectorKey = "key-printer-07", Type = DeviceType.Printer, PrinterName = "Zebra" }
        }
    };

    /// <summary>Added to config.json (with Api.DicomIngest) by the DICOM tests, after the service has started</summary>
    public DeviceProfile Dicom { get; } = Network("Imaging analyzer", "key-dicom-000004", "DICOM", new NetworkSettings { Port = DicomPort, AeTitle = "GALVORO_SCP" });

    public async Task InitializeAsync()
    {
        // Sets the folder aside first, so nothing this run writes lands in the connector's real
        // folder.
        _snapshot = new BaseDirSnapshot();
        // Clears frames and studies from earlier runs, so Frames() sees only this run's.
        if (Directory.Exists(CloudDir)) Directory.Delete(CloudDir, true);
        Restart();
        foreach (var pty in new[] { AstmPty, Hl7Pty })
        {
            // raw and echo=0 pass bytes through unchanged and keep the pty from echoing them back.
            _socat.Add(Process.Start("socat", $"pty,raw,echo=0,link={pty}-connector pty,raw,echo=0,link={pty}-analyzer"));
            await Until(() => File.Exists(pty + "-connector") && File.Exists(pty + "-analyzer"));
        }
        ConfigStore.Save(Config);

        _worker = new Worker();
        await _worker.StartAsync(CancellationToken.None);                  // ExecuteAsync goes on in the background
        await Until(() => Log().Contains("GalvoRo Connector Service started successfully"), 30);
        await Task.Delay(ConfigDebounce);   // lets a change event from the save above pass ConfigWatcher's debounce
    }

    /// <summary>ConfigWatcher ignores a change that comes within 500 ms of the one before</summary>
    public static readonly TimeSpan ConfigDebounce = TimeSpan.FromMilliseconds(700);

    public async Task DisposeAsync()
    {
        // The folder is put back last, after the worker has stopped writing to it.
        await _worker!.StopAsync(CancellationToken.None);
        Cloud.Stop();
        foreach (var p in _socat) { p.Kill(); p.WaitForExit(); }
        _snapshot!.Dispose();
    }

    /// <summary>Starts the cloud stand-in (again)</summary>
    public void Restart()
    {
        Cloud = new CloudStub(CloudPort, CloudDir, Config.Devices.Append(Dicom).Select(d => d.ConnectorKey).Where(k => k != ""));
        Cloud.Start();
    }

    public string[] Frames() => Directory.Exists(FramesDir) ? Directory.GetFiles(FramesDir).Select(File.ReadAllText).ToArray() : Array.Empty<string>();

    public static string Log() => string.Concat(Directory.GetFiles(Paths.LogsDir(), "connector-*.log").Select(f =>
    {
        // FileShare.ReadWrite lets this read the log while the service's logger still holds it
        // open for writing.
        using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }));

    /// <summary>
    /// Polls every 100 ms. On timeout it throws with the last 40 lines of the log, to show what the
    /// connector did.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("condition not met in time; the connector's log ends:\n" + string.Join('\n', Log().Split('\n').TakeLast(40)));
            await Task.Delay(100);
        }
    }

    private static DeviceProfile Network(string name, string key, string protocol, NetworkSettings network) => new()
    {
        Name = name, ConnectorKey = key, Protocol = protocol, Machine = name + " model",
        ConnectionType = ConnectionMode.Network, Network = network
    };

    private static DeviceProfile Serial(string name, string key, string protocol, string port) => new()
    {
        Name = name, ConnectorKey = key, Protocol = protocol, Machine = name + " model",
        ConnectionType = ConnectionMode.Serial, Serial = new SerialSettings { Port = port }
    };
}

/// <summary>
/// DicomTests and ServiceTests share one ServiceFixture, and their tests run one at a time.
/// </summary>
[CollectionDefinition("Service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
