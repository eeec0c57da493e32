using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Connector.Shared.Utils;

/// <summary>
/// HL7 v2.x Protocol Implementation
/// Handles parsing, generation, and encoding of HL7 messages
/// </summary>
public static class Hl7Protocol
{
    // HL7 Special Characters
    public const byte VT = 0x0B;  // Vertical Tab (start)
    public const byte FS = 0x1C;  // File Separator (end)
    public const byte CR = 0x0D;  // Carriage Return
    
    public const char FIELD_SEP = '|';
    public const char COMPONENT_SEP = '^';
    public const char REPEAT_SEP = '~';
    public const char ESCAPE_CHAR = '\\';
    public const char SUBCOMPONENT_SEP = '&';
    
    /// <summary>
    /// Parse HL7 message from byte array or string
    /// </summary>
    public static Hl7Message? ParseMessage(byte[] messageBytes, Encoding? encoding = null)
    {
        // A frame is VT, content, FS, CR, so 3 bytes is the smallest accepted input. Any other
        // framing returns null rather than throwing.
        if (messageBytes == null || messageBytes.Length < 3)
            return null;
        
        // Must start with VT
        if (messageBytes[0] != VT)
            return null;
        
        // Must end with FS CR
        if (messageBytes.Length < 3 || 
            messageBytes[messageBytes.Length - 2] != FS || 
            messageBytes[messageBytes.Length - 1] != CR)
            return null;
        
        // Extract message content (skip VT and FS CR)
        int contentLength = messageBytes.Length - 3;
        // The content drops one leading and two trailing bytes. For example, a 10-byte frame
        // yields 7 content bytes, copied from index 1.
        byte[] contentBytes = new byte[contentLength];
        Array.Copy(messageBytes, 1, contentBytes, 0, contentLength);
        
        // BuildMessage also defaults to UTF-8, so a message built and parsed with defaults decodes
        // the same way.
        encoding ??= Encoding.UTF8;
        string content = encoding.GetString(contentBytes);
        
        // Parse segments (lines)
        string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        
        // RemoveEmptyEntries drops blank lines, so CR, LF and CR LF endings give the same segment
        // list. Content with no text at all ends here as null.
        if (lines.Length == 0)
            return null;
        
        // First line must be MSH (header)
        if (!lines[0].StartsWith("MSH"))
            return null;
        
        // Parse MSH segment
        var mshInfo = ParseMshSegment(lines[0]);
        // Null here means the MSH line had fewer than 12 fields.
        if (mshInfo == null)
            return null;
        
        // Segments hold the raw lines; escape sequences are not decoded.
        return new Hl7Message
        {
            RawContent = content,
            Segments = lines.ToList(),
            MessageType = mshInfo.MessageType,
            MessageControlId = mshInfo.MessageControlId,
            VersionId = mshInfo.VersionId
        };
    }
    
    /// <summary>
    /// Build HL7 message from content string
    /// </summary>
    public static byte[] BuildMessage(string hl7Content, Encoding? encoding = null)
    {
        // This is the inverse of the ParseMessage framing. The content bytes are written exactly
        // as encoded, between VT and FS CR.
        using var ms = new MemoryStream();
        
        // Start with VT
        ms.WriteByte(VT);
        
        // Add content
        encoding ??= Encoding.UTF8;
        byte[] contentBytes = encoding.GetBytes(hl7Content);
        ms.Write(contentBytes, 0, contentBytes.Length);
        
        // End with FS CR
        ms.WriteByte(FS);
        ms.WriteByte(CR);
        
        // The length is the encoded content length plus 3.
        return ms.ToArray();
    }
    
    /// <summary>
    /// Build ACK (Acknowledge) message for HL7 communication
    /// </summary>
    public static string BuildAckMessage(
        string originalMessageControlId, 
        string sendingApp = "GalvoRo",
        string receivingApp = "YHLO",
        string receivingFacility = "",
        string ackCode = "AA",  // AA=Accept, AE=Error, AR=Reject
        string textMessage = "Message accepted",
        string errorCode = "0")
    {
        // Local clock, 14 digits, second resolution.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        // The ACK gets its own control ID. The sender's ID goes in MSA-2 so the ACK can be matched
        // to the original message.
        string ackMessageControlId = GenerateMessageControlId();
        
        // MSH Segment - Message Header
        // MSH|^~\&|SendingApp||ReceivingApp|ReceivingFacility|Timestamp||MessageType|MessageControlId|ProcessingId|VersionId||||...
        string mshSegment = 
            $"MSH|^~\\&|{sendingApp}||{receivingApp}|{receivingFacility}|{timestamp}||ACK^R01|{ackMessageControlId}|P|2.3.1||||0||ASCII|||";
        
        // MSA Segment - Message Acknowledgment
        // MSA|AcknowledgmentCode|MessageControlId|TextMessage|||ErrorCode|
        string msaSegment = $"MSA|{ackCode}|{originalMessageControlId}|{textMessage}|||{errorCode}|";
        
        // Combine segments with CR (no FS or VT needed here - added by BuildMessage)
        return $"{mshSegment}\r{msaSegment}\r";
    }

    /// <summary>
    /// Build ACK (Acknowledge) message for fetch response (Query Request MessageType Q03)
    /// </summary>
    public static string BuildAckQ03Message(
        string originalMessageControlId, 
        string sendingApp = "GalvoRo",
        string receivingApp = "YHLO",
        string receivingFacility = "",
        string ackCode = "AA",  // AA=Accept, AE=Error, AR=Reject
        string textMessage = "Message accepted",
        string errorCode = "0")
    {
        // This differs from BuildAckMessage in three ways: message type ACK^Q03, an empty field
        // where the R01 header has "0", and an extra ERR segment carrying errorCode.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        string ackMessageControlId = GenerateMessageControlId();
        
        // MSH Segment - Message Header for query response
        // MSH|^~\&|SendingApp||ReceivingApp|ReceivingFacility|Timestamp||MessageType|MessageControlId|ProcessingId|VersionId||||...
        string mshSegment = 
            $"MSH|^~\\&|{sendingApp}||{receivingApp}|{receivingFacility}|{timestamp}||ACK^Q03|{ackMessageControlId}|P|2.3.1||||||ASCII|||";
        
        // MSA Segment - Message Acknowledgment
        // MSA|AcknowledgmentCode|MessageControlId|TextMessage|||ErrorCode|
        string msaSegment = $"MSA|{ackCode}|{originalMessageControlId}|{textMessage}|||{errorCode}|";
        
        // ERR Segment - Optional error segment
        string errSegment = $"ERR|{errorCode}|";
        
        // Combine segments with CR (no FS or VT needed here - added by BuildMessage)
        return $"{mshSegment}\r{msaSegment}\r{errSegment}\r";
    }
    
    /// <summary>
    /// Decode HL7 escape sequences to human-readable characters
    /// </summary>
    public static string DecodeEscapeSequences(string data)
    {
        // Null or empty input comes back unchanged. Any sequence not listed in the pattern is left
        // as it is.
        if (string.IsNullOrEmpty(data))
            return data;
        
        // In one pass, so that a sequence is never read across an escaped escape character
        return Regex.Replace(data, @"\\(F|S|T|R|\.br|E)\\", m => m.Groups[1].Value switch
        {
            "F" => "|",     // Field separator
            "S" => "^",     // Component separator
            "T" => "&",     // Subcomponent separator
            "R" => "~",     // Repeat separator
            ".br" => "\r",  // Carriage return break
            _ => "\\"       // Escape character
        });
    }
    
    /// <summary>
    /// Encode special characters to HL7 escape sequences
    /// </summary>
    public static string EncodeEscapeSequences(string data)
    {
        // Null or empty input comes back unchanged. Only CR becomes \.br\; LF is not encoded.
        // DecodeEscapeSequences turns this output back into the input.
        if (string.IsNullOrEmpty(data))
            return data;
        
        // The backslash must be replaced first. Otherwise the backslashes added by the later
        // replacements would be escaped again, e.g. "|" would end up as "\E\F\E\". With this
        // order, "a|b" becomes "a\F\b".
        return data
            .Replace("\\", "\\E\\")   // Escape escape char first
            .Replace("|", "\\F\\")    // Field separator
            .Replace("^", "\\S\\")    // Component separator
            .Replace("&", "\\T\\")    // Subcomponent separator
            .Replace("~", "\\R\\")    // Repeat separator
            .Replace("\r", "\\.br\\"); // CR break
    }
    
    /// <summary>
    /// Parse MSH (Message Header) segment
    /// </summary>
    private static MshSegment? ParseMshSegment(string mshLine)
    {
        // Splitting uses the character at index 3, the separator declared by the message itself,
        // not FIELD_SEP. Because that separator is MSH-1, split index n holds MSH-(n+1); e.g.
        // index 9 is MSH-10, the control ID. The 12-field minimum means every index used in the
        // initializer exists, so those length checks always pass.
        if (!mshLine.StartsWith("MSH"))
            return null;
        
        // MSH segment length is fixed: MSH|^~\&|...
        // Minimum: "MSH|^~\&|" = 9 chars
        if (mshLine.Length < 9)
            return null;
        
        // MSH|^~\&|SendingApp||ReceivingApp|ReceivingFacility|Timestamp||MessageType|MessageControlId|ProcessingId|VersionId||||...
        // Split by the field separator declared in MSH (index 0 = "MSH", index 1 = "^~\&" encoding chars, index 2+ = fields)
        var fields = mshLine.Split(mshLine[3]);
        
        // MSH segment should have at least 12 fields for standard messages
        if (fields.Length < 12)
            return null;
        
        // Field indices (after "MSH|^~\&|"):
        // 0 = MSH
        // 1 = ^~\& (encoding chars)
        // 2 = Sending Application (index 2 in split)
        // 3 = Sending Facility
        // 4 = Receiving Application  
        // 5 = Receiving Facility
        // 6 = Timestamp (index 6 in split)
        // 7 = Security (empty, index 7)
        // 8 = Message Type (index 8 in split) - e.g., "ORM^O01"
        // 9 = Message Control ID (index 9 in split)
        // 10 = Processing ID (index 10 in split)
        // 11 = Version ID (index 11 in split)
        
        return new MshSegment
        {
            SendingApplication = fields.Length > 2 ? fields[2] : "",
            SendingFacility = fields.Length > 3 ? fields[3] : "",
            ReceivingApplication = fields.Length > 4 ? fields[4] : "",
            ReceivingFacility = fields.Length > 5 ? fields[5] : "",
            Timestamp = fields.Length > 6 ? fields[6] : "",
            MessageType = fields.Length > 8 ? fields[8] : "",
            MessageControlId = fields.Length > 9 ? fields[9] : "",
            ProcessingId = fields.Length > 10 ? fields[10] : "",
            VersionId = fields.Length > 11 ? fields[11] : ""
        };
    }
    
    /// <summary>
    /// Extract message control ID from HL7 message
    /// </summary>
    public static string? ExtractMessageControlId(string hl7Message)
    {
        // Only the first non-empty line is examined, and the string must be unframed. A leading VT
        // character makes the MSH check fail, giving null. Null is also returned when the header
        // has fewer than 12 fields.
        string[] lines = hl7Message.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            return null;
        
        var mshInfo = ParseMshSegment(lines[0]);
        return mshInfo?.MessageControlId;
    }
    
    /// <summary>
    /// Extract message type from HL7 message (e.g., "ORU^R01", "QRY^R02")
    /// </summary>
    public static string? ExtractMessageType(string hl7Message)
    {
        // Same rules as ExtractMessageControlId. The value keeps its component separator, e.g.
        // "ORU^R01".
        string[] lines = hl7Message.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            return null;
        
        var mshInfo = ParseMshSegment(lines[0]);
        return mshInfo?.MessageType;
    }

    /// <summary>
    /// Extract sending application from HL7 message
    /// </summary>
    public static string? ExtractSendingApplication(string hl7Message)
    {
        // Same rules as ExtractMessageControlId.
        string[] lines = hl7Message.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            return null;
        
        var mshInfo = ParseMshSegment(lines[0]);
        return mshInfo?.SendingApplication;
    }
    
    /// <summary>
    /// Seeding from UTC ticks keeps IDs from starting at the same value after every restart.
    /// Interlocked gives concurrent callers distinct values.
    /// </summary>
    private static long _lastMessageControlId = DateTime.UtcNow.Ticks;

    /// <summary>
    /// Generate unique message control ID
    /// </summary>
    private static string GenerateMessageControlId()
    {
        // The modulo keeps six digits, so IDs repeat every million calls. "D6" zero-pads, e.g. 42
        // becomes "000042".
        return (Interlocked.Increment(ref _lastMessageControlId) % 1000000).ToString("D6");
    }

    /// <summary>
    /// Check if HL7 message is complete (ends with FS CR)
    /// </summary>
    public static bool IsMessageComplete(byte[] data)
    {
        // Only the first byte and the last two bytes are checked. A buffer holding two whole
        // frames back to back also returns true.
        if (data == null || data.Length < 3)
            return false;
        
        return data[0] == VT && 
               data[data.Length - 2] == FS && 
               data[data.Length - 1] == CR;
    }

    /// <summary>
    /// Extract sample ID from ORM or OML message
    /// </summary>
    public static string? ExtractSampleIdFromOrm(string hl7Message)
    {
        // Only the first ORC segment is used. Returns null when there is no ORC segment.
        string[] lines = hl7Message.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            // ORC segment: ORC|||SampleID|...
            if (line.StartsWith("ORC"))
            {
                // Splitting on '|' puts the segment name at index 0, so fields[3] is ORC-3. This
                // differs from MSH, whose indexes are shifted by one.
                string[] fields = line.Split(FIELD_SEP);
                // ORC.3 = Filler Order Number (typically the sample ID) - index 3
                // ORC.2 = Placer Order Number - index 2
                string sampleId = fields.Length > 3 ? fields[3] : "";
                string placerOrder = fields.Length > 2 ? fields[2] : "";
                
                // Prefer filler order number, fallback to placer
                if (!string.IsNullOrEmpty(sampleId))
                {
                    return sampleId;
                }
                // This can be an empty string, not null, when ORC has no placer field.
                return placerOrder;
            }
        }
        
        return null;
    }
}

/// <summary>
/// HL7 Message structure
/// </summary>
public class Hl7Message
{
    /// <summary>
    /// MessageType keeps the component separator, e.g. "ORM^O01".
    /// </summary>
    public string RawContent { get; set; } = "";
    public List<string> Segments { get; set; } = new();
    public string MessageType { get; set; } = "";
    public string MessageControlId { get; set; } = "";
    public string VersionId { get; set; } = "";
}

/// <summary>
/// MSH Segment structure
/// </summary>
internal class MshSegment
{
    /// <summary>
    /// Every field defaults to an empty string, so callers never receive null values from a parsed
    /// header.
    /// </summary>
    public string SendingApplication { get; set; } = "";
    public string SendingFacility { get; set; } = "";
    public string ReceivingApplication { get; set; } = "";
    public string ReceivingFacility { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string MessageType { get; set; } = "";
    public string MessageControlId { get; set; } = "";
    public string ProcessingId { get; set; } = "";
    public string VersionId { get; set; } = "";
}
