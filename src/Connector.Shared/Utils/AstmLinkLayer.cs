using System;

namespace Connector.Shared.Utils;

/// <summary>
/// ASTM Link Layer State Machine
/// Handles ENQ/ACK/NAK/EOT protocol timing and state management
/// </summary>
public class AstmLinkLayer
{
    public enum LinkState
    {
        Idle,           // Ready to receive ENQ
        WaitingForAck,  // Sent ENQ, waiting for ACK
        Receiving,      // Receiving data frames
        Transmitting,   // Sending data frames
        WaitingForEot   // After receiving, waiting for EOT
    }
    
    private LinkState _state = LinkState.Idle;
    public LinkState State => _state;

    private DateTime _lastActivity = DateTime.UtcNow;
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(15);
    private readonly TimeSpan _nakRetryDelay = TimeSpan.FromSeconds(10);
    private DateTime _lastNakTime = DateTime.MinValue;
    
    /// <summary>
    /// When an ENQ is received from the instrument
    /// </summary>
    public byte OnEnqReceived(bool readyToReceive)
    {
        _lastActivity = DateTime.UtcNow;

        // If we were waiting for their ACK, this ENQ implies their ACK was received
        // (they're now ready for their next transmission)
        if (_state == LinkState.WaitingForAck)
        {
            _state = LinkState.Idle;
        }

        // ENQ is granted only from Idle. While Receiving or Transmitting, a second ENQ is refused
        // with NAK.
        if (readyToReceive && _state == LinkState.Idle)
        {
            _state = LinkState.Receiving;
            return AstmProtocol.ACK;  // Grant permission
        }
        else
        {
            // This stamp also blocks our own RequestTransmissionRights for 10 seconds, so we don't
            // bid for the line right after refusing theirs.
            _lastNakTime = DateTime.UtcNow;  // Track NAK to prevent immediate bid attempts
            return AstmProtocol.NAK;  // Deny permission
        }
    }
    
    /// <summary>
    /// When we receive ACK from instrument (in response to our ENQ)
    /// </summary>
    public void OnAckReceived()
    {
        _lastActivity = DateTime.UtcNow;
        
        // An ACK in any other state, such as one acknowledging a frame while Transmitting, only
        // refreshes activity and leaves state unchanged.
        if (_state == LinkState.WaitingForAck)
        {
            _state = LinkState.Transmitting;
        }
    }
    
    /// <summary>
    /// When we receive NAK from instrument
    /// </summary>
    public void OnNakReceived()
    {
        _lastActivity = DateTime.UtcNow;
        _lastNakTime = DateTime.UtcNow;
        
        // A NAK to our ENQ drops back to Idle and starts the 10-second retry wait. In other states
        // it only updates the timestamps.
        if (_state == LinkState.WaitingForAck)
        {
            _state = LinkState.Idle;  // Retry later
        }
    }
    
    /// <summary>
    /// When EOT is received (end of transmission)
    /// </summary>
    public void OnEotReceived()
    {
        _lastActivity = DateTime.UtcNow;
        // EOT returns to Idle from any state, including Transmitting.
        _state = LinkState.Idle;  // Reset to idle
    }
    
    /// <summary>
    /// When we want to transmit data to instrument
    /// </summary>
    public bool RequestTransmissionRights()
    {
        if (_state != LinkState.Idle)
            return false;
        
        // Don't immediately retry after NAK (wait at least nakRetryDelay seconds)
        if (_lastNakTime != DateTime.MinValue && 
            (DateTime.UtcNow - _lastNakTime) < _nakRetryDelay)
        {
            return false;
        }
        
        _state = LinkState.WaitingForAck;
        _lastActivity = DateTime.UtcNow;
        return true;  // Should send ENQ
    }
    
    /// <summary>
    /// Mark completion of transmission (after sending EOT)
    /// </summary>
    public void ReleaseTransmissionRights()
    {
        _state = LinkState.Idle;
        _lastActivity = DateTime.UtcNow;
    }
    
    /// <summary>
    /// When a frame has been received and validated
    /// </summary>
    public byte OnFrameReceived(bool isValid)
    {
        // The frame result never changes state. The caller must send the returned byte.
        _lastActivity = DateTime.UtcNow;
        
        if (isValid)
        {
            return AstmProtocol.ACK;
        }
        else
        {
            return AstmProtocol.NAK;
        }
    }
    
    /// <summary>
    /// Check if we've timed out waiting for instrument
    /// </summary>
    public bool IsTimedOut()
    {
        // This uses a 15-second window since the last activity. It never changes state, so the
        // caller must call Reset itself.
        return (DateTime.UtcNow - _lastActivity) >= _timeout;
    }
    
    /// <summary>
    /// Reset state to idle
    /// </summary>
    public void Reset()
    {
        _state = LinkState.Idle;
        _lastActivity = DateTime.UtcNow;
    }
}
