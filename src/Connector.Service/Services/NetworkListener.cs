/*
 * Receives framed text messages such as HL7 from an analyzer over TCP. In server mode it listens
 * for the analyzer; in client mode it dials out and reconnects after 5 seconds whenever the
 * connection ends. Every connection runs HandleClientAsync, which feeds bytes to a FrameAssembler
 * and passes each complete frame to the OnFrame handler. It then writes back the handler's reply
 * or, for an ORU without one, a locally built ACK. _isRunning and _clients are shared with Stop,
 * which ends the loops by clearing the flag and closing the sockets.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Serilog;

namespace Connector.Service.Services;

public sealed class NetworkListener : IConnectorListener
{
    public event Func<string, Task<string?>>? OnFrame;

    private readonly object _lock = new();
    private TcpListener? _server;
    private ILogger? _logger;
    private bool _isRunning;
    private Uploader? _uploader;
    private AppConfig? _config;
    private DeviceProfile? _profile;
    private string _protocol = "";

    public void Start(DeviceProfile profile, AppConfig config, ILogger log)
    {
        var settings = profile.Network;
        var protocol = profile.Protocol;

        lock (_lock)
        {
            _logger = log;
            _protocol = protocol;
            _config = config;
            _profile = profile;
            _uploader = new Uploader(config, log);
            
            _logger.Information("Starting NetworkListener on {Ip}:{Port}, protocol: {Protocol}, mode: {Mode}", 
                settings.IpAddress, settings.Port, protocol, settings.IsClient ? "CLIENT" : "SERVER");

            Stop(); // Clean up previous

            try 
            {
                // Set only after the Stop call above, which clears it; the accept, read and
                // reconnect loops all run only while this stays true.
                _isRunning = true;
                
                // The client connect loop is not awaited, so Start returns at once and connection
                // errors only show in the log. Server mode binds the port right here, so a bind
                // failure reaches the caller after Stop.
                if (settings.IsClient)
                {
                    // CLIENT MODE (Connector initiates connection)
                    _ = StartClientAsync(settings);
                }
                else
                {
                    // SERVER MODE (Analyzer initiates connection)
                    StartServer(settings);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start NetworkListener");
                Stop();
                throw;
            }
        }
    }

    private void StartServer(NetworkSettings settings)
    {
        // Safe IP parsing
        IPAddress ip = IPAddress.Any;
        if (!string.IsNullOrWhiteSpace(settings.IpAddress) && settings.IpAddress != "0.0.0.0")
        {
            if (!IPAddress.TryParse(settings.IpAddress, out var parsedIp))
            {
                _logger?.Warning("Invalid IP address {Ip}, defaulting to Any", settings.IpAddress);
                ip = IPAddress.Any;
            }
            else if (parsedIp != null)
            {
                ip = parsedIp;
            }
        }

        _server = new TcpListener(ip, settings.Port);
        _server.Start();
        
        _ = AcceptClientsAsync();
        
        _logger?.Information("NetworkListener (Server) started successfully on {Ip}:{Port}", ip, settings.Port);
    }

    private async Task StartClientAsync(NetworkSettings settings)
    {
        // Each pass makes one connection and serves it inline, so client mode holds at most one
        // open connection. A failure or disconnect ends the pass, and while running the loop waits
        // 5 seconds before the next try.
        while (_isRunning)
        {
            TcpClient? client = null;
            try
            {
                _logger?.Information("Attempting to connect to analyzer at {Ip}:{Port}...", settings.IpAddress, settings.Port);
                client = new TcpClient();
                
                await client.ConnectAsync(settings.IpAddress, settings.Port);
                
                _logger?.Information("Connected to analyzer at {Ip}:{Port}", settings.IpAddress, settings.Port);
                // Registered so that Stop can close it, which fails the pending read and ends
                // HandleClientAsync.
                lock (_clients) { _clients.Add(client); }
                
                // Resolve encoding
                Encoding encoding;
                try {
                    // An unknown, null or empty encoding name throws here, and the connection
                    // falls back to UTF-8 instead of failing.
                    encoding = Encoding.GetEncoding(settings.Encoding);
                } catch {
                    _logger?.Warning("Invalid encoding '{Enc}', falling back to UTF-8", settings.Encoding);
                    encoding = Encoding.UTF8;
                }

                await HandleClientAsync(client, encoding);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Connection error or disconnected from analyzer");
            }
            finally
            {
                client?.Dispose();
            }

            if (_isRunning)
            {
                // Wait before reconnecting
                _logger?.Information("Waiting 5 seconds before reconnecting...");
                await Task.Delay(5000);
            }
        }
    }

    private async Task AcceptClientsAsync()
    {
        Encoding encoding;
        // Resolved once per listener, with the same UTF-8 fallback as client mode; every accepted
        // client uses it.
        try { encoding = Encoding.GetEncoding(_profile!.Network.Encoding); }
        catch { _logger?.Warning("Invalid encoding '{Enc}', falling back to UTF-8", _profile!.Network.Encoding); encoding = Encoding.UTF8; }

        while (_isRunning && _server != null)
        {
            // Stop stops the listener, which ends the pending accept with ObjectDisposedException
            // or SocketException. These are ignored, and the while condition then ends the loop.
            try
            {
                var client = await _server.AcceptTcpClientAsync();
                _logger?.Information("Client connected: {RemoteEndPoint}", client.Client.RemoteEndPoint);
                
                lock (_clients) { _clients.Add(client); }

                // Not awaited, so several analyzers can be served at once while this loop waits
                // for the next connection.
                _ = HandleClientAsync(client, encoding);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
            catch (Exception ex)
            {
                if (_isRunning) _logger?.Error(ex, "Error accepting TCP client");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, Encoding encoding)
    {
        // The using closes the socket on every exit path; the finally below removes it from
        // _clients first.
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            
            var frameAssembler = new FrameAssembler(_protocol, encoding);

            try
            {
                while (_isRunning && client.Connected)
                {
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (bytesRead == 0) break; // Connection closed

                    _logger?.Debug("Received {ByteCount} bytes from {Remote}", bytesRead, client.Client.RemoteEndPoint);

                    // Copy actually read bytes for assembler
                    var chunk = new byte[bytesRead];
                    // A fresh array per read, because the 4096-byte buffer is reused by the next
                    // ReadAsync.
                    Array.Copy(buffer, chunk, bytesRead);

                    // A null result sends nothing, and the loop reads again.
                    var frame = frameAssembler.AppendData(chunk);
                    
                    if (frame != null)
                    {
                        _logger?.Information("Complete HL7 message received from {Remote}, size: {Size}", client.Client.RemoteEndPoint, frame.Length);
                        
                        // Pass framed data to Worker
                        string? response = null;
                        if (OnFrame != null)
                        {
                            try
                            {
                                // Awaited, so this connection reads nothing more until the handler
                                // finishes and its reply has gone out.
                                response = await OnFrame(frame);
                            }
                            catch (Exception ex)
                            {
                                _logger?.Error(ex, "Error processing frame via handler");
                                continue;   // no ACK: the analyzer sends the message again
                            }
                        }

                        // If Backend provided a response (e.g. ORF, ORA), send it back to the client
                        if (!string.IsNullOrEmpty(response))
                        {
                             _logger?.Information("Sending Backend Response to {Remote}", client.Client.RemoteEndPoint);
                             // The handler's reply replaces any local ACK, even for ORU messages,
                             // and is framed by Hl7Protocol.BuildMessage before writing.
                             var ackBytes = Hl7Protocol.BuildMessage(response, encoding);
                             await stream.WriteAsync(ackBytes, 0, ackBytes.Length);
                        }
                        else
                        {
                             var msgType = Hl7Protocol.ExtractMessageType(frame);
                             // An empty reply gets a local ACK only when the message type contains
                             // ORU; other types get nothing back. This also holds when no OnFrame
                             // handler is attached.
                             if (msgType?.Contains("ORU") == true)
                             {
                                 // If no response from backend, send local ACK
                                 _logger?.Information("No backend response for ORU, sending local ACK");
                                 SendAcknowledgment(stream, frame, encoding);
                             }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                 // After Stop, errors come from the socket being closed under the read, so they
                 // are only logged while running.
                 if (_isRunning) _logger?.Error(ex, "Error handling client {Remote}", client.Client?.RemoteEndPoint);
            }
            finally
            {
                lock (_clients) { _clients.Remove(client); }
                _logger?.Information("Client disconnected: {Remote}", client.Client?.RemoteEndPoint);
            }
        }
    }

    private void SendAcknowledgment(NetworkStream stream, string receivedMessage, Encoding encoding)
    {
        // Only send HL7 ACK if protocol is HL7
        if (!_protocol.Equals("HL7", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            // Extract message control ID from received message
            var controlId = Hl7Protocol.ExtractMessageControlId(receivedMessage);
            var sendingApp = Hl7Protocol.ExtractSendingApplication(receivedMessage);
            var messageType = Hl7Protocol.ExtractMessageType(receivedMessage);

            // HL7 ACKs echo the original message control ID, so without one no ACK is built.
            if (string.IsNullOrEmpty(controlId))
            {
                _logger?.Warning("Cannot send HL7 ACK: no message control ID found");
                return;
            }

            // Build HL7 ACK
            string ackMessage;
            
            // Determine ACK type based on original message type
            if (messageType?.StartsWith("ORU") == true)
            {
                // An ORU gets a general ACK, while DSR or QRY messages get the query-style ACK
                // from BuildAckQ03Message, both with code AA; any other type returns without
                // sending. A missing sending application is replaced by YHLO as the receiving
                // application.
                ackMessage = Hl7Protocol.BuildAckMessage(
                    originalMessageControlId: controlId,
                    sendingApp: "GalvoRo",
                    receivingApp: sendingApp ?? "YHLO",
                    receivingFacility: "",
                    ackCode: "AA",
                    textMessage: "Message accepted",
                    errorCode: "0"
                );
            }
            else if (messageType?.StartsWith("DSR") == true || messageType?.StartsWith("QRY") == true)
            {
                ackMessage = Hl7Protocol.BuildAckQ03Message(
                    originalMessageControlId: controlId,
                    sendingApp: "GalvoRo",
                    receivingApp: sendingApp ?? "YHLO",
                    receivingFacility: "",
                    ackCode: "AA",
                    textMessage: "Message accepted",
                    errorCode: "0"
                );
            }
            else
            {
                return;
            }

            // Wrap with MLLP framing and send
            var ackBytes = Hl7Protocol.BuildMessage(ackMessage, encoding);
            // A synchronous write on the connection's stream; an error is logged below and the
            // connection stays open.
            stream.Write(ackBytes, 0, ackBytes.Length);
            
            _logger?.Information("Sent HL7 ACK to client for msg {ControlId}", controlId);
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Error sending ACK");
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Cleared first, so the loops see it before their sockets close and treat the
            // resulting errors as a normal shutdown.
            _isRunning = false;
            _server?.Stop();
            _server = null;
            
            lock (_clients)
            {
                foreach (var c in _clients)
                {
                    // Close errors are ignored, so one broken socket does not stop the others from
                    // closing.
                    try { c.Close(); } catch { }
                }
                _clients.Clear();
            }
            
            _logger?.Information("NetworkListener stopped");
        }
    }

    /// <summary>
    /// Field initializers run before constructor code wherever they are declared, so this list
    /// exists before Start.
    /// </summary>
    private readonly System.Collections.Generic.List<TcpClient> _clients = new();

    public void Dispose()
    {
        Stop();
    }
}
