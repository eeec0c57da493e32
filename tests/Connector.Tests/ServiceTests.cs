using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using Cloud;
using Connector.Service.Services;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Xunit;

namespace Connector.Tests;

[Collection("Service")]
public class ServiceTests(ServiceFixture fx)
{
    /// <summary>
    /// Builds a minimal ORU^R01 with segments ended by CR. id is MSH-10, the control id the ACK's
    /// MSA echoes, and patient goes in PID-5.
    /// </summary>
    private static string Oru(string id, string patient = "DOE^JOHN") =>
        $"MSH|^~\\&|BC5390|LAB|LIS||20261210120000||ORU^R01|{id}|P|2.3.1\rPID|1||P123||{patient}\rOBX|1|NM|WBC||7.5|10^9/L\r";

    private static async Task<string> SendMllpAsync(NetworkStream stream, string message, Encoding? encoding = null, int seconds = 10)
    {
        await stream.WriteAsync(Hl7Protocol.BuildMessage(message, encoding));
        var received = new List<byte>();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // An MLLP reply ends in FS CR, so it is complete once FS is second to last. n == 0 means
        // the connector closed the connection, and the timeout cancels the read with
        // OperationCanceledException.
        while (received.Count < 2 || received[^2] != Hl7Protocol.FS)
        {
            int n = await stream.ReadAsync(buffer, timeout.Token);
            if (n == 0) break;
            received.AddRange(buffer[..n]);
        }
        Assert.Equal(Hl7Protocol.VT, received[0]);
        // Strips the leading VT and the trailing FS CR. The reply is decoded as UTF-8 whatever
        // encoding the message was sent in.
        return Encoding.UTF8.GetString(received.ToArray()[1..^2]);
    }

    private async Task<string> SendMllpAsync(int port, string message, Encoding? encoding = null, int seconds = 10)
    {
        using var client = new TcpClient("127.0.0.1", port);
        return await SendMllpAsync(client.GetStream(), message, encoding, seconds);
    }

    private async Task<string> FrameContainingAsync(string text)
    {
        string? frame = null;
        await ServiceFixture.Until(() => (frame = fx.Frames().FirstOrDefault(f => f.Contains(text))) != null);
        return frame!;
    }

    private static byte[] ReadSerial(SerialPort port, int count)
    {
        var buffer = new byte[count];
        // Read may return fewer bytes than asked for, so it loops. ReadTimeout makes a missing
        // reply throw after 10 s.
        for (int read = 0; read < count;) read += port.Read(buffer, read, count - read);
        return buffer;
    }

    private static SerialPort OpenAnalyzerSide(string pty)
    {
        var port = new SerialPort(pty + "-analyzer", 9600) { ReadTimeout = 10000 };
        port.Open();
        return port;
    }

    private static async Task<SerialPort> OpenAstmAnalyzerAsync()
    {
        var port = OpenAnalyzerSide(ServiceFixture.AstmPty);
        port.Write(new[] { AstmProtocol.EOT }, 0, 1);   // the link back to idle, whatever a test before left
        await Task.Delay(300);
        return port;
    }

    [Fact]
    public async Task DeviceWithoutKey_IsSkippedWithAWarning()
    {
        Assert.Contains("Device Analyzer without key has no connector key, skipping", ServiceFixture.Log());
        // No listener was started for the keyless device, so the connect is refused.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync("127.0.0.1", ServiceFixture.NoKeyPort));
    }

    [Fact]
    public async Task Hl7OverTcp_UploadsTheFrameAndAcksLocally()
    {
        var ack = await SendMllpAsync(ServiceFixture.Hl7Port, Oru("TCP0001", "Müller^Jörg"), Encoding.Latin1);   // the device's encoding

        Assert.Equal("ACK^R01", Hl7Protocol.ExtractMessageType(ack));
        Assert.Contains("\rMSA|AA|TCP0001|Message accepted|", ack);
        // The local ACK names GalvoRo as sender and the message's sending application, BC5390, as
        // receiver.
        Assert.StartsWith("MSH|^~\\&|GalvoRo||BC5390|", ack);
        var frame = await FrameContainingAsync("TCP0001");
        // The umlauts arrive intact only if the connector decoded the Latin-1 bytes with the
        // device's ISO-8859-1.
        Assert.Contains("Müller^Jörg", frame);
        Assert.Contains("\"X-Device-Name\":\"HL7 analyzer\"", frame);
        Assert.Contains("\"X-Protocol\":\"HL7\"", frame);
        Assert.Contains($"\"X-Device-Id\":\"{fx.Config.Devices[0].Id}\"", frame);
    }

    [Fact]
    public async Task Hl7OverTcp_RelaysTheCloudsReplyToAQuery()
    {
        const string query = "MSH|^~\\&|BC5390|LAB|LIS|HOSP|20261210120000||QRY^Q02|QRY0001|P|2.3.1\rQRD|20261210120000|R|D|1|||RD|S123|OTH|||T\r";

        var reply = await SendMllpAsync(ServiceFixture.Hl7Port, query);

        Assert.Equal("DSR^Q03", Hl7Protocol.ExtractMessageType(reply));
        // Sender and receiver are swapped from the query's MSH, and MSA and QRD echo the query's
        // control id and QRD segment.
        Assert.StartsWith("MSH|^~\\&|LIS|HOSP|BC5390|LAB|", reply);
        Assert.Contains("\rMSA|AA|QRY0001\rQRD|20261210120000|R|D|1|||RD|S123|OTH|||T\r", reply);
    }

    [Fact]
    public async Task ClientMode_ConnectsToTheAnalyzerAndFallsBackToUtf8()
    {
        var analyzer = new TcpListener(System.Net.IPAddress.Loopback, ServiceFixture.ClientPort);
        analyzer.Start();
        try
        {
            using var accept = new CancellationTokenSource(TimeSpan.FromSeconds(15));   // it reconnects every 5 s
            using var connector = await analyzer.AcceptTcpClientAsync(accept.Token);

            // Here the test plays the analyzer as a server. The device's invalid encoding is
            // replaced by UTF-8, as both the intact name and the warning in the log check.
            var ack = await SendMllpAsync(connector.GetStream(), Oru("CLI0001", "Müller^Jörg"));

            Assert.Contains("\rMSA|AA|CLI0001|", ack);
            Assert.Contains("Müller^Jörg", await FrameContainingAsync("CLI0001"));
            Assert.Contains("Invalid encoding 'no-such-encoding', falling back to UTF-8", ServiceFixture.Log());
        }
        finally
        {
            analyzer.Stop();
        }
    }

    [Fact]
    public async Task AstmOverTcp_UploadsAMultiFrameMessage()
    {
        using var client = new TcpClient("127.0.0.1", ServiceFixture.AstmPort);
        var stream = client.GetStream();
        // ENQ and four frames numbered 1 to 4 are written without waiting for any ACK, and no EOT
        // follows. The test only waits for the message at the cloud.
        await stream.WriteAsync(new[] { AstmProtocol.ENQ });
        var records = new[] { "H|\\^&|||TCP-ASTM\r", "P|1||P77\r", "R|1|^^^HGB|13.2\r", "L|1|N\r" };   // one record a frame
        for (int i = 0; i < records.Length; i++)
            await stream.WriteAsync(AstmProtocol.BuildFrame(i + 1, records[i], true));

        var frame = await FrameContainingAsync("TCP-ASTM");
        // The records arrive in one uploaded frame, in order, each ended by CR.
        Assert.Contains("P|1||P77\\rR|1|^^^HGB|13.2\\rL|1|N\\r", frame);
        Assert.Contains("\"X-Device-Name\":\"ASTM analyzer\"", frame);
    }

    [Fact]
    public async Task AstmSerial_AcksEachFrameNaksABadOneAndTakesItAgain()
    {
        using var port = await OpenAstmAnalyzerAsync();

        port.Write(new[] { AstmProtocol.ENQ }, 0, 1);
        Assert.Equal(AstmProtocol.ACK, ReadSerial(port, 1)[0]);
        var records = new[] { "H|\\^&|||XP-100\r", "O|1|SER001\r", "R|1|^^^WBC|7.5\r", "L|1|N\r" };   // one record a frame
        for (int i = 0; i < records.Length; i++)
        {
            var frame = AstmProtocol.BuildFrame(i + 1, records[i], true);
            if (i == 1)
            {
                // An ASTM frame ends with two checksum characters and then CR LF, so [^3] is the
                // second checksum character; flipping its low bit makes the checksum wrong.
                var corrupt = (byte[])frame.Clone();
                corrupt[^3] ^= 0x01;                                           // bad checksum
                port.Write(corrupt, 0, corrupt.Length);
                Assert.Equal(AstmProtocol.NAK, ReadSerial(port, 1)[0]);
            }
            // After the NAK, the same frame with the same frame number is sent again and accepted.
            port.Write(frame, 0, frame.Length);
            Assert.Equal(AstmProtocol.ACK, ReadSerial(port, 1)[0]);           // the last one after the upload
        }
        port.Write(new[] { AstmProtocol.EOT }, 0, 1);

        // In the stored JSON, the H record's backslash is escaped and each CR shows as
        // backslash-r.
        Assert.Contains("H|\\\\^&|||XP-100\\rO|1|SER001\\rR|1|^^^WBC|7.5\\rL|1|N\\r", await FrameContainingAsync("SER001"));
    }

    [Fact]
    public async Task AstmSerial_CompletesAMessageAfterAnIdleGap()
    {
        using var port = await OpenAstmAnalyzerAsync();
        port.Write(new[] { AstmProtocol.ENQ }, 0, 1);
        Assert.Equal(AstmProtocol.ACK, ReadSerial(port, 1)[0]);
        var frame = AstmProtocol.BuildFrame(1, "H|\\^&|||XP-100\rO|1|IDLE001\r", false);   // no final frame follows

        port.Write(frame, 0, frame.Length);

        // The frame is ACKed, and with no more frames and no EOT the connector still uploads the
        // message after the line has been idle. FrameContainingAsync allows 10 s for that.
        Assert.Equal(AstmProtocol.ACK, ReadSerial(port, 1)[0]);
        await FrameContainingAsync("IDLE001");
    }

    [Fact]
    public async Task AstmSerial_ResetsTheLinkAfterItsTimeout()
    {
        using var port = await OpenAstmAnalyzerAsync();
        port.Write(new[] { AstmProtocol.ENQ }, 0, 1);
        Assert.Equal(AstmProtocol.ACK, ReadSerial(port, 1)[0]);
        port.Write(new[] { AstmProtocol.ENQ }, 0, 1);
        Assert.Equal(AstmProtocol.NAK, ReadSerial(port, 1)[0]);            // still receiving

        await Task.Delay(TimeSpan.FromSeconds(16));                         // the link layer's 15 s timeout
        port.Write(new[] { AstmProtocol.ENQ }, 0, 1);

        // This ACK leaves the link receiving again. The EOT that OpenAstmAnalyzerAsync sends in
        // the next ASTM test puts it back to idle.
        Assert.Equal(AstmProtocol.ACK, ReadSerial(port, 1)[0]);
    }

    [Fact]
    public async Task Hl7Serial_AnswersWithAckR01()
    {
        using var port = OpenAnalyzerSide(ServiceFixture.Hl7Pty);
        var message = Hl7Protocol.BuildMessage(Oru("SER0002"));

        port.Write(message, 0, message.Length);

        var received = new List<byte>();
        while (received.Count < 2 || received[^2] != Hl7Protocol.FS) received.Add((byte)port.ReadByte());
        var ack = Encoding.ASCII.GetString(received.ToArray()[1..^2]);
        Assert.Equal("ACK^R01", Hl7Protocol.ExtractMessageType(ack));
        Assert.StartsWith("MSH|^~\\&|GalvoRo||BC5390|", ack);
        Assert.Contains("\rMSA|AA|SER0002|", ack);
        await FrameContainingAsync("SER0002");
    }

    [Fact]
    public async Task OfflineQueue_KeepsTheFrameAndResendsItAfterItsBackoff()
    {
        fx.Cloud.Stop();
        string ack;
        try
        {
            ack = await SendMllpAsync(ServiceFixture.Hl7Port, Oru("QUE0001"));
            // The queue folder is moved aside and a file takes its path, so
            // Directory.CreateDirectory in ProcessUnifiedAsync throws.
            Directory.Move(Paths.QueueDir(), Paths.QueueDir() + ".held");
            File.WriteAllText(Paths.QueueDir(), "");                                        // the frame can't be queued either
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SendMllpAsync(ServiceFixture.Hl7Port, Oru("NOQ0001"), seconds: 3));   // no ACK: it is sent again
        }
        finally
        {
            if (File.Exists(Paths.QueueDir())) File.Delete(Paths.QueueDir());
            if (Directory.Exists(Paths.QueueDir() + ".held")) Directory.Move(Paths.QueueDir() + ".held", Paths.QueueDir());
            fx.Restart();
        }
        Assert.Contains("\rMSA|AA|QUE0001|", ack);                                       // the analyzer still gets its ACK
        var queued = Assert.Single(Directory.GetFiles(Paths.QueueDir()), f => File.ReadAllText(f).Contains("QUE0001"));

        // A separate Uploader drains the same queue folder with the fixture's config, whose device
        // Ids match config.json.
        var drainer = new Uploader(fx.Config, Serilog.Core.Logger.None);
        await drainer.DrainQueueAsync(CancellationToken.None);
        Assert.True(File.Exists(queued));                                                // not before its 5 s delay
        Assert.DoesNotContain(fx.Frames(), f => f.Contains("QUE0001"));

        // The name sorts ahead of the queued frame, and files are drained in name order. The
        // unreadable file is met first and must not stop the real one.
        var cutShort = Path.Combine(Paths.QueueDir(), "00000000000000000_cut_short.json");
        File.WriteAllText(cutShort, "{\"DeviceId\":\"" + fx.Config.Devices[0].Id + "\",\"Frame\":\"MSH|^~\\\\&|BC5");   // a file cut short by a crash
        // After GetDelay(0), the delay for a frame not yet retried, the queued frame is due, since
        // it was stored with Attempts 0.
        await Task.Delay(BackoffPolicy.GetDelay(0));
        await drainer.DrainQueueAsync(CancellationToken.None);
        // The drain skips the truncated file without removing it, so the test deletes it.
        File.Delete(cutShort);
        Assert.False(File.Exists(queued));
        Assert.Contains("\"X-Device-Name\":\"HL7 analyzer\"", await FrameContainingAsync("QUE0001"));

        var unknown = new DeviceProfile { Name = "Unknown", ConnectorKey = "not-a-known-key", Protocol = "HL7" };
        Assert.Null(await drainer.ProcessUnifiedAsync(Oru("REF0001"), unknown, CancellationToken.None));   // the cloud refuses the key
        // Exactly one queued file holds the frame, and deleting it keeps it out of later drains.
        File.Delete(Assert.Single(Directory.GetFiles(Paths.QueueDir()), f => File.ReadAllText(f).Contains("REF0001")));
    }

    [Fact]
    public async Task ConfigReload_StopsAndRestartsTheListeners()
    {
        var config = ConfigStore.Load();
        var analyzer = new TcpListener(System.Net.IPAddress.Loopback, ServiceFixture.ClientPort);
        analyzer.Start();
        try
        {
            using var accept = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var connector = await analyzer.AcceptTcpClientAsync(accept.Token);   // a client-mode connection
            // Turning RunListener off stops the listeners, so the HL7 port refuses connections.
            config.RunListener = false;
            ConfigStore.Save(config);
            await ServiceFixture.Until(() => !Accepts(ServiceFixture.Hl7Port));
            using var closed = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            Assert.Equal(0, await connector.GetStream().ReadAsync(new byte[1], closed.Token));   // closed by the connector too
            // Waits out ConfigWatcher's debounce so the save in finally isn't ignored.
            await Task.Delay(ServiceFixture.ConfigDebounce);
        }
        finally
        {
            analyzer.Stop();
            config.RunListener = true;
            ConfigStore.Save(config);
        }
        await ServiceFixture.Until(() => Accepts(ServiceFixture.Hl7Port));
        Assert.Contains("\rMSA|AA|REL0001|", await SendMllpAsync(ServiceFixture.Hl7Port, Oru("REL0001")));
    }

    private static bool Accepts(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}
