/*
 * Reads analyzer messages from a serial port in either the ASTM or the HL7 protocol, builds them
 * into whole frames and passes them to OnFrame subscribers. It then writes back either the
 * handler's reply or a protocol acknowledgment. Bytes arrive through the port's DataReceived
 * event. In ASTM mode a single control byte drives AstmLinkLayer; all other data goes to
 * FrameAssembler. A 100 ms timer completes frames that have gone idle and resets the ASTM link
 * when it times out. _lock guards Start and Stop and the snapshots of port, assembler and link
 * that the timer and send methods use.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Serilog;

namespace Connector.Service.Services;

public sealed class SerialListener : IConnectorListener, IDisposable
{
    private SerialPort? _port;
    private FrameAssembler? _assembler;
    private ILogger? _logger;
    private Timer? _idleTimer;
    private readonly object _lock = new();
    private bool _isRunning;
    /// <summary>
    /// Empty until Start; compared case-insensitively against "ASTM" and "HL7", so any other value
    /// gets neither protocol ACKs nor HL7 replies.
    /// </summary>
    private string _protocol = "";
    /// <summary>
    /// Set only when the protocol is ASTM. Whether it is null serves as the ASTM check in the data
    /// handler and the idle check.
    /// </summary>
    private AstmLinkLayer? _astmLink;

    /// <summary>
    /// The handler gets a full frame and may return a reply. With several subscribers each one
    /// runs, but only the last delegate's task is awaited and its reply used.
    /// </summary>
    public event Func<string, Task<string?>>? OnFrame;

    /// <summary>
    /// profile.Serial is taken as non-null. Errors during setup are logged, then Stop clears what
    /// was created and the exception is rethrown.
    /// </summary>
    public void Start(DeviceProfile profile, AppConfig config, ILogger log)
    {
        var serialConfig = profile.Serial!;
        var protocol = profile.Protocol;

        lock (_lock)
        {
            _logger = log;
            _protocol = protocol;

            _logger.Information("Starting SerialListener on {Port} at {Baud} baud, protocol: {Protocol}",
                serialConfig.Port, serialConfig.Baud, protocol);

            // Monitor locks are reentrant, so Stop can take _lock again from inside this lock. It
            // also resets _astmLink to null, which keeps a non-ASTM start from inheriting a
            // previous ASTM link.
            Stop(); // Stop any existing port

            try
            {
                // Initialize frame assembler with protocol
                _assembler = new FrameAssembler(protocol);

                // Initialize ASTM link layer if needed
                if (protocol.Equals("ASTM", StringComparison.OrdinalIgnoreCase))
                {
                    _astmLink = new AstmLinkLayer();
                    _logger.Information("ASTM link layer initialized");
                }

                // Create serial port
                _port = new SerialPort
                {
                    PortName = serialConfig.Port,
                    BaudRate = serialConfig.Baud,
                    DataBits = serialConfig.DataBits,
                    Parity = serialConfig.Parity,
                    StopBits = serialConfig.StopBits,
                    ReadTimeout = 500, // 500ms read timeout
                    WriteTimeout = 500
                };

                // Handlers are attached before Open so bytes arriving right after opening are not
                // missed.
                _port.DataReceived += OnDataReceived;
                _port.ErrorReceived += OnErrorReceived;

                _port.Open();
                // Set only after Open succeeds; the data handler and idle callback do nothing
                // until then.
                _isRunning = true;

                // Start idle timer to check for incomplete frames
                // Check every 100ms if there's an incomplete frame that should be completed
                _idleTimer = new Timer(
                    CheckIdleCallback,
                    null,
                    TimeSpan.FromMilliseconds(100),
                    TimeSpan.FromMilliseconds(100));

                _logger.Information("SerialListener started successfully on {Port}", serialConfig.Port);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start SerialListener on {Port}", serialConfig.Port);
                Stop();
                throw;
            }
        }
    }

    /// <summary>
    /// Can be called repeatedly or before Start, since each part is null-checked. _isRunning is
    /// cleared first so handlers still running return early. _port is set to null even if closing
    /// throws.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            _isRunning = false;

            // Dispose timer
            _idleTimer?.Dispose();
            _idleTimer = null;

            // Close and dispose serial port
            if (_port != null)
            {
                try
                {
                    if (_port.IsOpen)
                    {
                        _port.Close();
                    }
                    _port.Dispose();
                }
                catch (Exception ex)
                {
                    _logger?.Warning(ex, "Error closing serial port");
                }
                finally
                {
                    _port = null;
                }
            }

            // Clear assembler
            _assembler?.Clear();
            _astmLink = null;

            _logger?.Information("SerialListener stopped");
        }
    }

    /// <summary>
    /// An async void event handler, so every exception is caught in here, since nothing can observe
    /// one that escapes. Each call reads only the bytes available at that moment, which may be part
    /// of a frame or more than one.
    /// </summary>
    private async void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!_isRunning || _port == null || _assembler == null) return;

        try
        {
            // Read available data
            var bytesToRead = _port.BytesToRead;
            if (bytesToRead == 0) return;

            var buffer = new byte[bytesToRead];
            var bytesRead = _port.Read(buffer, 0, bytesToRead);

            _logger?.Debug("Received {ByteCount} bytes from serial port", bytesRead);

            // Check for ASTM control characters (ENQ/EOT/ACK/NAK)
            if (_protocol.Equals("ASTM", StringComparison.OrdinalIgnoreCase) && 
                _astmLink != null && 
                bytesRead == 1)
            {
                var controlChar = buffer[0];
                switch (controlChar)
                {
                    case AstmProtocol.ENQ:
                        _logger?.Information("Received ENQ from analyzer, sending ACK");
                        // OnEnqReceived chooses the byte to answer with; it is written straight
                        // back.
                        var response = _astmLink.OnEnqReceived(true);
                        SendByte(response);
                        return;
                    case AstmProtocol.EOT:
                        _logger?.Information("Received EOT from analyzer, transmission complete");
                        _astmLink.OnEotReceived();
                        return;
                    case AstmProtocol.ACK:
                        _logger?.Debug("Received ACK from analyzer");
                        _astmLink.OnAckReceived();
                        return;
                    case AstmProtocol.NAK:
                        _logger?.Warning("Received NAK from analyzer");
                        _astmLink.OnNakReceived();
                        return;
                }
            }

            // Convert to string and append to assembler
            var chunk = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            var completeFrame = _assembler.AppendData(chunk);

            // AppendData returns a whole message once its end is seen, otherwise null while data
            // keeps building up.
            if (completeFrame != null)
            {
                _logger?.Information("Complete frame received, size: {Size} bytes", completeFrame.Length);

                // Process the complete frame
                await ProcessFrameAsync(completeFrame);
            }
            else if (_astmLink != null && _assembler.LastAstmFrameValid is bool valid)
            {
                // A frame within the message: ACK it (the analyzer sends the next), or NAK it (it sends it again)
                SendByte(_astmLink.OnFrameReceived(valid));
            }
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Error reading from serial port");
        }
    }

    /// <summary>
    /// A non-empty handler reply is sent only in HL7, wrapped by Hl7Protocol.BuildMessage. In ASTM
    /// a reply means nothing is written. With no subscribers or an empty reply, a protocol ACK
    /// follows unless framesAcked says the frames were already acknowledged.
    /// </summary>
    private async Task ProcessFrameAsync(string frame, bool framesAcked = false)
    {
        // Call the frame handler
        string? response = null;
        if (OnFrame != null)
        {
            try
            {
                response = await OnFrame(frame);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Error processing frame via handler");
                return;   // no ACK: the analyzer sends the message again
            }
        }

        // If no custom response, send default ACK
        if (!string.IsNullOrEmpty(response))
        {
            // Handler provided a response - send it
            if (_protocol.Equals("HL7", StringComparison.OrdinalIgnoreCase))
            {
                var responseBytes = Hl7Protocol.BuildMessage(response);
                SendBytes(responseBytes);
            }
        }
        else if (!framesAcked)
        {
            // No response from handler - send protocol ACK
            SendAcknowledgment(frame);
        }
    }

    /// <summary>
    /// ASTM gets a single ACK byte. HL7 gets an ACK message that echoes the message control ID with
    /// accept code "AA": ORU messages use the R01 form, DSR or QRY use the Q03 form, and any other
    /// type gets no reply. If the sending application cannot be read, a fixed receiving-application
    /// name is used.
    /// </summary>
    private void SendAcknowledgment(string receivedMessage)
    {
        try
        {
            if (_protocol.Equals("ASTM", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.Information("Sending ASTM ACK to analyzer");
                SendByte(AstmProtocol.ACK);
            }
            else if (_protocol.Equals("HL7", StringComparison.OrdinalIgnoreCase))
            {
                var messageType = Hl7Protocol.ExtractMessageType(receivedMessage);
                var messageControlId = Hl7Protocol.ExtractMessageControlId(receivedMessage);
                var sendingApp = Hl7Protocol.ExtractSendingApplication(receivedMessage);

                // Without a control ID the analyzer could not match the ACK to its message, so
                // none is sent.
                if (string.IsNullOrEmpty(messageControlId))
                {
                    _logger?.Warning("Cannot send HL7 ACK: no message control ID found");
                    return;
                }

                string ackMessage;
                
                // A null message type fails both checks and ends at the warning branch.
                if (messageType?.StartsWith("ORU") == true)
                {
                    _logger?.Information("Sending HL7 ACK^R01 to analyzer for message {ControlId}", messageControlId);
                    ackMessage = Hl7Protocol.BuildAckMessage(
                        originalMessageControlId: messageControlId,
                        sendingApp: "GalvoRo",
                        receivingApp: sendingApp ?? "YHLO",
                        ackCode: "AA",
                        textMessage: "Message accepted",
                        errorCode: "0"
                    );
                }
                else if (messageType?.StartsWith("DSR") == true || messageType?.StartsWith("QRY") == true)
                {
                    _logger?.Information("Sending HL7 ACK^Q03 to analyzer for message {ControlId}", messageControlId);
                    ackMessage = Hl7Protocol.BuildAckQ03Message(
                        originalMessageControlId: messageControlId,
                        sendingApp: "GalvoRo",
                        receivingApp: sendingApp ?? "YHLO",
                        ackCode: "AA",
                        textMessage: "Message accepted",
                        errorCode: "0"
                    );
                }
                else
                {
                    _logger?.Warning("Unknown HL7 message type: {MessageType}, not sending ACK", messageType);
                    return;
                }

                var ackBytes = Hl7Protocol.BuildMessage(ackMessage);
                SendBytes(ackBytes);
            }
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Error sending acknowledgment");
        }
    }

    /// <summary>
    /// The port is read under the lock, but the write happens outside it so a slow write cannot
    /// hold up Stop. If Stop closes the port mid-write, or the 500 ms WriteTimeout runs out, the
    /// exception is only logged.
    /// </summary>
    private void SendByte(byte value)
    {
        SerialPort? port;
        lock (_lock)
        {
            port = _port;
        }

        if (port == null || !port.IsOpen) return;

        try
        {
            port.Write(new[] { value }, 0, 1);
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Error sending byte 0x{Byte:X2}", value);
        }
    }

    private void SendBytes(byte[] bytes)
    {
        // A null array is ignored; otherwise the same snapshot-then-write order as SendByte.
        if (bytes == null) return;

        SerialPort? port;
        lock (_lock)
        {
            port = _port;
        }

        if (port == null || !port.IsOpen) return;

        try
        {
            port.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Error sending {ByteCount} bytes", bytes.Length);
        }
    }

    private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        _logger?.Warning("Serial port error: {ErrorType}", e.EventType);
    }

    /// <summary>
    /// Works on copies taken under the lock, so a Stop that runs meanwhile does not change the
    /// objects in use. A frame completed by idle time is handled without being awaited, so the
    /// callback never blocks. The ASTM timeout check runs on the same tick even when a frame was
    /// just completed.
    /// </summary>
    private void CheckIdleCallback(object? state)
    {
        // Read without the lock; a tick already running when Stop disposes the timer still goes on
        // with the copied references.
        if (!_isRunning) return;

        FrameAssembler? assembler;
        AstmLinkLayer? linkLayer;
        string currentProtocol;

        lock (_lock)
        {
            assembler = _assembler;
            linkLayer = _astmLink;
            currentProtocol = _protocol;
        }

        if (assembler == null) return;

        try
        {
            // Check for idle frame completion
            var completedFrame = assembler.CheckIdle();
            if (completedFrame != null)
            {
                _logger?.Information("Frame completed by idle timeout, size: {Size} bytes", completedFrame.Length);
                // Process asynchronously without awaiting (timer callback); ASTM frames were ACKed as they came
                _ = ProcessFrameAsync(completedFrame, framesAcked: linkLayer != null);
            }

            // Check for ASTM link layer timeout
            if (currentProtocol.Equals("ASTM", StringComparison.OrdinalIgnoreCase) && 
                linkLayer != null &&
                linkLayer.IsTimedOut())
            {
                _logger?.Warning("ASTM link layer timeout, resetting state");
                // After a link timeout, the partial data is dropped too so the next message starts
                // from an empty assembler.
                linkLayer.Reset();
                assembler.Clear();
            }
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Error in idle check");
        }
    }

    /// <summary>
    /// The same teardown as Stop: timer disposed, port closed, assembler cleared.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
