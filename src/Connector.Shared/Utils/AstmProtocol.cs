using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Connector.Shared.Utils;

/// <summary>
/// ASTM 1384/1381 Protocol Implementation
/// Handles low-level link layer, framing, and checksum calculation
/// </summary>
public static class AstmProtocol
{
    // ASTM Control Characters
    public const byte ENQ = 0x05;  // Enquiry
    public const byte ACK = 0x06;  // Acknowledge
    public const byte NAK = 0x15;  // Negative Acknowledge
    public const byte EOT = 0x04;  // End of Transmission
    public const byte STX = 0x02;  // Start of Text
    public const byte ETX = 0x03;  // End of Text
    public const byte ETB = 0x17;  // End of Block
    public const byte CR  = 0x0D;  // Carriage Return
    public const byte LF  = 0x0A;  // Line Feed
    
    // Framing
    public const char FIELD_SEP = '|';
    /// <summary>
    /// A single backslash character.
    /// </summary>
    public const char REPEAT_SEP = '\\';
    public const char COMPONENT_SEP = '^';
    public const char ESCAPE_CHAR = '&';
    
    /// <summary>
    /// Calculate ASTM checksum (modulo 256, two ASCII hex digits)
    /// Per ASTM spec: sum bytes from frame number through ETX or ETB inclusive, modulo 256, convert to 2 uppercase hex chars
    /// </summary>
    public static string CalculateChecksum(byte[] data)
    {
        int sum = 0;
        foreach (byte b in data)
        {
            sum += b;
        }
        // Example: the bytes '1', 'A', ETX sum to 0x31 + 0x41 + 0x03 = 0x75, which gives "75".
        byte checksum = (byte)(sum % 256);
        return checksum.ToString("X2");
    }
    
    /// <summary>
    /// Validate ASTM checksum
    /// </summary>
    public static bool ValidateChecksum(byte[] frameData, string receivedChecksum)
    {
        string calculated = CalculateChecksum(frameData);
        // Case-insensitive, so "7a" from a sender matches "7A".
        return calculated.Equals(receivedChecksum, StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Parse ASTM frame from byte array
    /// </summary>
    public static AstmFrame? ParseFrame(byte[] frameBytes)
    {
        // Minimum frame: STX + frame# + ETX/ETB + checksum(2) + CR + LF = 7 bytes
        if (frameBytes == null || frameBytes.Length < 6)
            return null;
        
        // Must start with STX
        if (frameBytes[0] != STX)
            return null;
        
        // Must end with CR LF (last two bytes)
        if (frameBytes.Length < 2 || frameBytes[frameBytes.Length - 2] != CR || frameBytes[frameBytes.Length - 1] != LF)
            return null;
        
        // Frame number must be 0-7 (ASCII '0' to '7')
        char frameNum = (char)frameBytes[1];
        // The frame number must be a single ASCII digit from 0 to 7.
        if (frameNum < '0' || frameNum > '7')
            return null;
        
        // Find ETX or ETB (should be before last 4 bytes: checksum(2) + CR LF)
        int etxIndex = -1;
        bool isFinalFrame = false;
        
        // Stops before the last four bytes, so the terminator is never taken from the checksum or
        // CR LF. The first ETX or ETB found wins.
        for (int i = 2; i < frameBytes.Length - 4; i++)  // -4 for checksum(2) + CR LF
        {
            if (frameBytes[i] == ETX)
            {
                etxIndex = i;
                isFinalFrame = true;
                break;
            }
            else if (frameBytes[i] == ETB)
            {
                etxIndex = i;
                isFinalFrame = false;
                break;
            }
        }
        
        if (etxIndex == -1)
            return null;  // No ETX or ETB found
        
        // Extract checksum (2 bytes after ETX/ETB)
        string checksum = Encoding.ASCII.GetString(frameBytes, frameBytes.Length - 4, 2);
        
        // Calculate checksum on: frame# + data + ETX/ETB (doesn't include STX)
        // From frame number through ETX/ETB inclusive
        int checksumDataLength = etxIndex - 1;  // From index 1 to etxIndex inclusive
        // Covers the frame number through the terminator inclusive. Example: STX '1' 'A' 'B' ETX
        // gives etxIndex 4, so the four bytes at indices 1 to 4 are copied.
        byte[] checksumData = new byte[checksumDataLength + 1];
        Array.Copy(frameBytes, 1, checksumData, 0, checksumDataLength + 1);
        
        if (!ValidateChecksum(checksumData, checksum))
            return null;
        
        // Extract data (everything between frame# and ETX/ETB)
        string data = Encoding.ASCII.GetString(frameBytes, 2, etxIndex - 2);
        
        // Safe to parse, since frameNum was checked to be '0' to '7'.
        return new AstmFrame
        {
            FrameNumber = int.Parse(frameNum.ToString()),
            Data = data,
            IsFinalFrame = isFinalFrame,
            Checksum = checksum
        };
    }
    
    /// <summary>
    /// Build ASTM frame
    /// </summary>
    public static byte[] BuildFrame(int frameNumber, string data, bool isFinalFrame)
    {
        if (frameNumber < 0 || frameNumber > 7)
            throw new ArgumentException("Frame number must be 0-7", nameof(frameNumber));
        
        using var ms = new MemoryStream();
        
        // STX
        ms.WriteByte(STX);
        
        // Frame number (ASCII)
        byte frameNumByte = (byte)(0x30 + frameNumber);  // '0' + frameNumber
        // '0' + n, so frame 3 is written as 0x33.
        ms.WriteByte(frameNumByte);
        
        // Data
        byte[] dataBytes = Encoding.ASCII.GetBytes(data);
        // Encoding.ASCII replaces characters outside ASCII with '?', so only ASCII data
        // round-trips.
        ms.Write(dataBytes, 0, dataBytes.Length);
        
        // ETX or ETB
        byte terminator = isFinalFrame ? ETX : ETB;
        ms.WriteByte(terminator);
        
        // Calculate checksum on: frame# + data + ETX/ETB (doesn't include STX)
        // Per ASTM spec: sum from frame number through ETX/ETB inclusive
        byte[] checksumData = new byte[1 + dataBytes.Length + 1];  // frameNum + data + terminator
        checksumData[0] = frameNumByte;
        Array.Copy(dataBytes, 0, checksumData, 1, dataBytes.Length);
        checksumData[checksumData.Length - 1] = terminator;
        
        // Same sum that ParseFrame checks, so a frame built here parses as long as the data holds
        // no ETX or ETB byte.
        string checksum = CalculateChecksum(checksumData);
        byte[] checksumBytes = Encoding.ASCII.GetBytes(checksum);
        ms.Write(checksumBytes, 0, checksumBytes.Length);
        
        // CR LF
        ms.WriteByte(CR);
        ms.WriteByte(LF);
        
        return ms.ToArray();
    }
    
    /// <summary>
    /// Decode ASTM escape sequences to human-readable characters
    /// </summary>
    public static string DecodeEscapeSequences(string data)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(data))
            return data;
        
        // In one pass, so that a sequence is never read across an escaped escape character
        return Regex.Replace(data, "&([FRSE])&", m => m.Groups[1].Value switch
        {
            "F" => "|",    // Field delimiter
            "R" => "\\",   // Repeat delimiter
            "S" => "^",    // Component delimiter
            _ => "&"       // Escape character
        });
    }
    
    /// <summary>
    /// Encode special characters to ASTM escape sequences
    /// </summary>
    public static string EncodeEscapeSequences(string data)
    {
        if (string.IsNullOrEmpty(data))
            return data;
        
        // Escaping "&" first keeps the ampersands added by later replacements from being escaped
        // again. Example: "a|b&c" becomes "a&F&b&E&c", and DecodeEscapeSequences turns it back
        // into "a|b&c".
        return data
            .Replace("&", "&E&")   // Must be first!
            .Replace("|", "&F&")
            .Replace("\\", "&R&")
            .Replace("^", "&S&");
    }
    
    /// <summary>
    /// Extract ASTM records from message (split by \r or \n)
    /// </summary>
    public static List<string> ExtractRecords(string astmData)
    {
        // Splitting on both CR and LF means CRLF yields no empty record. Each record is trimmed
        // and blank lines are dropped. Null input throws.
        return astmData
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(trimmed => !string.IsNullOrWhiteSpace(trimmed))
            .ToList();
    }
    
    /// <summary>
    /// Check if ASTM message is complete (has L record)
    /// </summary>
    public static bool IsMessageComplete(string data)
    {
        var records = ExtractRecords(data);
        // The message counts as complete once any record starts with "L|", the terminator record.
        // The match is case-sensitive.
        return records.Any(r => r.StartsWith("L|"));
    }
}

/// <summary>
/// ASTM Frame structure
/// </summary>
public class AstmFrame
{
    public int FrameNumber { get; set; }
    public bool IsFinalFrame { get; set; }
    public string Data { get; set; } = "";
    public string Checksum { get; set; } = "";
}
