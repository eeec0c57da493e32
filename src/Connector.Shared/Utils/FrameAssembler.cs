using System;
using System.Collections.Generic;
using System.Text;

namespace Connector.Shared.Utils;

/// <summary>
/// Assembles complete ASTM/HL7 messages from serial byte stream
/// Handles frame boundaries and buffering
/// </summary>
public sealed class FrameAssembler
{
    /// <summary>
    /// Matched case-insensitively against "ASTM" and "HL7". For any other value, bytes are only
    /// buffered, and CheckIdle returns them after the idle gap.
    /// </summary>
    private readonly string _protocol;
    private readonly List<byte> _byteBuffer = new List<byte>();
    private readonly StringBuilder _astmMessageBuffer = new StringBuilder();
    private DateTime _lastDataTime = DateTime.MinValue;
    private readonly TimeSpan _idleGap = TimeSpan.FromSeconds(2);
    private readonly object _lock = new object();
    private readonly Encoding _encoding;
    /// <summary>
    /// A message's first frame is numbered 1. Numbers then run 2 to 7, 0, 1, and so on.
    /// </summary>
    private int _expectedAstmFrameNumber = 1;  // For ASTM frame sequencing

    /// <summary>
    /// Whether the last ASTM frame that the last AppendData completed was valid (null: none completed)
    /// </summary>
    public bool? LastAstmFrameValid { get; private set; }

    public FrameAssembler(string protocol, Encoding? encoding = null)
    {
        _protocol = protocol;
        _encoding = encoding ?? Encoding.ASCII;
    }

    /// <summary>
    /// Append data string to buffer
    /// </summary>
    public string? AppendData(string data)
    {
        if (string.IsNullOrEmpty(data)) return null;
        return AppendData(_encoding.GetBytes(data));
    }

    /// <summary>
    /// Append byte array to buffer and return complete message if found
    /// </summary>
    public string? AppendData(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;

        lock (_lock)
        {
            _byteBuffer.AddRange(bytes);
            _lastDataTime = DateTime.UtcNow;
            // Reset on every call. If several frames complete in one call, it holds the result for
            // the last of them.
            LastAstmFrameValid = null;

            // Check for complete message based on protocol
            if (_protocol.Equals("ASTM", StringComparison.OrdinalIgnoreCase))
            {
                // At most one message per call. Frames after it stay in _byteBuffer until the next
                // AppendData or CheckIdle.
                return CheckAstmFrames();
            }
            else if (_protocol.Equals("HL7", StringComparison.OrdinalIgnoreCase))
            {
                return CheckHl7Message();
            }

            return null;
        }
    }

    /// <summary>
    /// Check if buffer has been idle long enough to consider message complete
    /// </summary>
    public string? CheckIdle()
    {
        lock (_lock)
        {
            if (_byteBuffer.Count == 0 && _astmMessageBuffer.Length == 0)
                return null;

            // After Clear or at start, _lastDataTime is MinValue, but the buffers are then empty
            // and the check above has already returned.
            if (DateTime.UtcNow - _lastDataTime >= _idleGap)
            {
                // Return whatever we have (might be incomplete but better than nothing)
                string result;
                
                // A partly assembled ASTM message takes precedence, and any raw bytes stay in
                // _byteBuffer.
                if (_astmMessageBuffer.Length > 0)
                {
                    // Return assembled ASTM message
                    result = _astmMessageBuffer.ToString();
                    _astmMessageBuffer.Clear();
                }
                else
                {
                    // Return raw bytes (for HL7 or unprocessed ASTM)
                    result = _encoding.GetString(_byteBuffer.ToArray());
                    _byteBuffer.Clear();
                }
                
                // The next message starts again from frame 1.
                _expectedAstmFrameNumber = 1;
                return result;
            }

            return null;
        }
    }

    /// <summary>
    /// Check for complete ASTM frames and assemble message
    /// ASTM can span multiple frames, need to concatenate until message complete (L record)
    /// </summary>
    private string? CheckAstmFrames()
    {
        // Walks every complete frame in the buffer, skipping invalid or out-of-sequence ones,
        // until a message completes or no complete frame is left.
        while (true)
        {
            var frameBytes = ExtractAstmFrame();
        if (frameBytes == null)
            return null;  // No complete frame yet

        // Parse and validate frame
        var frame = AstmProtocol.ParseFrame(frameBytes);
        LastAstmFrameValid = frame != null;
        if (frame == null)
        {
            // Invalid frame: the sender re-sends it after our NAK, so the sequence stands
            continue;
        }

        // Check if this is the expected frame number
        if (frame.FrameNumber != _expectedAstmFrameNumber)
        {
            // Out of sequence - reset buffer; a frame 1 starts the new message
            _astmMessageBuffer.Clear();
            _expectedAstmFrameNumber = 1;
            // Example: while expecting frame 3, a frame 5 is dropped along with the partial
            // message, while a frame 1 starts a new message.
            if (frame.FrameNumber != 1)
                continue;
        }

        // Add frame data to assembly buffer
        _astmMessageBuffer.Append(frame.Data);
        // Example: after frame 7 the expected number is 0, and after frame 0 it is 1.
        _expectedAstmFrameNumber = (frame.FrameNumber + 1) % 8;

        // Check if message is complete
        if (frame.IsFinalFrame)
        {
            // A final frame without an L record is not returned. Its data stays buffered, and the
            // frames that follow are appended to it.
            var completeMessage = _astmMessageBuffer.ToString();

            // Check if message has L record (complete message)
            if (AstmProtocol.IsMessageComplete(completeMessage))
            {
                _astmMessageBuffer.Clear();
                _expectedAstmFrameNumber = 1;
                return completeMessage;
            }
        }
        }
    }

    /// <summary>
    /// Extract one complete ASTM frame from buffer
    /// </summary>
    private byte[]? ExtractAstmFrame()
    {
        // Minimum: 8 bytes (STX + FrameNum + Data + ETX + Checksum(2) + CR + LF)
        if (_byteBuffer.Count < 8) return null;

        // Find STX
        int stxIndex = _byteBuffer.IndexOf(AstmProtocol.STX);
        // Without an STX nothing is discarded, and CheckIdle can later return these bytes as raw
        // text.
        if (stxIndex == -1) return null;

        // Discard bytes before STX
        if (stxIndex > 0)
        {
            // Bytes before STX, such as ENQ, EOT or noise, are dropped.
            _byteBuffer.RemoveRange(0, stxIndex);
        }

        if (_byteBuffer.Count < 8) return null;

        // Find CR LF (frame terminator)
        for (int i = 7; i < _byteBuffer.Count - 1; i++)
        {
            // The first CR LF at index 7 or later ends the frame. A CR LF before that index is not
            // taken as the end.
            if (_byteBuffer[i] == AstmProtocol.CR && _byteBuffer[i + 1] == AstmProtocol.LF)
            {
                // Example: a CR at index 10 gives a 12-byte frame covering indices 0 to 11.
                int frameLength = i + 2;
                byte[] frame = _byteBuffer.GetRange(0, frameLength).ToArray();
                _byteBuffer.RemoveRange(0, frameLength);
                return frame;
            }
        }

        return null;
    }

    /// <summary>
    /// Check HL7 message delimiters and assemble complete message
    /// </summary>
    private string? CheckHl7Message()
    {
        // The message is framed by a VT byte at the start and FS CR at the end.
        if (_byteBuffer.Count < 3) return null;

        // Look for VT (0x0B) start
        int vtIndex = _byteBuffer.IndexOf(Hl7Protocol.VT);
        if (vtIndex == -1) return null;

        // Discard bytes before VT
        if (vtIndex > 0)
        {
            _byteBuffer.RemoveRange(0, vtIndex);
        }

        if (_byteBuffer.Count < 3) return null;

        // Look for FS CR (0x1C 0x0D) terminator
        for (int i = 1; i < _byteBuffer.Count - 1; i++)
        {
            if (_byteBuffer[i] == Hl7Protocol.FS && _byteBuffer[i + 1] == Hl7Protocol.CR)
            {
                int messageLength = i + 2;
                byte[] message = _byteBuffer.GetRange(0, messageLength).ToArray();
                _byteBuffer.RemoveRange(0, messageLength);

                // Parse and extract HL7 content
                var hl7Message = Hl7Protocol.ParseMessage(message, _encoding);
                // A block that does not parse is already removed from the buffer, and the scan
                // restarts on the bytes that are left.
                if (hl7Message != null)
                {
                    return hl7Message.RawContent;
                }

                // Not a message: look for the next one from the start of what is left
                i = 0;
            }
        }

        return null;
    }

    /// <summary>
    /// Clear all buffers
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _byteBuffer.Clear();
            _astmMessageBuffer.Clear();
            // MinValue together with empty buffers makes CheckIdle return null until new data
            // arrives.
            _lastDataTime = DateTime.MinValue;
            _expectedAstmFrameNumber = 1;
        }
    }
}

// Extension for List<byte> IndexOf
internal static class ListExtensions
{
    public static int IndexOf(this List<byte> list, byte value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == value)
                return i;
        }
        return -1;
    }
}
