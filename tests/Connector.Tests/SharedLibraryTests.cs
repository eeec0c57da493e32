/*
 * Checks the shared connector library: HL7 MLLP framing, parsing, acknowledgements and escaping;
 * ASTM frame building, checksums and message completion; the frame assembler that turns arbitrary
 * byte chunks into whole messages; the ASTM link-layer handshake; reconnect backoff; and token
 * redaction. BaseDirTests work on the real base directory on disk, and each one holds a
 * BaseDirSnapshot for its whole run. The assembly-wide attribute turns off parallel test
 * execution, so the config file, the log and queue directories and the launched service process
 * are never touched by two tests at once. One test starts the service executable, reads its HTTP
 * state endpoint and stops it with SIGINT.
 */
using System.IO.Compression;
using System.Text;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Connector.Tests;

public class SharedLibraryTests
{
    /// <summary>
    /// A three-segment ORU^R01 message with CR segment endings; the tests rely on MSH-3 holding the
    /// sending application, MSH-9 the type, MSH-10 the control id and MSH-12 the version.
    /// </summary>
    private const string Oru = "MSH|^~\\&|BC5390|LAB|LIS|HOSP|20261210120000||ORU^R01|MSG0001|P|2.3.1\rPID|1||P123\rOBX|1|NM|WBC||7.5\r";

    [Fact]
    public void Hl7_ParsesMllpMessageAndBuildsAcks()
    {
        // BuildMessage adds the MLLP wrapper and ParseMessage removes it again, so this round trip
        // exercises both sides of the framing.
        var message = Hl7Protocol.ParseMessage(Hl7Protocol.BuildMessage(Oru));

        Assert.NotNull(message);
        Assert.Equal("ORU^R01", message!.MessageType);
        Assert.Equal("MSG0001", message.MessageControlId);
        Assert.Equal("2.3.1", message.VersionId);
        // Three segments, not four: the trailing CR must not produce an empty extra segment.
        Assert.Equal(3, message.Segments.Count);
        Assert.Equal("BC5390", Hl7Protocol.ExtractSendingApplication(Oru));

        // The receiving application passed in lands in MSH-5 of the ACK, after a fixed sending
        // application and an empty MSH-4.
        var ack = Hl7Protocol.BuildAckMessage("MSG0001", receivingApp: "BC5390");
        Assert.Equal("ACK^R01", Hl7Protocol.ExtractMessageType(ack));
        Assert.Contains("\rMSA|AA|MSG0001|", ack);
        Assert.StartsWith("MSH|^~\\&|GalvoRo||BC5390|", ack);

        // With an error code supplied, an ERR segment is added as the last segment after MSA.
        var q03 = Hl7Protocol.BuildAckQ03Message("Q1", ackCode: "AE", errorCode: "207");
        Assert.Equal("ACK^Q03", Hl7Protocol.ExtractMessageType(q03));
        Assert.Contains("\rMSA|AE|Q1|", q03);
        Assert.EndsWith("\rERR|207|\r", q03);

        // The backslash is HL7's escape character and the pipe its field separator, so both must
        // be escaped and restored exactly.
        var path = @"D:\T\results|1";
        Assert.Equal(path, Hl7Protocol.DecodeEscapeSequences(Hl7Protocol.EncodeEscapeSequences(path)));
    }

    [Fact]
    public void Hl7_RejectsBadFramingAndHeaders()
    {
        Assert.Null(Hl7Protocol.ParseMessage(Encoding.UTF8.GetBytes(Oru)));                   // no VT ... FS CR
        Assert.Null(Hl7Protocol.ParseMessage(Hl7Protocol.BuildMessage("PID|1||P123\r")));     // no MSH first
        Assert.Null(Hl7Protocol.ParseMessage(Hl7Protocol.BuildMessage("MSH|^~\\&|A|B\r")));   // MSH too short
        // An empty message gives null rather than an exception.
        Assert.Null(Hl7Protocol.ExtractMessageControlId(""));
    }

    [Fact]
    public void Hl7_SampleIdPrefersFillerOverPlacer()
    {
        // ORC-3, the filler number, wins when present; ORC-2, the placer number, is only a
        // fallback.
        Assert.Equal("FILLER1", Hl7Protocol.ExtractSampleIdFromOrm("MSH|x\rORC|NW|PLACER1|FILLER1\r"));
        Assert.Equal("PLACER1", Hl7Protocol.ExtractSampleIdFromOrm("MSH|x\rORC|NW|PLACER1||\r"));
        // With no ORC segment at all, there is nothing to fall back to.
        Assert.Null(Hl7Protocol.ExtractSampleIdFromOrm("MSH|x\rOBR|1\r"));
    }

    [Fact]
    public void Astm_BuildsAndParsesChecksummedFrames()
    {
        // A non-final frame is closed with ETB instead of ETX, and that terminator counts in the
        // checksum.
        var bytes = AstmProtocol.BuildFrame(1, "H|\\^&|||XP-100", isFinalFrame: false);
        var frame = AstmProtocol.ParseFrame(bytes);

        Assert.NotNull(frame);
        Assert.Equal(1, frame!.FrameNumber);
        Assert.False(frame.IsFinalFrame);
        Assert.Equal("H|\\^&|||XP-100", frame.Data);
        Assert.Equal("C6", frame.Checksum);                              // ('1' + "H|\\^&|||XP-100" + ETB) = 1222, mod 256 = 0xC6
        // Frame number 7 is still accepted, and the final flag survives the round trip.
        Assert.True(AstmProtocol.ParseFrame(AstmProtocol.BuildFrame(7, "L|1|N", true))!.IsFinalFrame);

        // Carets are ASTM component delimiters, so escaping them and decoding again must restore
        // the original text.
        Assert.Equal("Doe^F^1980", AstmProtocol.DecodeEscapeSequences(AstmProtocol.EncodeEscapeSequences("Doe^F^1980")));
    }

    [Fact]
    public void Astm_RejectsBadChecksumAndMalformedFrames()
    {
        var bytes = AstmProtocol.BuildFrame(2, "R|1|^^^WBC|7.5", true);
        var corrupt = (byte[])bytes.Clone();
        // Index 5 lies inside the data after STX and the frame-number digit, so flipping one bit
        // there leaves the frame well formed but the stored checksum wrong.
        corrupt[5] ^= 0x01;

        Assert.Null(AstmProtocol.ParseFrame(corrupt));
        Assert.Null(AstmProtocol.ParseFrame(bytes[1..]));                                  // no STX
        Assert.Null(AstmProtocol.ParseFrame(bytes[..^1]));                                 // no CR LF
        // 8 is outside the frame-number range the builder accepts, so it throws instead of
        // building a frame.
        Assert.Throws<ArgumentException>(() => AstmProtocol.BuildFrame(8, "x", true));
        // A message counts as complete only once its L terminator record has arrived.
        Assert.False(AstmProtocol.IsMessageComplete("H|\\^&\rP|1\r"));
        Assert.True(AstmProtocol.IsMessageComplete("H|\\^&\rP|1\rL|1|N\r"));
    }

    [Fact]
    public void FrameAssembler_JoinsHl7MessageSplitAcrossChunks()
    {
        var assembler = new FrameAssembler("HL7");
        var bytes = Hl7Protocol.BuildMessage(Oru);

        // Bytes before the VT start block are discarded, and a partial message gives null until
        // its end arrives.
        Assert.Null(assembler.AppendData(new byte[] { 0x00, 0x41 }.Concat(bytes[..20]).ToArray()));  // noise before VT
        Assert.Null(assembler.AppendData(bytes[20..^1]));
        // The final CR after FS completes the message; the result is the bare HL7 text with no
        // MLLP bytes.
        Assert.Equal(Oru, assembler.AppendData(bytes[^1..]));

        // A delimited block that is no message, then a message in the same chunk
        var notMessage = Hl7Protocol.BuildMessage("PID|1||P123|||DOE^JANE||19800101|F\rNTE|1||Sample received late at the laboratory, rerun of the full blood count requested by the ward\r");
        // Getting Oru back from one call shows the rejected block is dropped and scanning
        // continues in the same buffer, rather than waiting for another chunk.
        Assert.Equal(Oru, assembler.AppendData(notMessage.Concat(bytes).ToArray()));
    }

    [Fact]
    public void FrameAssembler_JoinsAstmFramesUntilTheLRecord()
    {
        var assembler = new FrameAssembler("ASTM");

        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(1, "H|\\^&\rP|1\r", false)));
        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(2, "O|1|S001\r", false)));
        // The result is the plain concatenation of each frame's data in order, with no STX, frame
        // numbers, checksums or terminators.
        Assert.Equal("H|\\^&\rP|1\rO|1|S001\rR|1|^^^WBC|7.5\rL|1|N\r",
            assembler.AppendData(AstmProtocol.BuildFrame(3, "R|1|^^^WBC|7.5\rL|1|N\r", true)));

        // A final frame without an L record is not a message
        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(1, "H|\\^&\r", true)));
    }

    [Fact]
    public void FrameAssembler_OutOfSequenceAstmFrameResetsTheMessage()
    {
        var assembler = new FrameAssembler("ASTM");

        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(1, "H|\\^&\rP|1\r", false)));
        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(3, "R|lost\r", false)));      // frame 2 missing
        // The out-of-sequence frame 3 discarded everything buffered, so a fresh frame 1 starts a
        // new message and only its own data comes back.
        Assert.Equal("H|\\^&\rL|1|N\r", assembler.AppendData(AstmProtocol.BuildFrame(1, "H|\\^&\rL|1|N\r", true)));

        // The analyzer gives up after frame 2 and starts again with frame 1
        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(1, "H|\\^&\rP|1\r", false)));
        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(2, "O|1|S001\r", false)));
        // A frame 1 arriving after frame 2 restarts the message, so P|1 and O|1 from the abandoned
        // attempt are not in the result.
        Assert.Null(assembler.AppendData(AstmProtocol.BuildFrame(1, "H|\\^&\rP|2\r", false)));
        Assert.Equal("H|\\^&\rP|2\rL|1|N\r", assembler.AppendData(AstmProtocol.BuildFrame(2, "L|1|N\r", true)));
    }

    [Fact]
    public void AstmLinkLayer_GrantsEnqOnlyWhenIdle()
    {
        var link = new AstmLinkLayer();

        // An ENQ while idle and ready is granted with ACK and moves the link to Receiving.
        Assert.Equal(AstmProtocol.ACK, link.OnEnqReceived(true));
        Assert.Equal(AstmLinkLayer.LinkState.Receiving, link.State);
        Assert.Equal(AstmProtocol.NAK, link.OnEnqReceived(true));       // busy receiving
        // EOT ends the receive session, which is what lets the later ENQ be granted again.
        link.OnEotReceived();
        Assert.Equal(AstmProtocol.NAK, link.OnEnqReceived(false));      // not ready
        Assert.Equal(AstmProtocol.ACK, link.OnEnqReceived(true));
        // A frame reported with false is answered with NAK.
        Assert.Equal(AstmProtocol.NAK, link.OnFrameReceived(false));
        // Straight after activity the link has not timed out.
        Assert.False(link.IsTimedOut());
    }

    [Fact]
    public void AstmLinkLayer_WaitsAfterNakBeforeBiddingAgain()
    {
        var link = new AstmLinkLayer();

        Assert.True(link.RequestTransmissionRights());
        Assert.False(link.RequestTransmissionRights());                  // already waiting for ACK
        // A NAK puts the link back to Idle, but it does not clear the way for an immediate new
        // bid.
        link.OnNakReceived();
        Assert.Equal(AstmLinkLayer.LinkState.Idle, link.State);
        Assert.False(link.RequestTransmissionRights());                  // within the NAK retry delay
    }

    [Fact]
    public void BackoffPolicy_GrowsThenCapsAtFiveMinutes()
    {
        // Attempt 0 waits 5 seconds and attempt 3 waits 60; from attempt 4 onwards the delay stays
        // at the 5-minute cap, and even a large count like 50 stays capped.
        Assert.Equal(TimeSpan.FromSeconds(5), BackoffPolicy.GetDelay(0));
        Assert.Equal(TimeSpan.FromSeconds(60), BackoffPolicy.GetDelay(3));
        Assert.Equal(TimeSpan.FromMinutes(5), BackoffPolicy.GetDelay(4));
        Assert.Equal(TimeSpan.FromMinutes(5), BackoffPolicy.GetDelay(50));
    }

    [Fact]
    public void RedactToken_KeepsOnlyTheLastSixCharacters()
    {
        // A 17-character token shows only a fixed mask and its last six characters; short inputs
        // give "****" with no tail at all.
        Assert.Equal("xxxx…123456", LogFactory.RedactToken("secret-key-123456"));
        Assert.Equal("****", LogFactory.RedactToken("short"));
        Assert.Equal("****", LogFactory.RedactToken(""));
    }
}

/// <summary>
/// Tests in this collection run one after another and work on the shared base directory.
/// </summary>
[Collection("BaseDir")]
public class BaseDirTests
{
    [Fact]
    public void ConfigStore_FirstBootWritesDefaultsThenRoundTrips()
    {
        // Declared with using, the snapshot is disposed when the test ends, however it finishes.
        using var _ = new BaseDirSnapshot();

        // Loading with no config present leaves a config file on disk, creates the logs and queue
        // directories, and starts with no devices.
        var config = ConfigStore.Load();
        Assert.True(File.Exists(Paths.ConfigPath()));
        Assert.Empty(config.Devices);
        Assert.True(Directory.Exists(Paths.LogsDir()) && Directory.Exists(Paths.QueueDir()));

        config.RunListener = false;
        config.Api.FrameIngest = "http://127.0.0.1:1/frames";
        config.Devices.Add(new DeviceProfile
        {
            Name = "Analyzer 1", ConnectorKey = "k1", Protocol = "HL7", ConnectionType = ConnectionMode.Serial,
            Serial = new SerialSettings { Port = "/dev/ttyS1", Baud = 19200, Parity = System.IO.Ports.Parity.Even }
        });
        ConfigStore.Save(config);

        var loaded = ConfigStore.Load();
        Assert.False(loaded.RunListener);
        Assert.Equal("http://127.0.0.1:1/frames", loaded.Api.FrameIngest);
        var device = Assert.Single(loaded.Devices);
        // The Id generated for the new profile is kept across save and load.
        Assert.Equal(config.Devices[0].Id, device.Id);
        Assert.Equal(19200, device.Serial!.Baud);
        Assert.Equal(System.IO.Ports.Parity.Even, device.Serial.Parity);
        // Network settings get a UTF-8 encoding by default, even though only serial settings were
        // given.
        Assert.Equal("UTF-8", device.Network.Encoding);

        File.WriteAllText(Paths.ConfigPath(), "{ not json");
        // A corrupt file raises InvalidDataException, and the next assertion shows it is not
        // overwritten with defaults.
        Assert.Throws<InvalidDataException>(() => ConfigStore.Load());     // unreadable config: an error, not defaults
        Assert.Equal("{ not json", File.ReadAllText(Paths.ConfigPath()));
    }

    [Fact]
    public async Task Service_FirstBootWritesConfigAndLogsAndStopsOnCtrlC()
    {
        using var _ = new BaseDirSnapshot();
        File.Delete(Paths.ConfigPath());
        // Launches the built service executable from the test output directory as a separate
        // process.
        using var service = System.Diagnostics.Process.Start(Path.Combine(AppContext.BaseDirectory, "Connector.Service"))!;
        var Log = ServiceFixture.Log;

        // Polls the service log until the startup line appears, with a limit of 30.
        await ServiceFixture.Until(() => Log().Contains("GalvoRo Connector Service started successfully"), 30);
        Assert.Empty(ConfigStore.Load().Devices);
        Assert.Contains("No analyzers configured to listen.", Log());
        Assert.NotEmpty(Directory.GetFiles(Paths.LogsDir(), "events-*.jsonl"));
        using var http = new HttpClient();
        var url = $"http://localhost:{Connector.Shared.Services.HttpServer.Port}/";
        // The HTTP server on HttpServer.Port returns the current state as indented JSON.
        Assert.Contains("\"Devices\": []", await http.GetStringAsync(url));
        var config = ConfigStore.Load();
        config.Devices.Add(new DeviceProfile { Name = "Lab printer", ConnectorKey = "key-printer-000001", Type = DeviceType.Printer });
        ConfigStore.Save(config);
        var state = await http.GetStringAsync(url);                     // read from config.json on each request
        Assert.Contains("\"RunListener\": true", state);
        Assert.Contains("\"Name\": \"Lab printer\"", state);
        // Device names appear in the state, but connector keys never do.
        Assert.DoesNotContain("key-printer-000001", state);

        // The external kill command sends SIGINT, the same signal as Ctrl+C, and the service must
        // exit within 15000 ms and log its stop line.
        System.Diagnostics.Process.Start("kill", $"-INT {service.Id}")!.WaitForExit();
        Assert.True(service.WaitForExit(15000));
        Assert.Contains("GalvoRo Connector Service stopped", Log());
    }

    [Fact]
    public void ZipUtil_KeepsRecentFilesAndTheConfig()
    {
        using var _ = new BaseDirSnapshot();
        ConfigStore.Save(new AppConfig());
        var logs = Paths.LogsDir();
        File.WriteAllText(Path.Combine(logs, "connector-new.log"), "new");
        File.WriteAllText(Path.Combine(logs, "connector-old.log"), "old");
        // Backdating this file by 30 days puts it outside the 7-day window used below.
        File.SetLastWriteTimeUtc(Path.Combine(logs, "connector-old.log"), DateTime.UtcNow.AddDays(-30));
        var zipPath = Path.Combine(Paths.TmpDir(), "diag.zip");

        // The second directory does not exist, and it must be skipped without an error.
        ZipUtil.ZipLastDays(new[] { logs, Path.Combine(Paths.BaseDir(), "missing") }, zipPath, days: 7);

        using var zip = ZipFile.OpenRead(zipPath);
        // config.json is added at the zip root even though it was not in the list; kept log files
        // sit under their source directory's name.
        Assert.Equal(new[] { "config.json", "logs/connector-new.log" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
    }
}
